namespace Notifications
{
    /// <summary>
    /// File names of the agent's configuration.
    /// </summary>
    internal static class AppConfig
    {
        /// <summary>
        /// The notification configuration's root file.
        /// </summary>
        public const string ConfigFileName = "NTFI_main.xml";
    }
}
