/*
 * Static helpers that join non-empty strings, trim and normalise path slashes, cut a page URL back
 * to its site path, look up the column a schema maps a name to on one side, and pick a temporary
 * folder.
 */
using System;
using System.Linq;
using System.IO;

namespace Belverel.DataSync
{
    public static class Utility
    {
        /// <summary>
        /// Combine Strings until empty with a seperator
        /// </summary>
        public static string CombineString(string seperator, params string[] args)
        {
            // Null and empty arguments are skipped and the separator goes only between kept
            // values: separator "/" with "a", "", null, "b" gives "a/b"; a null separator acts as
            // empty.
            var result = string.Empty;

            if (args.Any())
            {
                bool separate = false;

                for (int i = 0; i < args.Length; i++)
                {
                    if (!string.IsNullOrEmpty(args[i]))
                    {
                        if (separate)
                        {
                            result += seperator ?? string.Empty;
                        }

                        result += args[i];

                        separate = true;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Converts a complete URL into a clean server path
        /// </summary>
        public static string GetCleanServerPath(string url)
        {
            // Keeps scheme and authority, then appends path segments until a _layouts/ segment,
            // skipping any containing .aspx; a URL path of /sites/team/_layouts/15/x.aspx keeps
            // /sites/team/, and /a/page.aspx keeps /a/.
            var uri = new Uri(url);
            var serverPath = uri.GetLeftPart(UriPartial.Authority);

            foreach (string segment in uri.Segments)
            {
                if (segment.Equals("_layouts/", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                if (!segment.ToLower().Contains(".aspx"))
                {
                    serverPath += segment;
                }
            }

            return serverPath;
        }

        public static string CombineWebPath(string path1, string path2)
        {
            if (path1 == null)
            {
                path1 = string.Empty;
            }

            path2 = StripStartSlash(path2);

            // Leading slashes of path2 are removed first so exactly one slash joins the parts:
            // "a/" with "//b" and "a" with "b" both give "a/b", and a null path1 gives "/b".
            return path1.EndsWith("/", StringComparison.Ordinal) ? path1 + path2 : $"{path1}/{path2}";
        }

        public static string StripStartSlash(string path)
        {
            if (path.StartsWith("/", StringComparison.Ordinal) || path.StartsWith("\\", StringComparison.Ordinal))
            {
                // Recurses until no leading slash or backslash remains, so /\x becomes x.
                return StripStartSlash(path.Substring(1));
            }

            return path;
        }

        public static string StripEndSlash(string path)
        {
            if (path.EndsWith("/", StringComparison.Ordinal) || path.EndsWith("\\", StringComparison.Ordinal))
            {
                return StripEndSlash(path.Substring(0, path.Length - 1));
            }

            return path;
        }

        public static string EnsureWebPath(string path1)
        {
            return path1.Replace('\\', '/');
        }

        public static string WebAddStartSlash(string path1)
        {
            return (path1.StartsWith("/", StringComparison.Ordinal)) ? path1 : "/" + path1;
        }

        public static string GetMappedSourceColumn(DataSchema schema, DataSchemaSide side, string name)
        {
            // Returns null when the schema has no item for name; DataSourceA selects ColumnNameA
            // and any other side ColumnNameB.
            DataSchemaItem dataSchemaItem = schema.GetDataSchemaItem(name);

            if (dataSchemaItem != null)
            {
                return (side == DataSchemaSide.DataSourceA) ? dataSchemaItem.ColumnNameA : dataSchemaItem.ColumnNameB;
            }

            return null;
        }

        public static string GetTempPath()
        {
            // TEMP is preferred over TMP; a folder named by either is created if missing, while
            // the system temp path is returned without that check.
            var path = Environment.GetEnvironmentVariable("TEMP");

            if (string.IsNullOrEmpty(path))
            {
                path = Environment.GetEnvironmentVariable("TMP");
            }

            if (!string.IsNullOrEmpty(path))
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                return path;
            }

            return Path.GetTempPath();
        }

        public static string EscapeUriString(string value)
        {
            // Percent-encodes characters outside the unreserved set, e.g. a space becomes %20 and
            // a slash %2F.
            return Uri.EscapeDataString(value);
        }
    }
}
