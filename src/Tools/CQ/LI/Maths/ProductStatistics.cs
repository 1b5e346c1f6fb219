/*
 * Keeps running production figures (counts, cycle and test times, and several per-hour rates) and
 * saves them to a JSON file next to the application. Updates only change fields and set flags. One
 * timer raises a single all-properties PropertyChanged at most once per 150 ms tick, on the
 * context captured at construction. Another timer writes a snapshot to disk at most once per 2 s
 * tick, and only when something changed. SetData, the save snapshot and LoadData share one lock.
 * Disk writes go to a temporary file that then replaces the target. Dispose stops both timers,
 * waits for a running save and writes once more.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Tools.CQ.LI.interfaces;

namespace Tools.CQ.LI.Maths
{
    /// <summary>
    /// 生产统计：数据更新与持久化解耦。SetData 只改内存字段（纳秒级），
    /// 持久化由 2 秒防抖 + 后台线程写盘统一完成。
    /// </summary>
    [DebuggerStepThrough]
    public class ProductStatistics : INotifyPropertyChanged, IMetricProvider, IDisposable
    {
        /// <summary>
        /// Static and shared, so every instance reads and writes the same file.
        /// </summary>
        public static string dataFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "energy_statistics.json");

        #region 最近 N 次滑动窗口算法

        /// <summary>
        /// recentCount is read on every push, so changing it takes effect with the next cycle. The
        /// two intervals are read only when an instance creates its timers.
        /// </summary>
        public static int recentCount = 5;
        public static TimeSpan saveInterval = TimeSpan.FromSeconds(2);
        public static TimeSpan notifyInterval = TimeSpan.FromMilliseconds(150);
        /// <summary>
        /// The window of recent cycle values. _recentSum mirrors its total, so the recent rate
        /// never needs re-summing.
        /// </summary>
        private readonly Queue<float> recentCycles = new Queue<float>(8);
        private double _recentSum;

        #endregion

        private readonly string _measurement = "product_statistics";
        private readonly IDictionary<string, string> _tags;
        private readonly SynchronizationContext _uiContext;
        private readonly Timer _flushTimer;
        private readonly Timer _notifyTimer;
        private readonly object _sync = new object();

        /// <summary>
        /// These int flags hold 0 or 1 and are changed with Interlocked, so timer threads and
        /// updaters need no lock for them.
        /// </summary>
        private int _dirty;
        private int _saving;
        private int _notifyPending;
        private int _disposed;

        private float _averagePeriod;
        private float _currentUph;
        private float _cycleTime;
        private float _testingTime;
        private float _movingTime;
        private float _recentUph;
        private float _unitsPerHour;
        private long _goCount;
        private long _totalCount;
        private long _planCount;

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public ProductStatistics()
        {
            // Captured on the constructing thread. When it is non-null, notifications are posted
            // back to it; when it is null, they are raised on the timer thread.
            _uiContext = SynchronizationContext.Current;
            _tags = new Dictionary<string, string> { { "machine", System.Environment.MachineName } };
            // Both timers start at once. A save happens only after something has marked the data
            // dirty.
            _flushTimer = new Timer(OnFlushTimer, null, saveInterval, saveInterval);
            _notifyTimer = new Timer(OnNotifyTimer, null, notifyInterval, notifyInterval);
        }

        #region IMetricProvider

        public float AveragePeriod
        {
            get => _averagePeriod;
            set => SetField(ref _averagePeriod, value);
        }

        public float CurrentUPH
        {
            get => _currentUph;
            set => SetField(ref _currentUph, value);
        }

        public float CycleTime
        {
            get => _cycleTime;
            set => SetField(ref _cycleTime, value);
        }

        public float MovingTime
        {
            get => _movingTime;
            set => SetField(ref _movingTime, value);
        }

        public float RecentUph
        {
            get => _recentUph;
            set => SetField(ref _recentUph, value);
        }

        public float TestingTime
        {
            get => _testingTime;
            set => SetField(ref _testingTime, value);
        }

        public float UnitsPerHour
        {
            get => _unitsPerHour;
            set => SetField(ref _unitsPerHour, value);
        }

        public long GoCount
        {
            get => _goCount;
            set => SetField(ref _goCount, value);
        }

        public long PlanCount
        {
            get => _planCount;
            set => SetField(ref _planCount, value);
        }

        public long TotalCount
        {
            get => _totalCount;
            set => SetField(ref _totalCount, value);
        }

        public string Measurement => _measurement;

        public IDictionary<string, string> Tags => _tags;

        /// <summary>
        /// A new dictionary is built from the fields on every read.
        /// </summary>
        public IDictionary<string, object> Fields => ToJson();

        #endregion

        /// <summary>
        /// 数据更新接口：只改内存字段，不触发磁盘 IO，纳秒级返回。
        /// 磁盘写入由 2 秒防抖统一合并执行。
        /// </summary>
        public void SetData(int total, int goCount, long testing, long cycle)
        {
            // Under the same lock as the save snapshot, so a save never sees half an update.
            lock (_sync)
            {
                // The long and int arguments are stored as float, so very large values lose
                // precision.
                _cycleTime = cycle;
                _testingTime = testing;
                _goCount = goCount;
                _totalCount = total;

                // Incremental mean: with an average of 1000, total 4 and cycle 1400, the average
                // becomes 1000 + 400 / 4 = 1100, and UnitsPerHour becomes 3600000 / 1100, about
                // 3272.7. It is a true mean only if total rises by one per call. A total of 0
                // leaves both values unchanged.
                if (total > 0)
                {
                    _averagePeriod += (cycle - _averagePeriod) / total;
                    _unitsPerHour = _averagePeriod > 0 ? 3600000 / _averagePeriod : 0;
                }

                // Rate from this cycle alone: cycle 1200 gives 3000, and a cycle of zero or less
                // gives 0.
                _currentUph = cycle > 0 ? (float)3600000 / cycle : 0;
                // The difference of the two times just stored; for example, cycle 1200 and testing
                // 900 give 300.
                _movingTime = _cycleTime - _testingTime;

                PushRecentCycle(cycle);

                // Example with recentCount 5: cycles 1000, 1200, 1400, 1000 and 1400 sum to 6000,
                // so RecentUph is 3600000 * 5 / 6000 = 3000. A sum of zero or less keeps the
                // previous value.
                if (_recentSum > 0)
                    _recentUph = (float)(3600000.0 * recentCycles.Count / _recentSum);
            }

            // Called outside the lock. Both calls only set flags, and the timers do the slow work.
            RequestNotify();
            RequestSave();
        }

        /// <summary>
        /// Only a real change raises a notification and marks the data for saving. The
        /// notification is batched by the notify timer rather than raised immediately.
        /// </summary>
        private void SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            RequestNotify();
            RequestSave();
        }

        /// <summary>
        /// Drops the oldest entry before adding, so the window never exceeds recentCount and the
        /// sum stays equal to the queue contents. Called under _sync.
        /// </summary>
        private void PushRecentCycle(float cycle)
        {
            // Example: with 5 entries queued, a sixth removes the oldest and subtracts it from the
            // sum before the new one is added.
            if (recentCycles.Count >= recentCount)
                _recentSum -= recentCycles.Dequeue();
            recentCycles.Enqueue(cycle);
            _recentSum += cycle;
        }

        /// <summary>
        /// Only sets the flag, so any number of requests between ticks collapse into one
        /// notification.
        /// </summary>
        private void RequestNotify() => Interlocked.Exchange(ref _notifyPending, 1);

        private void OnNotifyTimer(object state)
        {
            // Clears the flag before raising the event, so a change made while handlers run sets
            // it again and is reported on the next tick.
            if (Interlocked.Exchange(ref _notifyPending, 0) == 0) return;
            var handler = PropertyChanged;
            if (handler == null) return;
            // Timer callbacks run on pool threads, so with a captured context the event is posted
            // there. An empty property name tells WPF bindings that every property may have
            // changed.
            if (_uiContext != null && !ReferenceEquals(_uiContext, SynchronizationContext.Current))
                _uiContext.Post(_ => handler(this, new PropertyChangedEventArgs(string.Empty)), null);
            else
                handler(this, new PropertyChangedEventArgs(string.Empty));
        }

        private void RequestSave() => Interlocked.Exchange(ref _dirty, 1);

        private void OnFlushTimer(object state)
        {
            if (Volatile.Read(ref _disposed) != 0) return;
            // Dirty is cleared first, so a change that arrives during the write sets it again and
            // gets its own save.
            if (Interlocked.Exchange(ref _dirty, 0) == 0) return;
            // 正在写盘则把 dirty 放回，交给下一轮
            if (Interlocked.CompareExchange(ref _saving, 1, 0) != 0)
            {
                Interlocked.Exchange(ref _dirty, 1);
                return;
            }
            try
            {
                PersistedState snapshot;
                // The snapshot is taken under the lock and written outside it, so SetData waits
                // only for the copy, not for the disk IO.
                lock (_sync) { snapshot = CaptureState(); }
                WriteAtomic(snapshot);
            }
            catch (Exception ex)
            {
                // A failed save is marked dirty again so the next tick retries it; the error is
                // only traced.
                Interlocked.Exchange(ref _dirty, 1);
                Trace.WriteLine($"[{nameof(ProductStatistics)}] save failed: {ex.Message}");
            }
            finally
            {
                // Released in finally, so an exception can never leave _saving stuck at 1.
                Volatile.Write(ref _saving, 0);
            }
        }

        /// <summary>
        /// 立即把当前状态写盘（可在进程退出时调用）。
        /// </summary>
        public bool Flush()
        {
            try
            {
                // Cleared before the snapshot, so a change made during the write stays dirty and
                // is saved by the timer.
                Interlocked.Exchange(ref _dirty, 0);
                PersistedState snapshot;
                lock (_sync) { snapshot = CaptureState(); }
                WriteAtomic(snapshot);
                return true;
            }
            catch (Exception ex)
            {
                // Re-mark dirty after a failure, so the timer retries the write.
                Interlocked.Exchange(ref _dirty, 1);
                Trace.WriteLine($"[{nameof(ProductStatistics)}] flush failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 原子写：先写临时文件 + Flush(true) 落盘，再 Replace 切换。
        /// </summary>
        private static void WriteAtomic(PersistedState state)
        {
            var json = JsonConvert.SerializeObject(state, Formatting.None);
            var tmp = dataFilePath + ".tmp";
            // Encoding.UTF8.GetBytes emits no byte order mark.
            var bytes = Encoding.UTF8.GetBytes(json);

            string dir = Path.GetDirectoryName(dataFilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // FileMode.Create truncates any temporary file left by an earlier failed write.
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.None))
            {
                fs.Write(bytes, 0, bytes.Length);
                // Flush(true) also flushes the operating system's buffers to disk, so the
                // temporary file is complete before it replaces the target.
                fs.Flush(true);
            }

            try
            {
                // Replace swaps in the new file with no backup and ignores metadata merge errors.
                // It needs an existing target, so Move is used for the first save.
                if (File.Exists(dataFilePath))
                    File.Replace(tmp, dataFilePath, null, true);
                else
                    File.Move(tmp, dataFilePath);
            }
            catch (IOException)
            {
                // Replace 在部分跨卷场景下可能失败，退回到“先写目标再删临时”
                File.Copy(tmp, dataFilePath, true);
                try { File.Delete(tmp); } catch { /* 忽略临时文件清理失败 */ }
            }
        }

        /// <summary>
        /// Called under _sync. The queue is copied to an array so the snapshot does not share it.
        /// </summary>
        private PersistedState CaptureState() => new PersistedState
        {
            AveragePeriod = _averagePeriod,
            UnitsPerHour = _unitsPerHour,
            CurrentUPH = _currentUph,
            RecentUph = _recentUph,
            CycleTime = _cycleTime,
            TestingTime = _testingTime,
            MovingTime = _movingTime,
            TotalCount = _totalCount,
            GoCount = _goCount,
            PlanCount = _planCount,
            RecentCycles = recentCycles.ToArray()
        };

        public void LoadData()
        {
            // A missing file leaves the current values, so a first run starts from the defaults.
            if (!File.Exists(dataFilePath)) return;

            PersistedState data;
            try
            {
                var json = File.ReadAllText(dataFilePath);
                data = JsonConvert.DeserializeObject<PersistedState>(json);
            }
            catch (Exception ex)
            {
                // An unreadable or malformed file is traced and ignored, and nothing in memory
                // changes.
                Trace.WriteLine($"[{nameof(ProductStatistics)}] load failed: {ex.Message}");
                return;
            }
            // A file holding JSON null deserialises to null and is ignored the same way.
            if (data == null) return;

            lock (_sync)
            {
                // Values are restored as stored. Only the recent rate below is recomputed, and no
                // save is requested.
                _averagePeriod = data.AveragePeriod;
                _unitsPerHour = data.UnitsPerHour;
                _currentUph = data.CurrentUPH;
                _recentUph = data.RecentUph;

                _cycleTime = data.CycleTime;
                _testingTime = data.TestingTime;
                _movingTime = data.MovingTime;

                _totalCount = data.TotalCount;
                _goCount = data.GoCount;
                _planCount = data.PlanCount;

                // The window is rebuilt through PushRecentCycle so that _recentSum matches the
                // loaded cycles.
                recentCycles.Clear();
                _recentSum = 0;
                if (data.RecentCycles != null)
                {
                    foreach (var c in data.RecentCycles)
                    {
                        // A file written with a larger window is cut down to the last recentCount
                        // entries, the newest cycles.
                        PushRecentCycle(c);
                    }
                }
                // When the loaded cycles have a positive sum, the stored RecentUph is replaced by
                // a rate recomputed from them.
                if (recentCycles.Count > 0 && _recentSum > 0)
                    _recentUph = (float)(3600000.0 * recentCycles.Count / _recentSum);

            }

            // 加载期间只把 PropertyChanged 通知一次性延后上送
            RequestNotify();
        }

        /// <summary>
        /// The keys match the PersistedState property names, but the recent-cycle window is not
        /// included.
        /// </summary>
        public IDictionary<string, object> ToJson()
        {
            return new Dictionary<string, object>
            {
                { "AveragePeriod", _averagePeriod },
                { "UnitsPerHour", _unitsPerHour },
                { "CurrentUPH", _currentUph },
                { "RecentUph", _recentUph },
                { "CycleTime", _cycleTime },
                { "TestingTime", _testingTime },
                { "MovingTime", _movingTime },
                { "TotalCount", _totalCount },
                { "GoCount", _goCount },
                { "PlanCount", _planCount }
            };
        }

        public void Dispose()
        {
            // Dispose is idempotent. Timers are stopped and a timer write still running is waited
            // for (its saving flag is taken and kept) before the final Flush, so no tick can race
            // with the last write.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            // Disposing a Timer stops future callbacks, but a callback already running can still
            // finish, which is why the wait below follows.
            _flushTimer?.Dispose();
            _notifyTimer?.Dispose();
            SpinWait.SpinUntil(() => Interlocked.CompareExchange(ref _saving, 1, 0) == 0);
            // The final Flush writes whatever the dirty flag says, so even an unchanged instance
            // rewrites the file once.
            Flush();
        }

        /// <summary>
        /// 持久化的快照数据结构。
        /// </summary>
        private sealed class PersistedState
        {
            public float AveragePeriod { get; set; }
            public float UnitsPerHour { get; set; }
            public float CurrentUPH { get; set; }
            public float RecentUph { get; set; }
            public float CycleTime { get; set; }
            public float TestingTime { get; set; }
            public float MovingTime { get; set; }
            public long TotalCount { get; set; }
            public long GoCount { get; set; }
            public long PlanCount { get; set; }
            public float[] RecentCycles { get; set; }
        }
    }
}
