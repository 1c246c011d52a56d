namespace One.Services
{
    /// <summary>
    /// Fixed app settings that pages read by name.
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// Background of an empty detail pane, as a hex colour.
        /// </summary>
        public static string MitaroBackgroundColor { get; } = "#FFFFFF";
    }
}
