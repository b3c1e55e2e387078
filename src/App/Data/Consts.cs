namespace Plugin.AutoClosing.App.Data
{
    public static class Consts
    {
        /// <summary>
        /// Set when the cafe session opens, cleared when it closes.
        /// </summary>
        public static bool CafeSessionOpen { get; set; }
    }
}
