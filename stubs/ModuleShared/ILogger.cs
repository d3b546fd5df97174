// Stand-in for the host's plug-in SDK (ModuleShared): the logger a plug-in writes to.
using System;

namespace ModuleShared
{
    public interface ILogger
    {
        void Debug(string message);
        void Info(string message);
        void Warning(string message);
        void Error(string message);
        void WriteException(Exception exception);
    }
}
