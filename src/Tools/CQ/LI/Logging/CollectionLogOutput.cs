/*
 * A log output that appends records to an ObservableCollection and drops the oldest items so that
 * it holds at most maxEntries. Writes from other threads are re-posted to the given dispatcher, so
 * the collection is changed only on that dispatcher's thread.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace Tools.CQ.LI.Logging
{
    public class CollectionLogOutput : ILogOutput
    {
        private readonly ObservableCollection<LogRecord> _collection;
        private readonly int _maxEntries;
        private readonly Dispatcher _dispatcher;

        public CollectionLogOutput(ObservableCollection<LogRecord> collection, int maxEntries, Dispatcher dispatcher)
        {
            _collection = collection ?? throw new ArgumentNullException(nameof(collection));
            _maxEntries = maxEntries;
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        }

        public void Write(LogRecord record)
        {
            // BeginInvoke returns at once, so a background caller never waits for the UI. The
            // re-posted call passes CheckAccess and takes the path below.
            if (!_dispatcher.CheckAccess())
            {
                _dispatcher.BeginInvoke((Action<LogRecord>)Write, record);
                return;
            }
            try
            {
                if (_collection.Count >= _maxEntries)
                {
                    // Removes just enough to leave room for one more. With maxEntries 10000 and
                    // Count 10000, one item is removed, and Add brings the count back to 10000.
                    int removeCount = _collection.Count - _maxEntries + 1;
                    for (int i = 0; i < removeCount; i++)
                        _collection.RemoveAt(0);
                }
                _collection.Add(record);
            }
            catch (Exception ex)
            {
                // Failures go to SelfLog and are not rethrown. This matters on the dispatcher
                // path, where no caller would see them.
                SelfLog.Write("[CollectionLogOutput] 写入集合失败", ex);
            }
        }

        /// <summary>
        /// Nothing is buffered here, and the collection is left intact on Dispose.
        /// </summary>
        public void Flush() { }
        public void Dispose() { }
    }
}
