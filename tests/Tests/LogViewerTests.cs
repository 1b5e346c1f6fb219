using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Threading;
using Tools.CQ.LI.Logging;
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
                Assert.Equal(3, viewModel.TotalCount);
                Assert.Equal("x2", viewModel.ActiveEntries.Last().RepeatText);

                viewModel.SelectedKey = "Axis";
                Assert.Equal(new[] { "homed", "moved" }, viewModel.ActiveEntries.Select(e => e.Message));
                Assert.Equal(2, viewModel.TotalCount);
                viewModel.SelectedKey = "Nobody";
                Assert.Empty(viewModel.ActiveEntries);
                viewModel.SelectedKey = null;
                Assert.Equal(("All", 3), (viewModel.SelectedKey, viewModel.TotalCount));

                collection.Clear();
                logger.Log("Conveyor", "stopped");
                logger.Flush();
                Assert.Equal(new[] { "All", "Conveyor" }, viewModel.AvailableKeys);
                Assert.Equal("stopped", Assert.Single(viewModel.ActiveEntries).Message);
            }
        }
    }
}
