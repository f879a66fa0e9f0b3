namespace DvergrRedux
{
    /// <summary>
    /// Read by the Configuration Manager from a setting's tags, as plug-ins carry it; ServerSync marks
    /// synced settings admin-only with it.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
    }
}
