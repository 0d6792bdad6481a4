/*
 * The two levels written into each log line.
 */
namespace MovieMaker.LogFactory
{
    public enum LogType
    {
        INFO,
        ERROR
    }
}
