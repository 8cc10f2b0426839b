using log4net;

namespace PelveTra
{
    /// <summary>
    /// Each message is prefixed with the account in square brackets, so lines for different users
    /// can be told apart in one log.
    /// </summary>
    public static class ExtensionMethods
    {
        public static void LogInfo(this ILog logger, string account, string msg)
        {
            logger.Info("[" + account + "] " + msg);
        }

        public static void LogError(this ILog logger, string account, string msg)
        {
            logger.Error("[" + account + "] " + msg);
        }

        public static void LogWarn(this ILog logger, string account, string msg)
        {
            logger.Warn("[" + account + "] " + msg);
        }
    }
}
