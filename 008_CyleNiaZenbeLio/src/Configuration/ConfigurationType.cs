namespace CyleNia.ZenbeLio.Configuration
{
    /// <summary>
    /// Kind of window a configuration belongs to.
    /// </summary>
    public enum ConfigurationType
    {
        Alerts,
        TopList,
        MultiStrategy
    }
}
