using log4net;

namespace IXSALIA.Utils
{
    /// <summary>
    /// Helpers for getting log4net loggers.
    /// </summary>
    public static class LogUtils
    {
        /// <summary>
        /// Gets the logger named after the given type.
        /// </summary>
        public static ILog GetLogger<T>()
        {
            return LogManager.GetLogger(typeof(T));
        }
    }
}
