/*
 * Drives CsvStatisticsService through its per-site collect calls and reads back what OutCsvFile
 * writes. The output is a yield table for Site1 to Site8, then a software-bin table and a
 * hardware-bin table, separated by blank lines. Collecting saves to CsvStatisticsServiceData.json
 * in the working directory, and LoadFromJson restores that file into another instance.
 */
using System;
using System.IO;
using System.Linq;
using SdkLibrary.Maths.Statistics.BinStatistics;
using Xunit;

namespace Tests
{
    public class CsvStatisticsServiceTests
    {
        private const string SavedFile = "CsvStatisticsServiceData.json";
        private const string BinHeader = "SiteName,SoftwareBinNo,BinType,BinDescription,BinCount,BinningPercentage";

        /// <summary>
        /// OutCsvFile writes to a throwaway temp file, which is read back as lines without endings
        /// and then deleted.
        /// </summary>
        private static string[] Csv(CsvStatisticsService service)
        {
            var path = Path.GetTempFileName();
            service.OutCsvFile(path);
            var lines = File.ReadAllLines(path);
            File.Delete(path);
            return lines;
        }

        /// <summary>The index-th table of the CSV file, header first; tables are separated by a blank line.</summary>
        private static string[] Table(CsvStatisticsService service, int index) =>
            string.Join("\n", Csv(service)).Split(new[] { "\n\n" }, StringSplitOptions.None)[index].Split('\n');

        private static CsvStatisticsService NewService()
        {
            var service = new CsvStatisticsService();
            service.Initialize();
            return service;
        }

        [Fact]
        public void CollectTested_GivesPerSiteTotalsFailuresAndYield()
        {
            var service = NewService();
            // Ten tested with nine passed, then one more part with the defaults, which counts as a
            // pass: 11 tested, 10 passed, 1 failed, yield 10/11.
            service.CollectTested(Site.Site2, 10, 9);
            service.CollectTested(Site.Site2);

            var yieldTable = Table(service, 0);
            Assert.Equal("SiteName,TotalTested,TotalPassed,TotalFailed,Yieid", yieldTable[0]);
            // Invariant formatting fixes the decimal point of the float. Rows keep site order, so
            // Site2 is the second row after the header.
            Assert.Equal(FormattableString.Invariant($"Site2,11,10,1,{10f / 11 * 100}"), yieldTable[2]);
            Assert.Equal(Enumerable.Range(1, 8).Where(i => i != 2).Select(i => $"Site{i},0,0,0,0"),
                yieldTable.Skip(1).Where(row => !row.StartsWith("Site2,")));
        }

        [Fact]
        public void SoftwareAndHardwareBins_CountPerSiteWithSharesWithinTheirOwnTable()
        {
            var service = NewService();
            service.CollectSoftwareBin(Site.Site1);
            service.CollectSoftwareBin(Site.Site1);
            service.CollectSoftwareBin(Site.Site2);
            service.CollectHardwareBin(Site.Site3);

            // Shares are computed within each table. The three software parts split 2/3 and 1/3
            // between Site1 and Site2, while Site3's single hardware part is 100% of its table.
            // Only sites with parts get a row.
            Assert.Equal(new[] { BinHeader,
                    FormattableString.Invariant($"Site1,Bin[1],P PASS,描述信息,2,{2f / 3 * 100}"),
                    FormattableString.Invariant($"Site2,Bin[1],P PASS,描述信息,1,{1f / 3 * 100}") },
                Table(service, 1));
            Assert.Equal(new[] { BinHeader, "Site3,Bin[1],P PASS,描述信息,1,100" }, Table(service, 2));
        }

        [Fact]
        public void SavedData_IsRestoredByLoadFromJsonAndClearDataSavesZeroedTables()
        {
            var service = NewService();
            service.CollectTested(Site.Site1, 4, 3);
            service.CollectSoftwareBin(Site.Site1);
            service.CollectHardwareBin(Site.Site4);

            var restored = new CsvStatisticsService();
            // Loading the saved file into a fresh instance must give identical CSV output. A
            // missing file must leave the loaded data as it was.
            restored.LoadFromJson(SavedFile);
            Assert.Equal(Csv(service), Csv(restored));

            restored.LoadFromJson("missing.json");
            Assert.Equal(Csv(service), Csv(restored));

            // ClearData also saves: a new service loading the file shows eight zero rows and two
            // bin tables cut down to their headers.
            restored.ClearData();
            var cleared = NewService();
            cleared.LoadFromJson(SavedFile);
            Assert.Equal(new[] { "SiteName,TotalTested,TotalPassed,TotalFailed,Yieid" }
                .Concat(Enumerable.Range(1, 8).Select(i => $"Site{i},0,0,0,0")).Concat(new[] { "", BinHeader, "", BinHeader }), Csv(cleared));

            // The sites stay after a clear, so later results are still counted.
            restored.CollectTested(Site.Site1);
            Assert.Equal("Site1,1,1,0,100", Table(restored, 0)[1]);
        }

        [Fact]
        public void OutCsvFile_WritesTheYieldTableThenTheSoftwareAndHardwareBinTables()
        {
            var service = NewService();
            service.CollectTested(Site.Site1);
            service.CollectSoftwareBin(Site.Site1);
            service.CollectHardwareBin(Site.Site1);

            var expected = new[] { "SiteName,TotalTested,TotalPassed,TotalFailed,Yieid", "Site1,1,1,0,100" }
                .Concat(Enumerable.Range(2, 7).Select(i => $"Site{i},0,0,0,0"))
                .Concat(new[] { "", BinHeader, "Site1,Bin[1],P PASS,描述信息,1,100", "", BinHeader, "Site1,Bin[1],P PASS,描述信息,1,100" });
            Assert.Equal(expected, Csv(service));
        }
    }
}
