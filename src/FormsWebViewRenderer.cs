namespace DORMEVEX.Droid
{
    public static class FormsWebViewRenderer
    {
        /// <summary>
        /// Set at start from the configuration.
        /// </summary>
        public static bool EnableWebCacheGlobally { get; set; }
    }
}
