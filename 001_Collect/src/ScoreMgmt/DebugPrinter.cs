namespace ScoreMgmt
{
    /// <summary>
    /// A debug printing helper class.
    /// </summary>
    public static class DebugPrinter
    {
        /// <summary>
        /// A value indicating whether this is an xbox build.
        /// </summary>
        private const bool IsXbox = true;

        /// <summary>
        /// A value indicating whether this is a debug build.
        /// </summary>
        private const bool IsDebug = false;

        /// <summary>
        /// Whether or not this printer actually spits out data in xbox debug mode.
        /// </summary>
        public static bool EnabledXbox;

        /// <summary>
        /// Whether or not this printer actually spits out data in PC debug mode.
        /// </summary>
        public static bool EnabledPC;

        /// <summary>
        /// Whether or not this printer actually spits out data in release mode for any platform.
        /// </summary>
        public static bool EnabledRelease;

        /// <summary>
        /// Writes the current data to the console.
        /// </summary>
        /// <param name="s">The string to write.</param>
        public static void WriteLine(string s)
        {
            // Only EnabledXbox and EnabledRelease are read here; EnabledPC is never checked.
            if (EnabledXbox)
            {
                if (EnabledRelease)
                {
                }
            }
        }
    }
}
