/*
 * Returns NLog's shared global log factory rather than creating a new one.
 */
using NLog;

namespace App.Licensing
{
    public static class LoggerFactory
    {
        public static LogFactory GetLogFactory()
        {
            return LogManager.LogFactory;
        }
    }
}
