namespace Notifications
{
    /// <summary>
    /// Names and paths the application triggers share.
    /// </summary>
    internal static class Constants
    {
        /// <summary>
        /// Placeholder for the number of new applications, written "{AppCount}" in a text.
        /// </summary>
        public const string AppCountPlaceholder = "AppCount";

        /// <summary>
        /// Placeholder for the name of the new application, written "{AppName}" in a text.
        /// </summary>
        public const string AppNamePlaceholder = "AppName";

        /// <summary>
        /// The watched applications folder, without a trailing separator so that it equals the
        /// directory part of an application path.
        /// </summary>
        public const string ApplicationsPath = "~/Applications";

        /// <summary>
        /// Separates an application's name from a version in the name of a versioned copy, e.g.
        /// "Tool 2.1".
        /// </summary>
        public const string ApplicationVersionDelimiter = " ";

        /// <summary>
        /// A versioned copy's file name: a name, the delimiter and a dotted version.
        /// </summary>
        public const string ApplicationVersionRegEx = @"^.+ \d+(\.\d+)+$";
    }
}
