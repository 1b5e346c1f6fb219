/*
 * Holds one log-tree entry copied from a LogRecord under a caller-given id. LogKeyCollection
 * attaches later identical records for the same key as children, and a lock on the child list
 * guards them.
 */
using System;
using System.Collections.Generic;
using Tools.CQ.LI.Logging;

namespace Tools.CQ.LI.Service
{
    /// <summary>
    /// 日志树的级别，与 LogLevel 顺序相同
    /// </summary>
    public enum LogKeyLevel
    {
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }

    /// <summary>
    /// 日志树的一个条目；同 Key 同消息的后续记录折叠为它的子条目
    /// </summary>
    public class LogKeyEntry
    {
        private readonly List<LogKeyEntry> _children = new List<LogKeyEntry>();

        public long Id { get; }
        public string Key { get; }
        public string Message { get; }
        public LogKeyLevel Level { get; }
        public DateTime Timestamp { get; }
        public int Repeat { get; set; }

        internal LogKeyEntry(long id, LogRecord record)
        {
            Id = id;
            Key = record.Key;
            Message = record.Message;
            // The cast relies on LogKeyLevel keeping LogLevel's member order, e.g. Warn is 2 in
            // both.
            Level = (LogKeyLevel)record.Level;
            Timestamp = record.Timestamp;
            Repeat = record.Repeat;
        }

        /// <summary>
        /// Returns a copy, since children are appended from the logger's flush thread.
        /// </summary>
        public IReadOnlyList<LogKeyEntry> GetChildren()
        {
            // GetChildren and AddChild lock the same list, so readers get an array snapshot while
            // children are appended.
            lock (_children) return _children.ToArray();
        }

        internal void AddChild(LogKeyEntry child)
        {
            lock (_children) _children.Add(child);
        }
    }
}
