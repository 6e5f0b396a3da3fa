namespace FRStackWebApi
{
    /// <summary>
    /// Placeholder for the program's hidden-string table. The table is not part of these sources
    /// and is not rebuilt: every id gives empty text.
    /// </summary>
    public static class BuildConfig
    {
        public static string di(int id) => string.Empty;
    }
}
