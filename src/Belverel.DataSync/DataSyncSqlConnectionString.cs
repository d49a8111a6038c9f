using System;
using Belverel.DataSync.Interfaces;

namespace Belverel.DataSync
{
    /// <summary>
    /// A stored connection string, read through the security service.
    /// </summary>
    public class DataSyncSqlConnectionString
    {
        private readonly IDataSourceSecurityService _securityService;
        private readonly string _value;

        public DataSyncSqlConnectionString(IDataSourceSecurityService securityService, string value)
        {
            _securityService = securityService ?? throw new ArgumentNullException(nameof(securityService));
            _value = value ?? string.Empty;
        }

        public string GetConnectionString() => _securityService.DecyptValue(_value);

        public override string ToString() => GetConnectionString();
    }
}
