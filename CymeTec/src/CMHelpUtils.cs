namespace CymeTec
{
    using System.Diagnostics;

    /// <summary>
    /// Opens the maker's web pages.
    /// </summary>
    public static class CMHelpUtils
    {
        /// <summary>
        /// The maker's home page.
        /// </summary>
        private const string WebMainURL = "http://www.vendor.example";

        /// <summary>
        /// Opens the home page in the default browser.
        /// </summary>
        public static void OpenWebMain()
        {
            Process.Start(WebMainURL);
        }
    }
}
