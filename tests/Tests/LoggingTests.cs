/*
 * Builds LogPipeline instances with the fluent SetX and WriteTo calls, then checks through small
 * ILogOutput sinks when buffered records reach the outputs: at Dispose, on Flush, at the flush
 * count or by timer. The sinks record what arrives, throw on every call, or detect writes that
 * overlap in time. Further checks cover level filtering, folding of identical messages into one
 * record with a Repeat count, the dated file layout, failure isolation and the capped collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Tools.CQ.LI.Logging;
using Xunit;

namespace Tests
{
    /// <summary>Records what a pipeline hands to it.</summary>
    internal class RecordingOutput : ILogOutput
    {
        public readonly List<LogRecord> Records = new List<LogRecord>();
        public int Flushes, Disposes;
        /// <summary>
        /// Write locks Records so that a flush on another thread and a reader holding the same lock
        /// never see the list mid-change.
        /// </summary>
        public void Write(LogRecord record) { lock (Records) Records.Add(record); }
        public void Flush() => Flushes++;
        public void Dispose() => Disposes++;
    }

    internal class ThrowingOutput : ILogOutput
    {
        public void Write(LogRecord record) => throw new InvalidOperationException("write broken");
        public void Flush() => throw new InvalidOperationException("flush broken");
        public void Dispose() => throw new InvalidOperationException("dispose broken");
    }

    /// <summary>Counts the writes that start while another is still running.</summary>
    internal class OverlapOutput : ILogOutput
    {
        private int _writing;
        public int Writes, Overlaps;
        public void Write(LogRecord record)
        {
            // A count above 1 on entry means another Write is still inside. The 5 ms sleep widens
            // that window so that concurrent writes are hard to miss.
            if (Interlocked.Increment(ref _writing) > 1) Interlocked.Increment(ref Overlaps);
            Thread.Sleep(5);
            Interlocked.Decrement(ref _writing);
            Interlocked.Increment(ref Writes);
        }
        public void Flush() { }
        public void Dispose() { }
    }

    public class LoggingTests
    {
        /// <summary>
        /// A flush interval so long that the timer does not fire within a test, leaving Dispose,
        /// Flush and the flush count as the triggers.
        /// </summary>
        private const int NoTimer = 600_000;

        [Fact]
        public void Pipeline_FiltersByLevelFoldsRepeatsAndWritesOnDispose()
        {
            var sink = new RecordingOutput();
            var logger = new LogPipeline().SetMinimumLevel(LogLevel.Info).SetFlushInterval(NoTimer)
                .WriteTo.Custom(sink).Build();

            logger.Log("Axis", "too low", LogLevel.Debug);
            logger.Log("Axis", "homed");
            logger.Log("Axis", "homed");
            logger.Log("Axis", "homed");
            logger.Log("Door", "open", LogLevel.Error, new IOException("sensor"));
            Assert.Empty(sink.Records);

            logger.Dispose();
            logger.Log("Axis", "after dispose");

            // The Debug call is below Info and dropped, the three homed calls fold into one record
            // with Repeat 2, and the call after Dispose is lost. Dispose writes the buffer, then
            // flushes and disposes the sink once each.
            Assert.Equal(new[] { "homed", "open" }, sink.Records.Select(r => r.Message));
            Assert.Equal(2, sink.Records[0].Repeat);
            Assert.Equal(LogLevel.Error, sink.Records[1].Level);
            Assert.IsType<IOException>(sink.Records[1].Exception);
            Assert.Equal((1, 1), (sink.Flushes, sink.Disposes));
        }

        [Fact]
        public void Pipeline_FlushCountWritesAtOnceAndRepeatsFoldOnlyWithinAWindow()
        {
            var sink = new RecordingOutput();
            using (var logger = new LogPipeline().SetFlushCount(2).SetFlushInterval(NoTimer).WriteTo.Custom(sink).Build())
            {
                logger.Log("A", "same");
                logger.Log("A", "same");
                // The two same calls fold into one buffered record, so the count of 2 is reached
                // only when B adds a second record: it counts records, not calls.
                Assert.Empty(sink.Records);
                logger.Log("B", "other");
                Assert.Equal(2, sink.Records.Count);

                logger.Log("A", "same");
                logger.Flush();
                // Once written, a record takes no more repeats, so the next same starts anew and
                // Repeat reads 1, 0, 0.
                Assert.Equal(new[] { 1, 0, 0 }, sink.Records.Select(r => r.Repeat));
            }
        }

        [Fact]
        public void Pipeline_FlushesFromSeveralThreadsWriteOneAtATime()
        {
            var sink = new OverlapOutput();
            using (var logger = new LogPipeline().SetFlushCount(1).SetFlushInterval(NoTimer).WriteTo.Custom(sink).Build())
            {
                var threads = Enumerable.Range(0, 4).Select(t => new Thread(() =>
                {
                    // Messages differ per iteration, so nothing folds, and a flush count of 1
                    // makes every call write from its own thread. Forty writes with no overlap
                    // show that the writes are serialized.
                    for (int i = 0; i < 10; i++) logger.Log("T" + t, "m" + i);
                })).ToList();
                threads.ForEach(t => t.Start());
                threads.ForEach(t => t.Join());
            }
            Assert.Equal((40, 0), (sink.Writes, sink.Overlaps));
        }

        [Fact]
        public void Pipeline_TimerFlushesAfterTheInterval()
        {
            var sink = new RecordingOutput();
            using (var logger = new LogPipeline().SetFlushInterval(100).WriteTo.Custom(sink).Build())
            {
                logger.Log("A", "tick");
                Assert.True(SpinWait.SpinUntil(() => { lock (sink.Records) return sink.Records.Count == 1; }, 5000));
            }
        }

        [Fact]
        public void FileOutput_WritesOneLinePerRecordIntoTheKeysDailyFile()
        {
            var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            using (var logger = new LogPipeline().SetFlushInterval(NoTimer).WriteTo.File(root).Build())
            {
                logger.Log("Station", "start");
                logger.Log("Station", "start");
                logger.Log("Station", "stop", LogLevel.Warn);
                logger.Log("Other", "x");
            }

            var file = Assert.Single(Directory.GetFiles(root, "Station.log", SearchOption.AllDirectories));
            Assert.Matches(@"^\d{4}[/\\]\d{2}[/\\]\d{2}[/\\]Station\.log$", file.Substring(root.Length + 1));
            var lines = File.ReadAllLines(file);
            Assert.Equal(2, lines.Length);
            // Each key has its own file under year, month and day folders. Lines read
            // time|key|level|message, and the two start calls share one line whose suffix gives
            // Repeat:2 and the time of the last call.
            Assert.Matches(@"^\d{2}:\d{2}:\d{2}\.\d{3}\|Station\|Info\|start \[Repeat:2, Last:\d{2}:\d{2}:\d{2}\.\d{3}\]$", lines[0]);
            Assert.Matches(@"^\d{2}:\d{2}:\d{2}\.\d{3}\|Station\|Warn\|stop$", lines[1]);
            Assert.Single(Directory.GetFiles(root, "Other.log", SearchOption.AllDirectories));
            Directory.Delete(root, true);
        }

        [Fact]
        public void Outputs_AFailingOutputIsLoggedAndTheOthersStillRun()
        {
            // Output failures are reported to a dated file in the working directory's Log folder;
            // it is deleted first so that the counts cover only this run.
            var selfLog = Path.Combine(Environment.CurrentDirectory, "Log", $"{DateTime.Now:yyyy-MM-dd}.log");
            if (File.Exists(selfLog)) File.Delete(selfLog);
            var sink = new RecordingOutput();

            using (var logger = new LogPipeline().SetFlushInterval(NoTimer)
                .WriteTo.Debug().WriteTo.Custom(new ThrowingOutput()).WriteTo.Custom(sink).Build())
            {
                logger.Log("A", "one");
                logger.Log("B", "two");
            }

            Assert.Equal(new[] { "one", "two" }, sink.Records.Select(r => r.Message));
            Assert.Equal((1, 1), (sink.Flushes, sink.Disposes));
            var written = File.ReadAllText(selfLog);
            // There are two write failures, one per record, plus one flush and one dispose
            // failure, each with the thrown message, while the sink behind still got everything.
            Assert.Equal(2, written.Split(new[] { "[CompositeOutput] 输出 ThrowingOutput 写入失败" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("ThrowingOutput Flush 失败", written);
            Assert.Contains("ThrowingOutput Dispose 失败", written);
            Assert.Contains("write broken", written);
        }

        [Fact]
        public void CollectionOutput_KeepsTheNewestEntriesUpToMax()
        {
            var collection = new ObservableCollection<LogRecord>();
            using (var logger = new LogPipeline().SetFlushInterval(NoTimer)
                .WriteTo.Collection(collection, Dispatcher.CurrentDispatcher, 3).Build())
            {
                foreach (var i in Enumerable.Range(1, 5))
                    logger.Log("K" + i, "m" + i);
                logger.Flush();
                // With a cap of 3, the two oldest of five records are dropped. The collection is
                // checked right after Flush on the thread that owns the dispatcher.
                Assert.Equal(new[] { "m3", "m4", "m5" }, collection.Select(r => r.Message));
            }
        }
    }
}
