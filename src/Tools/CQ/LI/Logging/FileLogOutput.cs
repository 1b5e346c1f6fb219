/*
 * Appends each record as one UTF-8 line to a file chosen by the record's timestamp and key. The
 * root directory defaults to a Logs folder next to the application. Each write opens, appends and
 * closes the file, so there is nothing to flush or release.
 */
using System;
using System.IO;
using System.Text;

namespace Tools.CQ.LI.Logging
{
    public class FileLogOutput : ILogOutput
    {
        private readonly string _rootPath;

        public FileLogOutput(string rootPath = null)
        {
            // Only null selects the default root; any other string is used as given.
            _rootPath = rootPath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
        }

        public void Write(LogRecord record)
        {
            try
            {
                // The layout is root/yyyy/MM/dd/key.log, so each key gets its own file per day.
                string filePath = GetFilePath(record.Timestamp, record.Key);
                string dir = Path.GetDirectoryName(filePath);
                // Checked on every write because a new day needs a new directory.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                string content = record.ToString() + Environment.NewLine;
                File.AppendAllText(filePath, content, new UTF8Encoding(false)); // 无 BOM 追加
            }
            catch (Exception ex)
            {
                // Errors are reported to SelfLog and swallowed, so a full disk or a locked file
                // loses the record rather than failing the caller.
                SelfLog.Write($"[FileLogOutput] 写入文件失败 Key={record.Key}", ex);
            }
        }

        public void Flush() { }
        public void Dispose() { }

        private string GetFilePath(DateTime timestamp, string key)
        {
            return Path.Combine(_rootPath, timestamp.ToString("yyyy"), timestamp.ToString("MM"), timestamp.ToString("dd"),
                $"{key}.log");
        }
    }
}
