using System;
using System.Collections.Generic;
using System.Linq;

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
            // One statistic is created per Site enum value, so CollectTested only updates sites
            // that exist in the enum and silently ignores any other value.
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
            // Initialize must run first; before that DeviceStatistics is null and this line
            // throws.
            var existingStat = DeviceStatistics.FirstOrDefault(d => d.SiteName == siteName);
            if (existingStat != null)
            {
                existingStat.TotalTested += tested;
                existingStat.TotalPassed += passed;
                // Failures are derived rather than counted, so passing more passes than tests
                // makes TotalFailed negative.
                existingStat.TotalFailed = existingStat.TotalTested - existingStat.TotalPassed;
                // With tested = 0 on a fresh site the division gives NaN (0/0) instead of
                // throwing; e.g. 9 passed of 10 gives 90.
                existingStat.Yieid = (float)existingStat.TotalPassed / existingStat.TotalTested * 100;
            }
        }

        /// <summary>
        /// 收集软件Bin数据，用于统计分析
        /// </summary>
        /// <param name="siteName">测试站点名称</param>
        public void CollectSoftwareBin(Site siteName)
        {
            string softwareBinNo = "Bin[1]";
            string binType = "P PASS";

            string softwareBinName = "描述信息";

            int count = 1;

            // A software bin is identified by site, bin number and type together, so the same bin
            // number on two sites is counted separately.
            var existingBin = SoftwareBinInformation.FirstOrDefault(b => b.SiteName == siteName && b.SoftwareBinNo == softwareBinNo && b.BinType == binType);
            if (existingBin != null)
            {
                existingBin.BinCount += count;
                UpdateBinningPercentage();
            }
            else
            {

                SoftwareBinInformation.Add(new BinInformation { SiteName = siteName, SoftwareBinNo = softwareBinNo, BinType = binType, BinDescription = softwareBinName, BinCount = count, BinningPercentage = 0 });
                UpdateBinningPercentage();
            }
        }

        public void CollectHardwareBin(Site siteName)
        {
        }

        public void LoadFromJson(string filePath)
        {
        }

        private void SaveToJson(string filePath)
        {
        }

        /// <summary>
        /// 清除所有统计数据
        /// </summary>
        public void ClearData()
        {
            // This empties the site list itself rather than zeroing it, so afterwards
            // CollectTested finds no site until Initialize runs again.
            DeviceStatistics.Clear();
            SoftwareBinInformation.Clear();
            HardwareBinInformation.Clear();
        }

        /// <summary>
        /// 更新分仓百分比
        /// </summary>
        private void UpdateBinningPercentage()
        {
            // Shares are taken across all sites together, not per site.
            var total = SoftwareBinInformation.Sum(b => b.BinCount);
            foreach (var bin in SoftwareBinInformation)
            {
                bin.BinningPercentage = total > 0 ? (float)bin.BinCount / total * 100 : 0;
            }
        }

        private void OutCsvFile(string filePath)
        {
        }
    }
}
