/*
 * Mirrors an observable collection of LogRecord items for a log viewer, wrapping each in a
 * read-only view model. Attach copies the source and then follows its Add and Reset notifications,
 * keeping one list of all entries, one list per Key, and the keys seen so far headed by "All".
 * After every change ApplyFilter points ActiveEntries at the list matching SelectedKey and updates
 * TotalCount; after each Add, entries beyond _maxEntries are trimmed from the front.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using Tools.CQ.LI.Logging;

namespace Tools.CQ.LI.ViewModels
{
    /// <summary>LogRecordViewModel —— 文件日志记录的包装视图模型。</summary>
    public class LogRecordViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The record is only read; every property forwards to it and no PropertyChanged is raised
        /// for it. Repeat counts extra occurrences, so Repeat 2 shows "x3" and a single occurrence
        /// shows nothing.
        /// </summary>
        private readonly LogRecord _record;

        /// <summary>Key 分类。</summary>
        public string Key => _record.Key;

        /// <summary>Message 消息。</summary>
        public string Message => _record.Message;

        /// <summary>Level 等级。</summary>
        public LogLevel Level => _record.Level;

        /// <summary>Timestamp 时间。</summary>
        public DateTime Timestamp => _record.Timestamp;

        /// <summary>TimestampText 格式化时间。</summary>
        public string TimestampText => _record.Timestamp.ToString("HH:mm:ss.fff");

        /// <summary>Repeat 重复次数。</summary>
        public int Repeat => _record.Repeat;

        /// <summary>RepeatText 重复次数文案。</summary>
        public string RepeatText => _record.Repeat > 0 ? $"x{_record.Repeat + 1}" : string.Empty;

        /// <summary>Exception 异常。</summary>
        public Exception Exception => _record.Exception;

        /// <summary>ExceptionText 异常文案。</summary>
        public string ExceptionText => _record.Exception?.ToString() ?? string.Empty;

        public LogRecordViewModel(LogRecord record)
        {
            // A null record throws here rather than on the first property read.
            _record = record ?? throw new ArgumentNullException(nameof(record));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>LogRecordViewerViewModel —— 文件日志查看器视图模型。</summary>
    public class LogRecordViewerViewModel : INotifyPropertyChanged
    {
        private ObservableCollection<LogRecord> _source;

        private readonly ObservableCollection<LogRecordViewModel> _allEntries = new ObservableCollection<LogRecordViewModel>();
        private readonly Dictionary<string, ObservableCollection<LogRecordViewModel>> _keyedEntries = new Dictionary<string, ObservableCollection<LogRecordViewModel>>(StringComparer.Ordinal);
        /// <summary>
        /// _knownKeys gives fast duplicate checks, while _availableKeys is the bound list in
        /// first-seen order; both start with "All" and are reset together.
        /// </summary>
        private readonly HashSet<string> _knownKeys = new HashSet<string>(StringComparer.Ordinal) { "All" };
        private readonly ObservableCollection<string> _availableKeys = new ObservableCollection<string> { "All" };

        private string _selectedKey = "All";
        /// <summary>
        /// Cap on the combined list; TrimExcess removes the oldest entries beyond it after each Add
        /// notification.
        /// </summary>
        private int _maxEntries = 20_000;
        private ObservableCollection<LogRecordViewModel> _activeEntries;

        public ObservableCollection<LogRecordViewModel> ActiveEntries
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
                    // Null falls back to "All". The comparison uses the raw value, so setting null
                    // while "All" is selected still raises PropertyChanged and refilters.
                    _selectedKey = value ?? "All";
                    OnPropertyChanged();
                    ApplyFilter();
                }
            }
        }

        private LogRecordViewModel _selectedEntry;
        public LogRecordViewModel SelectedEntry
        {
            get => _selectedEntry;
            set { _selectedEntry = value; OnPropertyChanged(); }
        }

        private int _totalCount;
        public int TotalCount
        {
            get => _totalCount;
            set { _totalCount = value; OnPropertyChanged(); }
        }

        public LogRecordViewerViewModel()
        {
            // Starts on the combined list, matching the initial "All" selection.
            _activeEntries = _allEntries;
            AvailableKeys = new ReadOnlyObservableCollection<string>(_availableKeys);
        }

        public void Attach(ObservableCollection<LogRecord> source)
        {
            // The handler is removed from the previous source first, so that source no longer
            // feeds this model.
            if (_source != null)
                _source.CollectionChanged -= OnSourceCollectionChanged;

            _source = source;
            _allEntries.Clear();
            _keyedEntries.Clear();
            _knownKeys.Clear();
            _knownKeys.Add("All");
            _availableKeys.Clear();
            _availableKeys.Add("All");

            // A null source leaves only "All" with no entries. Existing records are copied before
            // subscribing, and this copy is not trimmed.
            if (_source != null)
            {
                foreach (var record in _source)
                    AddRecordInternal(record);

                _source.CollectionChanged += OnSourceCollectionChanged;
            }

            ApplyFilter();
        }

        private void OnSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Add and Reset are mirrored; for other actions the lists stay as they are and
            // only the filter and count are refreshed.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    if (e.NewItems != null)
                    {
                        foreach (LogRecord record in e.NewItems)
                            AddRecordInternal(record);
                        // Trimming runs once per batch, after all new items are added.
                        TrimExcess();
                    }
                    break;
                case NotifyCollectionChangedAction.Reset:
                    // On Reset every list is rebuilt from the source's current contents.
                    _allEntries.Clear();
                    _keyedEntries.Clear();
                    _knownKeys.Clear();
                    _knownKeys.Add("All");
                    _availableKeys.Clear();
                    _availableKeys.Add("All");
                    if (_source != null)
                    {
                        foreach (var record in _source)
                            AddRecordInternal(record);
                    }
                    break;
            }

            // Runs after every notification, so a key that had no list when it was selected picks
            // up its new list here.
            ApplyFilter();
        }

        private void AddRecordInternal(LogRecord record)
        {
            var vm = new LogRecordViewModel(record);
            _allEntries.Add(vm);

            // Key lists are created on first use of a key, with ordinal string comparison.
            if (!_keyedEntries.TryGetValue(record.Key, out var bucket))
            {
                bucket = new ObservableCollection<LogRecordViewModel>();
                _keyedEntries[record.Key] = bucket;
            }
            bucket.Add(vm);

            if (_knownKeys.Add(record.Key))
                _availableKeys.Add(record.Key);
        }

        private void TrimExcess()
        {
            // Example: 20,005 entries with a cap of 20,000 removes the five oldest. Records enter
            // both lists in arrival order, so the oldest entry overall is the first item of its
            // key list; the ReferenceEquals check confirms this before removing. Emptied key lists
            // and their keys are kept.
            int excess = _allEntries.Count - _maxEntries;
            for (int i = 0; i < excess; i++)
            {
                var removed = _allEntries[0];
                _allEntries.RemoveAt(0);

                if (_keyedEntries.TryGetValue(removed.Key, out var bucket) && bucket.Count > 0 && ReferenceEquals(bucket[0], removed))
                {
                    bucket.RemoveAt(0);
                }
            }
        }

        private void ApplyFilter()
        {
            // An unknown key gets a fresh empty list that is not stored, so it shows nothing until
            // a later refilter finds its list.
            ActiveEntries = _selectedKey == "All"
                ? _allEntries
                : (_keyedEntries.TryGetValue(_selectedKey, out var bucket)
                    ? bucket
                    : new ObservableCollection<LogRecordViewModel>());
            TotalCount = ActiveEntries.Count;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
