/*
 * Extension methods that split a sequence into pieces: Chunk pages a lazy sequence with Take and
 * Skip, ChunkList copies consecutive runs of a list into new lists, and Split deals items
 * round-robin into a fixed number of groups.
 */
using System.Collections.Generic;
using System.Linq;

namespace Belverel.DataSync
{
    public static class LinqHelper
    {
        /// <summary>
        /// Chunks the enumerable collection into chunks, using yield return 
        /// </summary>
        public static IEnumerable<IEnumerable<T>> Chunk<T>(this IEnumerable<T> source, int chunksize)
        {
            while (source.Any())
            {
                yield return source.Take(chunksize);
                // Each pass stacks another Skip on source, so later chunks re-walk all earlier
                // items; 7 items in chunks of 3 give 3, 3 and 1.
                source = source.Skip(chunksize);
            }
        }

        public static IEnumerable<IList<T>> ChunkList<T>(this IList<T> source, int chunksize)
        {
            var i = 0;

            while (source != null && i < source.Count)
            {
                var block = new List<T>();

                for (var x = i; x < source.Count; x++)
                {
                    block.Add(source[x]);

                    if (block.Count >= chunksize) break;
                }

                yield return block;

                i += block.Count;
            }
        }

        /// <summary>
        /// Split list into equal parts
        /// </summary>
        public static IEnumerable<IEnumerable<T>> Split<T>(this IEnumerable<T> list, int parts)
        {
            int i = 0;

            // Item k goes to group k % parts, so 5 items in 2 parts give {0,2,4} and {1,3}, and
            // group sizes differ by at most one.
            return from item in list
                   group item by i++ % parts
                      into part
                      select part.AsEnumerable();
        }
    }
}
