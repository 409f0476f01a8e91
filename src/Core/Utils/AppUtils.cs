namespace AudioConnect.Utils
{
    public static class AppUtils
    {
        public static string GetSemVer()
        {
            var version = typeof(AppUtils).Assembly.GetName().Version;
            return $"{version.Major}.{version.Minor}.{version.Build}";
        }
    }
}
