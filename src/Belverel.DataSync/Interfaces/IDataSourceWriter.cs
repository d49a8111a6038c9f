using System.Collections.Generic;
using Belverel.DataSync.Engine;

namespace Belverel.DataSync.Interfaces
{
    /// <summary>
    /// Writes the result of a compare to the destination; a null list means that operation is turned off.
    /// </summary>
    public interface IDataSourceWriter
    {
        DataCompare DataCompare { get; set; }

        void Execute(List<DataCompareItem> addedItems, List<DataCompareItem> changedItems, List<DataCompareItem> deletedItems, IDataSourceReader dataSource, IDataSynchronizationStatus status);
    }
}
