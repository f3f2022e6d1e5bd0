using NLog;

namespace DepthTransformer.WindowHelper
{
    /// <summary>
    /// The program's log, written through NLog; NLog.config beside the program sends it to
    /// logs/ in the program's folder.
    /// </summary>
    public static class NLogService
    {
        private static readonly Logger logger = LogManager.GetLogger("DepthTransformer");

        public static void WriteLog(string message)
        {
            logger.Info(message);
        }

        // 调试信息
        public static void WriteLine(string message)
        {
            logger.Debug(message);
        }
    }
}
