/*
 * The one logging call the program's classes depend on.
 */
using System;

namespace MovieMaker.LogFactory.ITF
{
    public interface ILog
    {
        void Log(LogType logType, string message, Exception exception = null);
    }
}
