/*
 * Drives both log viewer view models from a LogPipeline whose flush interval is NoTimer, so the
 * explicit Flush calls mark when records reach the output. The first test mirrors an
 * ObservableCollection through LogRecordViewerViewModel. The second feeds a LogKeyCollection to
 * LogViewerViewModel and checks pending batches, key filtering, repeat folding and trimming.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Threading;
using Tools.CQ.LI.Logging;
using Tools.CQ.LI.Service;
using Tools.CQ.LI.ViewModels;
using Xunit;

namespace Tests
{
    public class LogViewerTests
    {
        private const int NoTimer = 600_000;

        [Fact]
        public void RecordViewer_MirrorsTheCollectionFilteredByKey()
        {
            var collection = new ObservableCollection<LogRecord>();
            using (var logger = new LogPipeline().SetFlushInterval(NoTimer)
                .WriteTo.Collection(collection, Dispatcher.CurrentDispatcher).Build())
            {
                logger.Log("Axis", "homed");
                logger.Flush();
                var viewModel = new LogRecordViewerViewModel();
                viewModel.Attach(collection);
                Assert.Single(viewModel.ActiveEntries);

                logger.Log("Door", "open", LogLevel.Warn);
                logger.Log("Axis", "moved");
                logger.Log("Axis", "moved");
                logger.Flush();
                Assert.Equal(new[] { "All", "Axis", "Door" }, viewModel.AvailableKeys);
                // Four records give three entries, because the two identical Axis "moved" logs
                // appear as one entry with RepeatText x2.
                Assert.Equal(3, viewModel.TotalCount);
                Assert.Equal("x2", viewModel.ActiveEntries.Last().RepeatText);

                viewModel.SelectedKey = "Axis";
                Assert.Equal(new[] { "homed", "moved" }, viewModel.ActiveEntries.Select(e => e.Message));
                Assert.Equal(2, viewModel.TotalCount);
                // An unknown key gives an empty view, and null falls back to All with the full
                // count.
                viewModel.SelectedKey = "Nobody";
                Assert.Empty(viewModel.ActiveEntries);
                viewModel.SelectedKey = null;
                Assert.Equal(("All", 3), (viewModel.SelectedKey, viewModel.TotalCount));

                // After Clear and a new flush, the key list holds only what the collection now
                // contains.
                collection.Clear();
                logger.Log("Conveyor", "stopped");
                logger.Flush();
                Assert.Equal(new[] { "All", "Conveyor" }, viewModel.AvailableKeys);
                Assert.Equal("stopped", Assert.Single(viewModel.ActiveEntries).Message);
            }
        }

        [Fact]
        public void LogTree_FeedsTheViewInBatchesAndRefreshesRepeats()
        {
            var collection = new LogKeyCollection { MaxEntries = 3 };
            using (var logger = new LogPipeline().SetFlushInterval(NoTimer).WriteTo.Custom(collection).Build())
            {
                logger.Log("Axis", "homed");
                logger.Flush();
                var viewModel = new LogViewerViewModel();
                viewModel.Attach(collection);
                Assert.Equal(new[] { "All", "Axis" }, viewModel.AvailableKeys);
                var homed = Assert.Single(viewModel.ActiveEntries);
                var changed = new List<string>();
                homed.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

                logger.Log("Door", "open", LogLevel.Warn);
                logger.Log("Axis", "moved");
                logger.Flush();
                // Records wait as pending until the view model takes them. FlushPending(1) returns
                // true here and FlushPendingBulk then returns false, after which both keys and all
                // three entries show.
                Assert.True(viewModel.HasPending);
                Assert.Single(viewModel.ActiveEntries);
                Assert.True(viewModel.FlushPending(1));
                Assert.False(viewModel.FlushPendingBulk());
                Assert.Equal(new[] { "All", "Axis", "Door" }, viewModel.AvailableKeys);
                Assert.Equal(3, viewModel.TotalCount);

                // Setting SelectedKey alone still leaves all three entries; the Axis filter
                // applies only once FindKey runs.
                viewModel.SelectedKey = "Axis";
                Assert.Equal(3, viewModel.ActiveEntries.Count);
                viewModel.FindKey();
                Assert.Equal(new[] { "homed", "moved" }, viewModel.ActiveEntries.Select(e => e.Message));

                var moved = viewModel.ActiveEntries.Last();
                Assert.Empty(moved.Children);
                moved.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
                // The two back-to-back logs reach the collection as one record with Repeat 1, so
                // moved's Repeat goes 0 + 2 = 2. The lone log then adds 1, giving 3, which shows
                // as ×4. Its children keep the record repeats 1 and 0, and RepeatText is raised
                // only once.
                logger.Log("Axis", "moved");
                logger.Log("Axis", "moved");
                logger.Flush();
                logger.Log("Axis", "moved");
                logger.Flush();
                Assert.False(viewModel.FlushPending());
                Assert.Equal("×4", moved.RepeatText);
                Assert.Equal(new[] { 1, 0 }, moved.Children.Select(c => c.Repeat));
                Assert.Equal(new[] { "RepeatText" }, changed);

                // Belt is the fourth entry against MaxEntries 3, so the collection drops homed.
                // The view still counts homed and moved under Axis until TrimExcessEntries removes
                // homed.
                logger.Log("Belt", "run");
                logger.Flush();
                viewModel.FlushPending();
                Assert.Equal(2, viewModel.TotalCount);
                viewModel.TrimExcessEntries();
                Assert.Equal(new[] { "open", "moved", "run" }, collection.Select(e => e.Message));
                Assert.Equal(new[] { "moved" }, viewModel.ActiveEntries.Select(e => e.Message));
                Assert.Equal(1, viewModel.TotalCount);
            }
        }
    }
}
