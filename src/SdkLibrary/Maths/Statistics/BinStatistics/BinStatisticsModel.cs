using System;

namespace SdkLibrary.Maths.Statistics.BinStatistics
{
    /// <summary>
    /// 分仓统计模型，保存一个分仓的数量、占比、连续计数和报警设置
    /// </summary>
    public class BinStatisticsModel
    {
        /// <summary>
        /// 区域号
        /// </summary>
        public int BinNo { get; set; }
        /// <summary>
        /// 收集数量
        /// </summary>
        public int Count { get; set; }
        /// <summary>
        /// 连续收集次数
        /// </summary>
        public int ContinuousCount { get; set; }
        /// <summary>
        /// 占比 = Count / 总数量 × 100
        /// </summary>
        public float Percentage { get; set; }
        /// <summary>
        /// 报警类型
        /// </summary>
        public BinAlarmModel AlarmModel { get; set; }
        /// <summary>
        /// 数量报警阈值
        /// </summary>
        public int TotalCountThreshold { get; set; }
        /// <summary>
        /// 比例报警阈值
        /// </summary>
        public float PercentageThreshold { get; set; }
        /// <summary>
        /// 比例报警的工作阈值
        /// </summary>
        public int WorkThreshold { get; set; }
        /// <summary>
        /// 连续次数报警阈值
        /// </summary>
        public int ContinuousThreshold { get; set; }
        /// <summary>
        /// 是否显示报警
        /// </summary>
        public bool DisplayAlarm { get; set; }
        /// <summary>
        /// 是否启用该分仓的报警
        /// </summary>
        public bool IsAlarmTriggered { get; set; }
    }

    /// <summary>
    /// 分仓报警类型
    /// </summary>
    public enum BinAlarmModel
    {
        CountExceeded,
        PercentageGreaterExceeded,
        PercentageLessExceeded,
        ConsecutiveExceeded
    }

    /// <summary>
    /// 分仓报警事件参数，携带触发报警的分仓
    /// </summary>
    public class BinAlarmEventArgs : EventArgs
    {
        public BinStatisticsModel Bin { get; }

        public BinAlarmEventArgs(BinStatisticsModel bin)
        {
            Bin = bin;
        }
    }
}
