/*
 * Checks ProductStatistics, which turns the cumulative counts and per-part times given to SetData
 * into hourly rates, raises PropertyChanged and saves to dataFilePath for LoadData. Because
 * dataFilePath and recentCount are static, each test points the file at its own temp folder and
 * restores both in Dispose.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using Tools.CQ.LI.Maths;
using Xunit;

namespace Tests
{
    public class ProductStatisticsTests : IDisposable
    {
        private readonly string _originalPath = ProductStatistics.dataFilePath;
        private readonly int _originalRecentCount = ProductStatistics.recentCount;

        public ProductStatisticsTests()
        {
            // xUnit builds a new instance per test, so every test starts without a data file.
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
            ProductStatistics.dataFilePath = Path.Combine(dir.FullName, "energy_statistics.json");
        }

        public void Dispose()
        {
            Directory.Delete(Path.GetDirectoryName(ProductStatistics.dataFilePath), true);
            ProductStatistics.dataFilePath = _originalPath;
            ProductStatistics.recentCount = _originalRecentCount;
        }

        [Fact]
        public void SetData_ComputesRatesNotifiesInABatchAndSavesForLoadData()
        {
            ProductStatistics.recentCount = 2;
            var changes = 0;
            string changedName = null;
            using (var stats = new ProductStatistics())
            {
                stats.PropertyChanged += (s, e) => { changedName = e.PropertyName; Interlocked.Increment(ref changes); };
                // Counts are running totals, followed by testing and cycle time in ms. The cycles
                // 1000, 1200 and 600 average 2800/3. The last cycle gives 3,600,000/600 = 6000
                // UPH, the last two give 2 × 3,600,000/1800 = 4000, and moving time is 600 − 200.
                stats.SetData(1, 1, 400, 1000);
                stats.SetData(2, 2, 500, 1200);
                stats.SetData(3, 2, 200, 600);

                Assert.Equal(2800f / 3, stats.AveragePeriod, 2);
                Assert.Equal(3600000f / (2800f / 3), stats.UnitsPerHour, 1);
                Assert.Equal(6000f, stats.CurrentUPH);
                Assert.Equal(4000f, stats.RecentUph, 2);
                Assert.Equal(400f, stats.MovingTime);
                Assert.Equal((3L, 2L), (stats.TotalCount, stats.GoCount));
                Assert.Equal(4000f, (float)stats.Fields["RecentUph"], 2);
                // The notification may arrive after SetData returns, hence the wait; the empty
                // property name marks every property as changed at once.
                Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref changes) > 0, 5000));
                Assert.Equal(string.Empty, changedName);
                Assert.True(stats.Flush());
            }

            var restored = new ProductStatistics();
            restored.LoadData();
            restored.Dispose();
            Assert.Equal(2800f / 3, restored.AveragePeriod, 2);
            Assert.Equal(4000f, restored.RecentUph, 2);
            Assert.Equal((3L, 2L, 200f, 600f), (restored.TotalCount, restored.GoCount, restored.TestingTime, restored.CycleTime));
        }

        [Fact]
        public void Dispose_SavesTheLastDataAndLoadDataCutsTheWindow()
        {
            using (var stats = new ProductStatistics())
            {
                // Disposing without Flush still saves. The next instance, loaded with recentCount
                // 2, rebuilds RecentUph from the last two saved cycles, 2000 + 3000 ms, giving
                // 1440.
                stats.SetData(1, 1, 0, 1000);
                stats.SetData(2, 2, 0, 2000);
                stats.SetData(3, 3, 0, 3000);
            }

            ProductStatistics.recentCount = 2;
            using (var restored = new ProductStatistics())
            {
                restored.LoadData();
                Assert.Equal(3600000f * 2 / 5000, restored.RecentUph, 2);
                Assert.Equal(3L, restored.TotalCount);
            }
        }

        [Fact]
        public void LoadData_LeavesTheFieldsAloneWhenTheFileIsMissingOrBroken()
        {
            using (var stats = new ProductStatistics())
            {
                stats.LoadData();
                Assert.Equal(0L, stats.TotalCount);

                // After the corrupt file is written, the in-memory count of 1 from SetData must
                // survive a LoadData that cannot parse the file.
                File.WriteAllText(ProductStatistics.dataFilePath, "{ not json");
                stats.SetData(1, 1, 10, 100);
                stats.LoadData();
                Assert.Equal(1L, stats.TotalCount);
            }
        }
    }
}
