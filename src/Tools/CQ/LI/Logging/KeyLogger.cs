/*
 * Buffers log calls and writes them to one output in batches, either when a timer fires every
 * flushIntervalMs or when the buffered count reaches flushCount. Log drops levels below the
 * minimum. A repeat of a key's latest message is folded into the record still waiting in the
 * buffer, which counts the repeats instead of queuing a copy. Flush drains the queue under a lock,
 * clears the repeat table and hands the batch to the output. Dispose stops the timer, flushes what
 * is left and disposes the output.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Tools.CQ.LI.Logging
{
    public class KeyLogger : IDisposable
    {
        private readonly ILogOutput _output;
        private readonly LogLevel _minLevel;
        private readonly int _flushIntervalMs;
        private readonly int _flushCount;

        private readonly ConcurrentQueue<LogRecord> _buffer = new ConcurrentQueue<LogRecord>();
        /// <summary>
        /// Holds the latest unflushed record per key. Each record here is also in _buffer, so
        /// raising its Repeat changes the record that will later be written.
        /// </summary>
        private readonly Dictionary<string, LogRecord> _pending = new Dictionary<string, LogRecord>();
        private readonly object _pendingLock = new object();
        private readonly object _flushLock = new object();
        /// <summary>
        /// Fires on a thread-pool thread, so Flush can run at the same time as Log calls on other
        /// threads.
        /// </summary>
        private readonly Timer _timer;
        private int _bufferedCount;
        private bool _disposed;

        internal KeyLogger(ILogOutput output, LogLevel minLevel, int flushIntervalMs, int flushCount)
        {
            _output = output;
            _minLevel = minLevel;
            _flushIntervalMs = flushIntervalMs;
            _flushCount = flushCount;
            _timer = new Timer(_ => OnTimerFlush(), null, flushIntervalMs, flushIntervalMs);
        }

        public void Log(string key, string message, LogLevel level = LogLevel.Info, Exception exception = null)
        {
            if (_disposed) return;
            // LogLevel values are compared as numbers, so the enum's order defines which levels
            // pass.
            if (level < _minLevel) return;

            DateTime now = DateTime.Now;

            lock (_pendingLock)
            {
                // Only an exact match with the key's latest pending message is folded. A key
                // logging "x", "y", "x" queues three records, while "x", "x", "x" queues one
                // record with Repeat 2. Level and exception are not compared.
                if (_pending.TryGetValue(key, out var exist) && exist.Message == message)
                {
                    exist.Repeat++;
                    exist.LastRepeatTime = now;
                    return;
                }

                // Created and queued under the same lock as the lookup, so two threads logging the
                // same key cannot both queue a first copy.
                var record = new LogRecord(now, key, message, level, exception);
                _pending[key] = record;
                _buffer.Enqueue(record);
            }

            // Counts new records only, not folded repeats. With flushCount 100, the 100th queued
            // record triggers a flush on the calling thread.
            if (Interlocked.Increment(ref _bufferedCount) >= _flushCount) Flush();
        }

        public void Flush()
        {
            if (_disposed) return;

            // One flush at a time, from the timer or a logging thread, so batches reach the
            // outputs whole and in order.
            lock (_flushLock)
            {
                var allRecords = new List<LogRecord>();
                // Draining and clearing _pending under _pendingLock means a record about to be
                // written can no longer gain repeats, and the next identical message starts a
                // fresh record.
                lock (_pendingLock)
                {
                    while (_buffer.TryDequeue(out var record))
                        allRecords.Add(record);
                    _pending.Clear();
                    Interlocked.Exchange(ref _bufferedCount, 0);
                }

                // An empty batch also skips the output's Flush.
                if (allRecords.Count == 0) return;

                foreach (var record in allRecords)
                {
                    try { _output.Write(record); }
                    catch (Exception ex)
                    {
                        SelfLog.Write($"[KeyLogger] 写入输出失败 Key={record.Key}", ex);
                    }
                }

                try { _output.Flush(); }
                catch (Exception ex)
                {
                    SelfLog.Write("[KeyLogger] Flush 输出失败", ex);
                }
            }
        }

        private void OnTimerFlush()
        {
            try { Flush(); }
            catch (Exception ex)
            {
                SelfLog.Write("[KeyLogger] 定时 Flush 异常", ex);
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            // The timer is stopped first so no timer flush starts after the final one. _disposed
            // is set only after that flush, because Flush returns early once the flag is true.
            _timer.Change(Timeout.Infinite, Timeout.Infinite);

            // 二次 Flush，确保剩余日志写出
            try { Flush(); }
            catch (Exception ex)
            {
                SelfLog.Write("[KeyLogger] Dispose 时 Flush 异常", ex);
            }

            _disposed = true;
            _timer.Dispose();


            // The logger owns the output and disposes it after the last flush.
            try { _output.Dispose(); }
            catch (Exception ex)
            {
                SelfLog.Write("[KeyLogger] Dispose 输出时异常", ex);
            }
        }
    }
}
