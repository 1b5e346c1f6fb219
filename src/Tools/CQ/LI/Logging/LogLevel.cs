namespace Tools.CQ.LI.Logging
{
    /// <summary>
    /// 日志级别，由低到高；KeyLogger 丢弃低于最小级别的记录
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }
}
