/*
 * Exercises BinStatisticsService through a fresh instance with twelve bins per test. Parts go in
 * through CollectBin, and the tests then check the counts, shares, run lengths, events, alarms and
 * saved file. Alarm settings go on bin 1 before Initialize, and StartAlarm must run before
 * collected parts can raise AlarmTriggered. The service writes Configs\BinAlarm.json in the
 * working directory, and a service built without Initialize reads back what the last one saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SdkLibrary.Maths.Statistics.BinStatistics;
using Xunit;

// The services under test share files in the working directory (Configs\BinAlarm.json, the CSV
// statistics file, SelfLog's Log folder), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class BinStatisticsServiceTests
    {
        /// <summary>
        /// Builds bins 1 to 12 and lets the caller configure only bin 1 before Initialize takes the
        /// list. Every alarm case below is therefore about bin 1, while the other eleven bins only
        /// add to the total.
        /// </summary>
        private static BinStatisticsService NewService(Action<BinStatisticsModel> setup = null)
        {
            var service = new BinStatisticsService();
            var bins = Enumerable.Range(1, 12).Select(no => new BinStatisticsModel { BinNo = no }).ToList();
            setup?.Invoke(bins[0]);
            service.Initialize(bins);
            return service;
        }

        private static BinStatisticsModel Bin(BinStatisticsService service, int binNo) => service.BinModels.Single(b => b.BinNo == binNo);

        [Fact]
        public void CollectBin_CountsSharesRunsAndOkBins()
        {
            var service = NewService();
            var changed = new List<object>();
            service.PercentageChanged += (s, e) => changed.Add(e);

            foreach (var binNo in new[] { 1, 1, 12, 3, 3, 3 })
                service.CollectBin(binNo);

            Assert.Equal(new[] { 2, 1, 3 }, new[] { 1, 12, 3 }.Select(no => Bin(service, no).Count));
            // Shares are of all six parts: 2/6 is 33.3%, 1/6 is 16.7% and 3/6 is 50%.
            Assert.Equal(new[] { 2f / 6 * 100, 1f / 6 * 100, 50f }, new[] { 1, 12, 3 }.Select(no => Bin(service, no).Percentage));
            Assert.Equal(new[] { 2, 1, 3 }, new[] { 1, 12, 3 }.Select(no => Bin(service, no).ContinuousCount));
            Assert.Equal(6, service.BinCount);
            // Only 2 + 3 makes 5, so the parts in bins 1 and 3 count as OK and the single part in
            // bin 12 does not.
            Assert.Equal(5, service.OkBinCount);
            Assert.Equal(5f / 6 * 100, service.OkBinPercentage, 3);
            // One PercentageChanged is raised per collected part, carrying the model of the bin
            // just collected.
            Assert.Equal(6, changed.Count);
            Assert.Same(Bin(service, 3), changed.Last());

            // A different bin restarts the run of a bin collected again later.
            service.CollectBin(1);
            Assert.Equal(1, Bin(service, 1).ContinuousCount);
        }

        [Fact]
        public void CollectBin_UnknownBinThrowsAndCountsNothing()
        {
            var service = NewService();
            // Bin 56 is outside 1 to 12, so the message must name it, and BinCount shows that the
            // rejected part was not counted.
            var ex = Assert.Throws<ArgumentException>(() => service.CollectBin(56));
            Assert.Contains("56", ex.Message);
            Assert.Equal(0, service.BinCount);
        }

        /// <summary>
        /// Both TotalCountThreshold and ContinuousThreshold are 3, so the chosen rule decides.
        /// Count: bin 1 gets its third part. Greater than 60%: bin 1 moves from 1 of 2 (50%) to 2
        /// of 3 (66.7%). Less than 40%: bin 1 ends at 2 of 5, exactly 40%, and no alarm is expected
        /// while it sat at 1 of 3 or 1 of 4 uncollected. Consecutive: a run of two is broken by bin
        /// 2, then three follow in a row.
        /// </summary>
        [Theory]
        [InlineData(BinAlarmModel.CountExceeded, 0f, new[] { 1, 2, 1, 1 })]
        [InlineData(BinAlarmModel.PercentageGreaterExceeded, 60f, new[] { 2, 1, 1 })]
        [InlineData(BinAlarmModel.PercentageLessExceeded, 40f, new[] { 1, 2, 2, 2, 1 })]
        [InlineData(BinAlarmModel.ConsecutiveExceeded, 0f, new[] { 1, 1, 2, 1, 1, 1 })]
        public void Alarm_EachRuleTriggersWhenItsThresholdIsReached(BinAlarmModel rule, float percentage, int[] binNos)
        {
            var service = NewService(bin =>
            {
                bin.AlarmModel = rule;
                bin.IsAlarmTriggered = true;
                bin.TotalCountThreshold = 3;
                bin.PercentageThreshold = percentage;
                bin.ContinuousThreshold = 3;
            });
            var alarms = new List<BinAlarmEventArgs>();
            service.AlarmTriggered += (s, e) => alarms.Add(e);
            service.StartAlarm();

            // Every part but the last leaves bin 1 short; the last must raise exactly one alarm
            // for bin 1 and turn its DisplayAlarm on.
            foreach (var binNo in binNos.Take(binNos.Length - 1))
                service.CollectBin(binNo);
            Assert.Empty(alarms);
            Assert.False(Bin(service, 1).DisplayAlarm);

            service.CollectBin(binNos.Last());
            Assert.Same(Bin(service, 1), Assert.Single(alarms).Bin);
            Assert.True(Bin(service, 1).DisplayAlarm);
        }

        [Fact]
        public void Alarm_NotRaisedWhenStoppedDisabledOrBelowWorkThreshold()
        {
            // One part puts bin 1 at 100%, above 50%, so only the gate each service changes can
            // hold the alarm back. TotalCountThreshold 10 is never reached, yet belowWork still
            // alarms at its second part.
            void Configure(BinStatisticsModel bin)
            {
                bin.AlarmModel = BinAlarmModel.PercentageGreaterExceeded;
                bin.IsAlarmTriggered = true;
                bin.PercentageThreshold = 50;
                bin.TotalCountThreshold = 10;
            }
            var stopped = NewService(Configure);
            var disabled = NewService(bin => { Configure(bin); bin.IsAlarmTriggered = false; });
            var belowWork = NewService(bin => { Configure(bin); bin.WorkThreshold = 1; });
            var alarms = 0;
            // All three services feed one counter, so the final 1 can only come from belowWork's
            // extra part.
            foreach (var service in new[] { stopped, disabled, belowWork })
            {
                service.AlarmTriggered += (s, e) => alarms++;
                service.StartAlarm();
            }
            stopped.StopAlarm();

            foreach (var service in new[] { stopped, disabled, belowWork })
            {
                service.CollectBin(1);
                Assert.False(Bin(service, 1).DisplayAlarm);
            }
            Assert.Equal(0, alarms);

            // The work gate opens once more parts than WorkThreshold have been collected.
            belowWork.CollectBin(1);
            Assert.Equal(1, alarms);
        }

        [Fact]
        public void Alarm_DisplayClearsWhenTheRuleNoLongerHolds()
        {
            // TotalCountThreshold 1 lets the very first part, 1 of 1 or 100%, light DisplayAlarm.
            var service = NewService(bin =>
            {
                bin.AlarmModel = BinAlarmModel.PercentageGreaterExceeded;
                bin.IsAlarmTriggered = true;
                bin.PercentageThreshold = 60;
                bin.TotalCountThreshold = 1;
            });
            service.StartAlarm();
            service.CollectBin(1);
            Assert.True(Bin(service, 1).DisplayAlarm);

            // After the next three parts bin 1 stands at 2 of 4, or 50%, which is not above 60%,
            // and its own collect turns the display off.
            service.CollectBin(2);
            service.CollectBin(2);
            service.CollectBin(1);
            Assert.False(Bin(service, 1).DisplayAlarm);
        }

        [Fact]
        public void Persistence_CountsSurviveANewServiceAndClearSavesZeros()
        {
            // Collecting alone writes the file. A service built without Initialize then restores
            // all twelve bins, with bin 1 at 2 parts and bin 3 at 1 of 3 (33.3%).
            var first = NewService();
            foreach (var binNo in new[] { 1, 1, 3 })
                first.CollectBin(binNo);
            Assert.True(File.Exists(Path.Combine(Environment.CurrentDirectory, "Configs", "BinAlarm.json")));

            var restored = new BinStatisticsService();
            Assert.Equal(12, restored.BinModels.Count());
            Assert.Equal(2, Bin(restored, 1).Count);
            Assert.Equal(100f / 3, Bin(restored, 3).Percentage, 3);

            var changed = 0;
            restored.PercentageChanged += (s, e) => changed++;
            // Clearing raises PercentageChanged once for the whole reset, not once per bin, and
            // saves the zeroed bins that the third service reads back.
            restored.ClearStatistics();
            Assert.Equal(1, changed);
            Assert.Equal(0, restored.BinCount);

            var cleared = new BinStatisticsService();
            Assert.All(cleared.BinModels, b => Assert.Equal((0, 0, 0f), (b.Count, b.ContinuousCount, b.Percentage)));
            Assert.Equal(12, cleared.BinModels.Count());
        }
    }
}
