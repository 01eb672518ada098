/*
 * Process-wide singleton that creates one AppInfo at type load and returns that same object on
 * every call.
 */
namespace c
{
    public class AppInfoProvider
    {
        private static readonly AppInfoProvider instance = new AppInfoProvider();
        private readonly AppInfo info = new AppInfo();

        public static AppInfoProvider GetInstance()
        {
            return instance;
        }

        public AppInfo GetAppInfo()
        {
            return this.info;
        }
    }
}
