// Stand-in for the maker's common library (mio.Common), which no registry serves: hands each call on to NLog.
using System;
using mio.Common.Core.Logging;
using NLog;

namespace mio.Common.Logging.NLog
{
    public class NLogWrapper : ILogWrapper
    {
        private readonly Logger _logger = LogManager.GetLogger("talraRel");

        public void Trace(string message, params object[] args) => Log(LogLevel.Trace, null, message, args);
        public void Debug(string message, params object[] args) => Log(LogLevel.Debug, null, message, args);
        public void Info(string message, params object[] args) => Log(LogLevel.Info, null, message, args);
        public void Warn(string message, params object[] args) => Log(LogLevel.Warn, null, message, args);
        public void Warn(Exception exception, string message = null, params object[] args) => Log(LogLevel.Warn, exception, message, args);
        public void Error(string message, params object[] args) => Log(LogLevel.Error, null, message, args);
        public void Error(Exception exception, string message = null, params object[] args) => Log(LogLevel.Error, exception, message, args);

        // Without arguments the message is written as it is, so braces in it (GUIDs) are not taken as a format.
        private void Log(LogLevel level, Exception exception, string message, object[] args) =>
            _logger.Log(level, exception, message ?? string.Empty, args.Length == 0 ? null : args);
    }
}
