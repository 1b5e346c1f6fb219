using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tools.CQ.LI.Logging;

namespace Tools.CQ.LI.Service
{
    /// <summary>
    /// 日志树集合：作为管道输出接收记录（WriteTo.Custom），供 LogViewerViewModel 显示。
    /// A record whose key and message match the newest entry of that key is folded into it as a
    /// child; past MaxEntries the oldest entries are dropped.
    /// </summary>
    public class LogKeyCollection : ILogOutput, IEnumerable<LogKeyEntry>
    {
        private readonly Queue<LogKeyEntry> _entries = new Queue<LogKeyEntry>();
        private readonly Dictionary<string, LogKeyEntry> _newestByKey = new Dictionary<string, LogKeyEntry>(StringComparer.Ordinal);
        private readonly object _sync = new object();
        private long _lastId;

        public int MaxEntries { get; set; } = 20_000;

        public event Action<LogKeyEntry> EntryAdded;
        public event Action<LogKeyEntry> EntryRepeated;

        public void Write(LogRecord record)
        {
            lock (_sync)
            {
                if (_newestByKey.TryGetValue(record.Key, out var parent) && parent.Message == record.Message)
                {
                    parent.Repeat += record.Repeat + 1;
                    parent.AddChild(new LogKeyEntry(++_lastId, record));
                    EntryRepeated?.Invoke(parent);
                    return;
                }

                var entry = new LogKeyEntry(++_lastId, record);
                _entries.Enqueue(entry);
                _newestByKey[entry.Key] = entry;
                while (_entries.Count > MaxEntries)
                {
                    var removed = _entries.Dequeue();
                    if (_newestByKey.TryGetValue(removed.Key, out var newest) && newest == removed)
                        _newestByKey.Remove(removed.Key);
                }
                EntryAdded?.Invoke(entry);
            }
        }

        /// <summary>
        /// Enumerates a copy, so the view model can read while the logger writes.
        /// </summary>
        public IEnumerator<LogKeyEntry> GetEnumerator()
        {
            lock (_sync) return _entries.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Flush() { }
        public void Dispose() { }
    }
}
