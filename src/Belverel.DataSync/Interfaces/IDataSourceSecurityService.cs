namespace Belverel.DataSync.Interfaces
{
    /// <summary>
    /// Protects stored values such as connection strings.
    /// </summary>
    public interface IDataSourceSecurityService
    {
        string Key { get; }

        string DecyptValue(string encyptedValueHex);

        string EncryptValue(string plainValue);
    }
}
