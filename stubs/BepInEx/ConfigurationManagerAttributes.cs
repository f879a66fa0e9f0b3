// Stand-in for the Configuration Manager's attributes class (plug-ins carry their own copy): settings tagged with it are shown as the tags say.
public sealed partial class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}
