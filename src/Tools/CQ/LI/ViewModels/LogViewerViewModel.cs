/*
 * Shows entries from a LogKeyCollection in bound lists, buffering collection events so a timer can
 * apply them in batches. Attach copies the collection into a combined list, an Id index and one
 * list per Key, and subscribes to EntryAdded and EntryRepeated, which only queue work.
 * FlushPending drains up to a per-tick limit of new entries and all queued repeats, and
 * TrimExcessEntries drops the oldest beyond the collection's MaxEntries. SelectedKey only stores
 * the choice; FindKey switches ActiveEntries to match it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using Tools.CQ.LI.Service;

namespace Tools.CQ.LI.ViewModels
{
    public class LogEntryViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Wraps one entry; Repeat writes through to it and raises RepeatText so the display
        /// updates.
        /// </summary>
        private readonly LogKeyEntry _entry;

        /// <summary>
        /// Built on the first read of Children, then kept in step by RefreshRepeat.
        /// </summary>
        private ObservableCollection<LogEntryViewModel> _children;

        public long Id => _entry.Id;
        public string Key => _entry.Key;
        public string Message => _entry.Message;
        public LogKeyLevel Level => _entry.Level;
        public DateTime Timestamp => _entry.Timestamp;
        public string TimestampText => _entry.Timestamp.ToString("HH:mm:ss.fff");
        public int Repeat
        {
            get => _entry.Repeat;
            set { if (_entry.Repeat != value) { _entry.Repeat = value; OnPropertyChanged(nameof(RepeatText)); } }
        }
        /// <summary>
        /// Repeat counts extra occurrences, so Repeat 2 shows "×3" and a single occurrence shows
        /// nothing.
        /// </summary>
        public string RepeatText => _entry.Repeat > 0 ? $"×{_entry.Repeat + 1}" : string.Empty;

        public ObservableCollection<LogEntryViewModel> Children
        {
            get
            {
                if (_children == null)
                {
                    _children = new ObservableCollection<LogEntryViewModel>();
                    foreach (var child in _entry.GetChildren())
                        _children.Add(new LogEntryViewModel(child));
                }
                return _children;
            }
        }

        public LogEntryViewModel(LogKeyEntry entry)
        {
            _entry = entry ?? throw new ArgumentNullException(nameof(entry));
        }

        public void RefreshRepeat()
        {
            OnPropertyChanged(nameof(RepeatText));
            // Reading Children here builds it if needed, in which case it already matches and the
            // loop does not run. Otherwise only children past the current count are appended,
            // which relies on GetChildren keeping existing children in place and adding new ones
            // at the end.
            var children = _entry.GetChildren();
            // 同步新增子节点：只追加不一致的部分，避免每次重建整棵树
            while (Children.Count < children.Count)
            {
                var child = children[Children.Count];
                Children.Add(new LogEntryViewModel(child));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public class LogViewerViewModel : INotifyPropertyChanged
    {
        // 批量更新活动集合：一次性 Clear+AddRange，只发一次 Reset 通知，避免大量增量刷新
        public sealed class RangeObservableCollection<T> : ObservableCollection<T>
        {
            /// <summary>
            /// While set, Count, indexer and collection notifications are all swallowed;
            /// EndBulkUpdate then sends one of each, with Reset telling the view to reread
            /// everything.
            /// </summary>
            private bool _bulkUpdating;

            public void BeginBulkUpdate() => _bulkUpdating = true;

            public void EndBulkUpdate()
            {
                // A call without a matching BeginBulkUpdate sends nothing.
                if (!_bulkUpdating) return;
                _bulkUpdating = false;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
                OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }

            protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
            {
                if (!_bulkUpdating) base.OnCollectionChanged(e);
            }

            protected override void OnPropertyChanged(PropertyChangedEventArgs e)
            {
                if (!_bulkUpdating) base.OnPropertyChanged(e);
            }

            public void RemoveRange(int index, int count)
            {
                if (count <= 0) return;
                // Removes straight from Items, which raises no per-item notification, then sends
                // one Reset. Each removal shifts later items down, so this takes count consecutive
                // items starting at index.
                for (int i = 0; i < count; i++) this.Items.RemoveAt(index);
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
                OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }

        private LogKeyCollection _logCollection;
        /// <summary>
        /// Replaced by the collection's MaxEntries on Attach.
        /// </summary>
        private int _maxEntries = 20_000;

        private readonly RangeObservableCollection<LogEntryViewModel> _allEntries = new RangeObservableCollection<LogEntryViewModel>();
        private readonly Dictionary<string, RangeObservableCollection<LogEntryViewModel>> _keyedEntries = new Dictionary<string, RangeObservableCollection<LogEntryViewModel>>(StringComparer.Ordinal);
        /// <summary>
        /// Maps entry Id to its view model; FlushPending uses it to skip entries already shown and
        /// to find entries whose repeat count changed.
        /// </summary>
        private readonly Dictionary<long, LogEntryViewModel> _entryIndex = new Dictionary<long, LogEntryViewModel>();

        /// <summary>
        /// Written by the event handlers and drained by FlushPending; the concurrent types let
        /// these run on different threads.
        /// </summary>
        private readonly ConcurrentQueue<LogKeyEntry> _pendingEntries = new ConcurrentQueue<LogKeyEntry>();
        private readonly ConcurrentDictionary<long, LogKeyEntry> _pendingRepeats = new ConcurrentDictionary<long, LogKeyEntry>();

        private readonly HashSet<string> _availableKeySet = new HashSet<string>(StringComparer.Ordinal) { "All" };
        private readonly ObservableCollection<string> _availableKeys = new ObservableCollection<string> { "All" };
        private string _selectedKey = "All";
        private RangeObservableCollection<LogEntryViewModel> _activeEntries;

        public RangeObservableCollection<LogEntryViewModel> ActiveEntries
        {
            get => _activeEntries;
            private set { _activeEntries = value; OnPropertyChanged(); }
        }

        public ReadOnlyObservableCollection<string> AvailableKeys { get; }

        public string SelectedKey
        {
            get => _selectedKey;
            set
            {
                if (_selectedKey != value)
                {
                    // Only stores and announces the key; ActiveEntries changes when FindKey or
                    // Attach runs. Null is stored as is.
                    _selectedKey = value;
                    OnPropertyChanged();
                }
            }
        }

        public void FindKey()
        {
            var key = SelectedKey;
            // An unknown key shows a new empty list that is not stored, so entries arriving later
            // under that key appear only after FindKey runs again.
            ActiveEntries = key == "All"
                ? _allEntries
                : (_keyedEntries.TryGetValue(key, out var bucket) ? bucket : new RangeObservableCollection<LogEntryViewModel>());
            TotalCount = ActiveEntries.Count;
        }
        private LogEntryViewModel _selectedEntry;
        public LogEntryViewModel SelectedEntry
        {
            get => _selectedEntry;
            set { _selectedEntry = value;  OnPropertyChanged(); }
        }

        private int _totalCount;
        public int TotalCount
        {
            get => _totalCount;
            set { _totalCount = value; OnPropertyChanged(); }
        }

        public LogViewerViewModel()
        {
            _activeEntries = _allEntries;
            AvailableKeys = new ReadOnlyObservableCollection<string>(_availableKeys);
        }

        public void Attach(LogKeyCollection collection)
        {
            if (_logCollection != null)
            {
                _logCollection.EntryAdded -= OnEntryAdded;
                _logCollection.EntryRepeated -= OnEntryRepeated;
            }

            // Entries still queued belong to the list being rebuilt or to the old source.
            while (_pendingEntries.TryDequeue(out _)) { }
            _pendingRepeats.Clear();
            _logCollection = collection;

            if (_logCollection != null)
            {
                // Subscribed before the copy, so no entry is missed; FlushPending skips the ones
                // the copy already holds.
                _logCollection.EntryAdded += OnEntryAdded;
                _logCollection.EntryRepeated += OnEntryRepeated;
                // From here on trimming uses the collection's own limit; the initial copy is not
                // trimmed.
                _maxEntries = _logCollection.MaxEntries;

                // 构建全部条目及按 key 分组的视图
                _allEntries.BeginBulkUpdate();
                // Only the combined list is silenced during the copy; key lists and the key list
                // still raise their own notifications. The finally block sends the single Reset
                // even if the copy throws.
                try
                {
                    _allEntries.Clear();
                    _entryIndex.Clear();
                    _keyedEntries.Clear();
                    _availableKeys.Clear();
                    _availableKeySet.Clear();
                    _availableKeys.Add("All");
                    _availableKeySet.Add("All");

                    foreach (var entry in _logCollection)
                    {
                        var vm = new LogEntryViewModel(entry);
                        _allEntries.Add(vm);
                        _entryIndex[entry.Id] = vm;

                        if (!_keyedEntries.TryGetValue(entry.Key, out var bucket))
                        {
                            bucket = new RangeObservableCollection<LogEntryViewModel>();
                            _keyedEntries[entry.Key] = bucket;
                        }
                        bucket.Add(vm);
                        if (_availableKeySet.Add(entry.Key))
                            _availableKeys.Add(entry.Key);
                    }
                }
                finally
                {
                    _allEntries.EndBulkUpdate();
                }

                TotalCount = _allEntries.Count;
               
                // With a null SelectedKey, ActiveEntries keeps whatever list it held before, and
                // TotalCount keeps the combined count set above.
                if(_selectedKey != null)
                {
                    ActiveEntries = _selectedKey == "All"
                    ? _allEntries
                    : (_keyedEntries.TryGetValue(_selectedKey, out var bucket) ? bucket : new RangeObservableCollection<LogEntryViewModel>());
                    TotalCount = ActiveEntries.Count;
                }
            }
        }

        /// <summary>
        /// Only queues the entry, so this never touches the bound collections.
        /// </summary>
        private void OnEntryAdded(LogKeyEntry entry)
        {
            // 入队，由渲染 tick 批量消费
            _pendingEntries.Enqueue(entry);
        }

        /// <summary>超过 MaxEntries 时从 UI 侧移除最早的条目（视图数量 = TotalCount）。</summary>
        public void TrimExcessEntries()
        {
            // Example: 20,050 entries with a limit of 20,000 removes the 50 oldest. Entries enter
            // both lists in arrival order, so a removed entry is the first item of its key list
            // while that list still holds it; the Id check confirms this.
            int excess = _allEntries.Count - _maxEntries;
            if (excess <= 0) return;
            for (int i = 0; i < excess; i++)
            {
                var removed = _allEntries[0];
                _allEntries.RemoveAt(0);
                _entryIndex.Remove(removed.Id);

                if (_keyedEntries.TryGetValue(removed.Key, out var bucket) && bucket.Count > 0 && bucket[0].Id == removed.Id)
                {
                    bucket.RemoveAt(0);
                }
            }
            // Counts the list shown, which may be a key list rather than the combined one.
            TotalCount = ActiveEntries.Count;
        }

        /// <summary>批量裁剪：在 BeginBulkUpdate/EndBulkUpdate 之间调用 TrimExcessEntries，减少重绘。</summary>
        public void TrimExcessEntriesBulk()
        {
            // Holds only the combined list's per-removal notifications; key lists still notify
            // each removal.
            _allEntries.BeginBulkUpdate();
            try { TrimExcessEntries(); }
            finally { _allEntries.EndBulkUpdate(); }
        }

        private void OnEntryRepeated(LogKeyEntry entry)
        {
            // A later repeat of the same Id overwrites the earlier one, so the flush refreshes
            // each entry once.
            _pendingRepeats[entry.Id] = entry;
        }

        /// <summary>是否还有待处理的 UI 事件（新增或重复更新）。</summary>
        public bool HasPending => !_pendingEntries.IsEmpty || !_pendingRepeats.IsEmpty;

        /// <summary>
        /// 由日志渲染定时器调用：批量消费 UI 事件队列。
        /// 返回 true 表示队列中仍有待处理的事件。
        /// </summary>
        public bool FlushPending(int maxEntriesPerTick = 500)
        {
            int added = 0;
            // Stops after maxEntriesPerTick new entries, and the rest wait for the next call.
            // Skipped duplicates do not count toward the limit.
            while (added < maxEntriesPerTick && _pendingEntries.TryDequeue(out var entry))
            {
                if (_entryIndex.ContainsKey(entry.Id)) continue;
                var vm = new LogEntryViewModel(entry);
                _allEntries.Add(vm);
                _entryIndex[entry.Id] = vm;

                if (!_keyedEntries.TryGetValue(entry.Key, out var bucket))
                {
                    bucket = new RangeObservableCollection<LogEntryViewModel>();
                    _keyedEntries[entry.Key] = bucket;
                }
                bucket.Add(vm);
                if (_availableKeySet.Add(entry.Key))
                    _availableKeys.Add(entry.Key);
                added++;
            }

            // A ConcurrentDictionary may be enumerated while items are removed; repeats queued
            // during the loop may be missed here and then make the return value true.
            foreach (var kv in _pendingRepeats)
            {
                // Each drained repeat refreshes its view model; an entry already trimmed away is
                // skipped.
                if (_pendingRepeats.TryRemove(kv.Key, out _) && _entryIndex.TryGetValue(kv.Key, out var repeated))
                    repeated.RefreshRepeat();
            }

            // TotalCount changes only when entries were added; repeats leave counts alone.
            if (added > 0) TotalCount = ActiveEntries.Count;
            // True means work remains, including anything queued while this call ran.
            return !_pendingEntries.IsEmpty || !_pendingRepeats.IsEmpty;
        }

        /// <summary>批量刷新：套一层 BeginBulkUpdate/EndBulkUpdate，只发一次 Reset，进一步减少 UI 刷新。</summary>
        public bool FlushPendingBulk(int maxEntriesPerTick = 2000)
        {
            // With notifications held, up to 2,000 additions reach the combined list's view as one
            // Reset.
            _allEntries.BeginBulkUpdate();
            try { return FlushPending(maxEntriesPerTick); }
            finally { _allEntries.EndBulkUpdate(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
