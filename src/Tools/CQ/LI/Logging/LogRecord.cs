using System;

namespace Tools.CQ.LI.Logging
{
    /// <summary>
    /// Repeat and LastRepeatTime are changed only by KeyLogger while it holds its lock.
    /// </summary>
    public class LogRecord
    {
        /// <summary>
        /// 日志记录时间戳
        /// </summary>
        public DateTime Timestamp { get; }
        /// <summary>
        /// 日志索引键名，决定日志文件命名Key
        /// </summary>
        public string Key { get; }
        /// <summary>
        /// 日志消息正文内容
        /// </summary>
        public string Message { get; }
        /// <summary>
        /// 日志记录等级级别
        /// </summary>
        public LogLevel Level { get; }
        /// <summary>
        /// 异常对象（可为null）
        /// </summary>
        public Exception Exception { get; }
        /// <summary>
        /// 记录重复次数
        /// </summary>
        public int Repeat { get; internal set; }
        /// <summary>
        /// 最近一次重复时间
        /// </summary>
        public DateTime LastRepeatTime { get; internal set; }

        /// <summary>
        /// 构造函数，初始化日志记录实例
        /// </summary>
        /// <param name="timestamp">记录时间戳</param>
        /// <param name="key">日志索引键名</param>
        /// <param name="message">记录消息主体</param>
        /// <param name="level">日志严重级别</param>
        /// <param name="exception">可选附带异常对象</param>
        public LogRecord(DateTime timestamp, string key, string message, LogLevel level, Exception exception = null)
        {
            Timestamp = timestamp;
            // Null key and message become empty strings, so file naming and comparison never see
            // null.
            Key = key ?? string.Empty;
            Message = message ?? string.Empty;
            Level = level;
            Exception = exception;
            LastRepeatTime = timestamp;
        }

        /// <summary>
        /// 返回记录实例文本表示 格式:[时分秒毫秒|Key|级别|Message](可选属性 [Repeat:项,Last:项]
        /// </summary>
        public override string ToString()
        {
            // Repeat counts the extra occurrences, so the total shown is Repeat + 1. For example,
            // Repeat 2 prints "Repeat:3".
            string repeatPart = Repeat > 0 ? $" [Repeat:{Repeat + 1}, Last:{LastRepeatTime:HH:mm:ss.fff}]" : "";
            return $"{Timestamp:HH:mm:ss.fff}|{Key}|{Level}|{Message}{repeatPart}";
        }

    }
}
