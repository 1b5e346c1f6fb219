/*
 * Keeps per-site yield totals and two bin tables, software and hardware, and writes all three to a
 * JSON file in the working directory after every change. Initialize builds one zeroed yield row
 * per Site value and empty bin tables; it, or LoadFromJson with an existing file, must run first,
 * as the lists start null. CollectTested updates a site's counts and yield, the two bin methods
 * share CollectBin, and OutCsvFile exports the three tables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace SdkLibrary.Maths.Statistics.BinStatistics
{
    /// <summary>
    /// 测试统计服务类，用于统计测试结果并生成Yield和Bin表格
    /// </summary>
    public class CsvStatisticsService
    {
        // 统计文件路径
        private string _filePath = "CsvStatisticsServiceData.json";

        /// <summary>
        /// 设备统计数据，保存每个SITE的测试统计信息
        /// </summary>
        private List<DeviceStatistic> DeviceStatistics { get; set; }

        /// <summary>
        /// 软件Bin信息，保存软件Bin的统计信息
        /// </summary>
        private List<BinInformation> SoftwareBinInformation { get; set; }

        /// <summary>
        /// 硬件Bin信息，保存硬件Bin的统计信息
        /// </summary>
        private List<BinInformation> HardwareBinInformation { get; set; }

        /// <summary>
        /// 初始化统计器，确保对象不为null
        /// </summary>
        public void Initialize()
        {
            // One row per enum value, so CollectTested finds only sites that Site defines.
            DeviceStatistics = Enum.GetValues(typeof(Site)).Cast<Site>()
            .Select(site => new DeviceStatistic
            {
                SiteName = site,
                TotalTested = 0,
                TotalPassed = 0,
                TotalFailed = 0,
                Yieid = 0
            }).ToList();
            SoftwareBinInformation = new List<BinInformation>();
            HardwareBinInformation = new List<BinInformation>();
        }

        /// <summary>
        /// 收集测试数据，用于统计分析
        /// </summary>
        public void CollectTested(Site siteName, int tested = 1, int passed = 1)
        {
            // A site with no row is skipped, but the file is still rewritten.
            var existingStat = DeviceStatistics.FirstOrDefault(d => d.SiteName == siteName);
            if (existingStat != null)
            {
                existingStat.TotalTested += tested;
                existingStat.TotalPassed += passed;
                // Failures are derived rather than passed in. Example: tested 10 and passed 9
                // gives 1 failed and a yield of 90.
                existingStat.TotalFailed = existingStat.TotalTested - existingStat.TotalPassed;
                existingStat.Yieid = (float)existingStat.TotalPassed / existingStat.TotalTested * 100;
            }
            SaveToJson(_filePath);
        }

        /// <summary>
        /// 收集软件Bin数据，用于统计分析
        /// </summary>
        /// <param name="siteName">测试站点名称</param>
        public void CollectSoftwareBin(Site siteName)
        {
            CollectBin(SoftwareBinInformation, siteName);
        }

        /// <summary>
        /// 收集硬件Bin数据，用于统计分析
        /// </summary>
        /// <param name="siteName">测试站点名称</param>
        public void CollectHardwareBin(Site siteName)
        {
            CollectBin(HardwareBinInformation, siteName);
        }

        /// <summary>
        /// 把一笔测试结果计入软件或硬件Bin表，并更新该表的占比
        /// </summary>
        private void CollectBin(List<BinInformation> binInformation, Site siteName)
        {
            // Every call counts under this one bin number, type and description, so each table
            // holds at most one row per site.
            string softwareBinNo = "Bin[1]";
            string binType = "P PASS";

            string softwareBinName = "描述信息";

            int count = 1;

            // A bin is identified by site, bin number and type together, so the same bin
            // number on two sites is counted separately.
            var existingBin = binInformation.FirstOrDefault(b => b.SiteName == siteName && b.SoftwareBinNo == softwareBinNo && b.BinType == binType);
            if (existingBin != null)
            {
                existingBin.BinCount += count;
                // Shares are recomputed across all sites in the table. Example: rows with counts 3
                // and 1 give 75 and 25.
                UpdateBinningPercentage(binInformation);
            }
            else
            {

                // A new row starts at count 1 with share 0, which UpdateBinningPercentage then
                // sets.
                binInformation.Add(new BinInformation { SiteName = siteName, SoftwareBinNo = softwareBinNo, BinType = binType, BinDescription = softwareBinName, BinCount = count, BinningPercentage = 0 });
                UpdateBinningPercentage(binInformation);
            }
            SaveToJson(_filePath);
        }

        /// <summary>
        /// 从JSON文件加载统计数据，文件不存在时保持不变
        /// </summary>
        public void LoadFromJson(string filePath)
        {
            if (!File.Exists(filePath))
                return;

            // The anonymous template must match the shape written by SaveToJson; the current
            // property values only supply the types. Loading reads from the given path, while
            // saves always go to _filePath.
            var data = JsonConvert.DeserializeAnonymousType(File.ReadAllText(filePath),
                new { DeviceStatistics, SoftwareBinInformation, HardwareBinInformation });
            DeviceStatistics = data.DeviceStatistics;
            SoftwareBinInformation = data.SoftwareBinInformation;
            HardwareBinInformation = data.HardwareBinInformation;
        }

        /// <summary>
        /// 将统计数据保存到JSON文件
        /// </summary>
        private void SaveToJson(string filePath)
        {
            // Written under the property names DeviceStatistics, SoftwareBinInformation and
            // HardwareBinInformation, which LoadFromJson reads back.
            string json = JsonConvert.SerializeObject(new { DeviceStatistics, SoftwareBinInformation, HardwareBinInformation },
                Formatting.Indented);
            File.WriteAllText(filePath, json);
        }

        /// <summary>
        /// 清除所有统计数据
        /// </summary>
        public void ClearData()
        {
            // The sites are zeroed rather than removed, so CollectTested goes on counting them.
            foreach (var stat in DeviceStatistics)
            {
                stat.TotalTested = 0;
                stat.TotalPassed = 0;
                stat.TotalFailed = 0;
                stat.Yieid = 0;
            }
            // Bin rows are removed rather than zeroed; CollectBin recreates them on the next call.
            SoftwareBinInformation.Clear();
            HardwareBinInformation.Clear();
            SaveToJson(_filePath);
        }

        /// <summary>
        /// 更新分仓百分比
        /// </summary>
        private void UpdateBinningPercentage(List<BinInformation> binInformation)
        {
            var total = binInformation.Sum(b => b.BinCount);
            foreach (var bin in binInformation)
            {
                // A zero total gives 0 for every row instead of dividing by zero.
                bin.BinningPercentage = total > 0 ? (float)bin.BinCount / total * 100 : 0;
            }
        }

        /// <summary>
        /// 输出Yield表和软件、硬件Bin表到CSV文件，每个表格带表头
        /// </summary>
        public void OutCsvFile(string filePath)
        {
            var lines = new List<string> { "SiteName,TotalTested,TotalPassed,TotalFailed,Yieid" };
            // FormattableString.Invariant keeps '.' as the decimal separator whatever the current
            // culture.
            lines.AddRange(DeviceStatistics.Select(d =>
                FormattableString.Invariant($"{d.SiteName},{d.TotalTested},{d.TotalPassed},{d.TotalFailed},{d.Yieid}")));
            foreach (var binInformation in new[] { SoftwareBinInformation, HardwareBinInformation })
            {
                // A blank line separates the tables, and each bin table gets its own header row.
                lines.Add(string.Empty);
                lines.Add("SiteName,SoftwareBinNo,BinType,BinDescription,BinCount,BinningPercentage");
                lines.AddRange(binInformation.Select(b =>
                    FormattableString.Invariant($"{b.SiteName},{b.SoftwareBinNo},{b.BinType},{b.BinDescription},{b.BinCount},{b.BinningPercentage}")));
            }
            // Encoding.UTF8 writes a byte-order mark at the start of the file.
            File.WriteAllLines(filePath, lines, Encoding.UTF8);
        }
    }
}
