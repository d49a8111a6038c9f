/*
 * Holds one sync run's row counts and outcome; TotalCount sums the add, update and delete counts,
 * e.g. 2 adds plus 1 delete give 3.
 */
namespace Belverel.DataSync
{
    public class SynchronisationOperationResult
    {
        public int SourceRowCount { get; set; }

        public int TargetRowCount { get; set; }

        public int AddCount { get; set; }

        public int UpdateCount { get; set; }

        public int DeleteCount { get; set; }

        public int TotalCount
        {
            get { return AddCount + UpdateCount + DeleteCount; }
        }

        public bool CompletedSuccessfully { get; set; }
    }
}
