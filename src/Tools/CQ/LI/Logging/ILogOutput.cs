using System;

namespace Tools.CQ.LI.Logging
{
    /// <summary>
    /// 日志输出器：KeyLogger 批量写入记录，写完一批后调用 Flush
    /// </summary>
    public interface ILogOutput : IDisposable
    {
        void Write(LogRecord record);
        void Flush();
    }
}
