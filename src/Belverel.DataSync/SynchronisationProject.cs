/*
 * Settings for one synchronisation run as read by SynchronisationOperation: the direction option,
 * the two readers, the column mapping and comparison flags; whitespace, case and fail-on-error
 * default to true.
 */
using Belverel.DataSync.Interfaces;

namespace Belverel.DataSync
{
    public class SynchronisationProject
    {
        public SynchronisationOption SyncOption { get; set; }

        public bool SyncFailOnError { get; set; } = true;

        public string ProjectName { get; set; }

        public bool IgnoreWhiteSpace { get; set; } = true;

        public bool IgnoreCase { get; set; } = true;

        public bool EmptyStringAndNullAreEqual { get; set; }

        public DuplicateKeyMode DuplicateKeyMode { get; set; }

        public IDataSourceReader SourceData { get; set; }

        public IDataSourceReader DestData { get; set; }

        public DataSchema Map { get; set; }
    }
}
