// Stand-in for the maker's common library (mio.Common), which no registry serves: only the members talraRel calls.
using System;

namespace mio.Common.Core.Logging
{
    public interface ILogWrapper
    {
        void Trace(string message, params object[] args);
        void Debug(string message, params object[] args);
        void Info(string message, params object[] args);
        void Warn(string message, params object[] args);
        void Warn(Exception exception, string message = null, params object[] args);
        void Error(string message, params object[] args);
        void Error(Exception exception, string message = null, params object[] args);
    }
}
