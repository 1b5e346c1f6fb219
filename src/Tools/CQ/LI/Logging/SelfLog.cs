/*
 * A fallback logger for the logging code's own failures. It appends a timestamped line to a
 * per-day file in a Log folder under the current working directory and swallows every error.
 */
using System;
using System.IO;

namespace Tools.CQ.LI.Logging
{
    /// <summary>
    /// SelfLog 类（自身日志工具）
    /// </summary>
    public static class SelfLog
    {
        /// <summary>
        /// Serialises appends across threads in this process, so lines from failures on different
        /// threads are not interleaved.
        /// </summary>
        private static readonly object _syncRoot = new object();

        /// <summary>
        /// 写消息到日志文件，不使用BOM
        /// 路径按 yyyy-MM-dd 生成
        /// </summary>
        /// <param name="message">消息内容</param>
        public static void Write(string message)
        {
            try
            {
                // Built from Environment.CurrentDirectory rather than the application folder, so
                // the file moves if the process changes its working directory.
                string filePath = Path.Combine(Environment.CurrentDirectory, "Log", $"{DateTime.Now:yyyy-MM-dd}.log");
                FileInfo file = new FileInfo(filePath);
                if (!file.Directory.Exists) file.Directory.Create();

                lock (_syncRoot)
                {
                    File.AppendAllText(filePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}",
                        new System.Text.UTF8Encoding(false));
                }
            }
            catch { /* 本身的日志记录失败，不影响业务逻辑 */ }
        }

        /// <summary>
        /// 写消息到日志文件，不使用BOM
        /// 异常消息，异常传入并一起记录
        /// </summary>
        /// <param name="message">消息内容</param>
        /// <param name="ex">异常内容</param>
        public static void Write(string message, Exception ex)
        {
            // The exception's ToString includes its type, message and stack trace, so all of them
            // land in the same entry.
            Write($"{message} | Exception: {ex}");

        }

    }
}
