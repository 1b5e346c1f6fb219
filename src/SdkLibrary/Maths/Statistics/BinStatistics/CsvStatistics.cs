namespace SdkLibrary.Maths.Statistics.BinStatistics
{
    /// <summary>
    /// 设备统计数据类，用于保存每个SITE的测试统计信息
    /// </summary>
    public class DeviceStatistic
    {
        /// <summary>
        /// SITE名称，1-N，代表不同的测试站点
        /// </summary>
        public Site SiteName { get; set; }
        /// <summary>
        /// SITE测试的总数量（PASS + FAIL）
        /// </summary>
        public int TotalTested { get; set; }

        /// <summary>
        /// SITE测试PASS的数量（累计PASS）
        /// </summary>
        public int TotalPassed { get; set; }

        /// <summary>
        /// SITE测试FAIL的数量（累计FAIL）
        /// </summary>
        public int TotalFailed { get; set; }

        /// <summary>
        /// SITE测试的成品率，计算公式：TotalPassed / TotalTested * 100
        /// </summary>
        public float Yieid { get; set; }
    }

    /// <summary>
    /// Bin信息类，用于保存软件Bin和硬件Bin的统计信息
    /// </summary>
    public class BinInformation
    {
        /// <summary>
        /// SITE名称，1-N，代表不同的测试站点
        /// </summary>
        public Site SiteName { get; set; }

        /// <summary>
        /// 软件Bin号，所有SITE软件Bin数据从Tester下发，当前测试结果所处的子仓
        /// </summary>
        public string SoftwareBinNo { get; set; }

        /// <summary>
        /// Bin类型:P PASS, F FAIL
        /// </summary>
        public string BinType { get; set; }

        /// <summary>
        /// 描述
        /// </summary>
        public string BinDescription { get; set; }

        /// <summary>
        /// Bin号对应的数量，每写入一笔测试数据，当前软件Bin对应的统计加1
        /// </summary>
        public int BinCount { get; set; }

        /// <summary>
        /// Bin号对应的占比，计算公式：BinCount / 所有Bin的BinCount总和 * 100
        /// </summary>
        public float BinningPercentage { get; set; }
    }
}
