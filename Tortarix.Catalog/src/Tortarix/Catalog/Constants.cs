namespace Tortarix.Catalog.Security.Constants
{
    internal static class Log
    {
        /// <summary>Appended to a failed response's body when the log cuts it short.</summary>
        public const string _ResponseTruncatedSuffix = "… (truncated)";
    }
}

namespace Tortarix.Catalog.Utils.Online.Constants
{
    internal static class Log
    {
        public const string _Downloading = "[download] ";
    }
}
