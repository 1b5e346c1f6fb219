/*
 * Counts parts sorted into numbered bins, keeps each bin's share of the total and a run length of
 * consecutive hits, raises per-bin alarms and mirrors the list to a JSON file. The constructor
 * loads the list from that file, and Initialize can replace it. Each CollectBin call updates the
 * count and all percentages, then the run length, checks the alarm only after StartAlarm, raises
 * PercentageChanged and rewrites the file. SaveToJson and CheckAndTriggerAlarm share one lock; the
 * counting itself runs outside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace SdkLibrary.Maths.Statistics.BinStatistics
{
    /// <summary>
    /// 分仓统计服务类，用于管理分仓数据的统计、报警和持久化
    /// 负责创建分仓统计服务，提供分仓数据统计、报警、持久化等核心功能
    /// 这是 BIN 分选统计的核心服务，支持：
    /// 总数量统计：记录所有 Bin 区域的总收集数量
    /// 比例计算：自动计算各 Bin 区域的占比 = 当前数量 / 总数量 × 100%
    /// 报警模式：支持数量阈值、比例（大于/小于）和连续次数报警
    /// 实时报警触发：AlarmTriggered 事件实时通知 UI 显示报警状态
    /// 持久化：自动保存统计数据到 JSON，下次启动自动加载
    /// 线程安全：保存和报警检查使用锁机制
    /// </summary>
    public class BinStatisticsService
    {
        #region 事件和属性
        // 报警触发事件
        public event EventHandler<BinAlarmEventArgs> AlarmTriggered;
        // 占比改变事件
        public event EventHandler<object> PercentageChanged;
        // 分仓模型集合
        private List<BinStatisticsModel> _bins;
        /// <summary>
        /// 获取分仓总数量
        /// </summary>
        public int BinCount => _bins?.Sum(a => a.Count) ?? 1;
        /// <summary>
        /// 获取OK区域分仓总数量
        /// </summary>
        public int OkBinCount => _bins?.Take(10).Sum(a => a.Count) ?? 0;
        /// <summary>
        /// 获取OK区域的百分比
        /// </summary> 
        public float OkBinPercentage => BinCount > 0 ? (float)OkBinCount / BinCount * 100 : 0;
        /// <summary>
        /// 获取或设置分仓报警模型
        /// </summary>
        public BinAlarmModel AlarmModel { get; set; }
        /// <summary>
        /// 获取分仓模型集合
        /// </summary> 
        public IEnumerable<BinStatisticsModel> BinModels => _bins.ToList();
        #endregion

        #region 字段
        // 锁对象，用于线程安全
        private object _lockObject = new object();
        // 上次收集的区域号
        private int _lastBinNo = -1;
        // 文件路径
        private readonly string _filePath = $"{Environment.CurrentDirectory}\\Configs\\BinAlarm.json";
        // 报警使能状态
        private bool _isAlarmEnabled;
        #endregion

        #region 构造函数
        /// <summary>
        /// 初始化分仓统计服务
        /// </summary>
        public BinStatisticsService()
        {
            // LoadFromJson assigns _bins itself and also raises PercentageChanged, but no handler
            // can be attached while the constructor runs. A missing file leaves an empty list, so
            // CollectBin throws for every number until Initialize supplies bins.
            _bins = LoadFromJson();
        }

        /// <summary>
        /// 初始化分仓统计服务
        /// </summary>
        public void Initialize(IEnumerable<BinStatisticsModel> bins)
        {
            // Replaces the loaded bins with a new list built from the given sequence, without
            // writing the file; the file changes on the next save.
            _bins = bins.ToList();
        }
        #endregion

        #region 方法
        /// <summary>
        /// 启动报警功能
        /// </summary>
        public void StartAlarm() => _isAlarmEnabled = true;
        /// <summary>
        /// 停止报警功能
        /// </summary>
        public void StopAlarm() => _isAlarmEnabled = false;

        /// <summary>
        /// 清空分仓统计数据
        /// </summary>
        public void ClearStatistics()
        {
            // Bins are kept but zeroed, so the list stays non-empty and SaveToJson still writes
            // it. _lastBinNo is not reset, so collecting the same bin right after a clear raises
            // its ContinuousCount from 0 to 1.
            foreach (var bin in _bins)
            {
                bin.Count = 0;
                bin.ContinuousCount = 0;
                bin.Percentage = 0;
            }
            // Passes null instead of a single bin, as the change covers every bin.
            PercentageChanged?.Invoke(this, null);
            // 保存更改到文件
            SaveToJson();
        }

        /// <summary>
        /// 收集指定区域号的分仓数量
        /// </summary>
        /// <param name="binNo">区域号，1-55</param>
        public void CollectBin(int binNo)
        {
            // Bins are found by BinNo, not by list position; an unknown number throws before any
            // count changes.
            var bin = _bins.FirstOrDefault(b => b.BinNo == binNo);
            if (bin == null)
                throw new ArgumentException($"BinNo {binNo} 不存在.");

            bin.Count++;

            // 计算所有bin的比例
            var total = _bins.Sum(a => a.Count);
            // 更新所有bin的比例
            foreach (var item in _bins)
            {
                // Every share is recomputed because one new part changes the total. Example:
                // counts 3 and 1, collecting the first gives 4 and 1 out of 5, so 80 and 20. The
                // total is at least 1 here, as this bin was just incremented.
                item.Percentage = item.Count > 0 ? (float)item.Count / total * 100 : 0;
            }

            // 只有当前收集的bin号码和上次收集的bin号码相同时，才增加连续计数
            if (binNo == _lastBinNo)
            {
                // A run continues only when the same bin is hit twice in a row; _lastBinNo starts
                // at -1, so the first collect always starts a run of 1.
                bin.ContinuousCount++;
            }
            else
            {
                bin.ContinuousCount = 1; // 重置为1，表示新的连续计数开始
            }

            _lastBinNo = binNo; // 更新上次收集的bin号码

            // 只有在报警功能启用时才检查并触发报警
            if (_isAlarmEnabled)
            {
                // The check runs after count, shares and run length are updated, so the thresholds
                // see the current part.
                CheckAndTriggerAlarm(bin);
            }

            // ui监听
            PercentageChanged?.Invoke(this, bin);
            // 保存更改到文件
            SaveToJson();
        }

        /// <summary>
        /// 从JSON文件加载分仓数据
        /// </summary>
        /// <returns>分仓数据列表</returns>
        public List<BinStatisticsModel> LoadFromJson()
        {
            // A missing file returns an empty list without touching _bins; a null deserialization
            // result is also turned into an empty list.
            if (!File.Exists(_filePath))
            {
                return new List<BinStatisticsModel>();
            }

            string json = File.ReadAllText(_filePath);
            var res = JsonConvert.DeserializeObject<List<BinStatisticsModel>>(json) ?? new List<BinStatisticsModel>();
            _bins = res;
            // Listeners receive the whole list as the event argument.
            PercentageChanged?.Invoke(this, _bins);
            return res;
        }
        /// <summary>
        /// 将分仓数据保存到JSON文件
        /// </summary>
        public void SaveToJson()
        {
            // 使用锁确保线程安全
            lock (_lockObject)
            {
                // 配置JSON序列化选项
                JsonSerializerSettings settings = new JsonSerializerSettings
                {
                    Formatting = Formatting.Indented // 使输出更易读
                };
                // 将数据序列化为JSON并写入文件
                if (_bins != null && _bins.Count > 0)
                {
                    // A null or empty list is never written, so an existing file is not
                    // overwritten with nothing. File.WriteAllText needs the Configs folder to
                    // exist.
                    string json = JsonConvert.SerializeObject(_bins, settings);
                    File.WriteAllText(_filePath, json);
                }
            }
        }
        /// <summary>
        /// 检查并触发报警
        /// </summary>
        /// <param name="bin">分仓统计模型</param>
        private void CheckAndTriggerAlarm(BinStatisticsModel bin)
        {
            // 使用锁确保线程安全
            lock (_lockObject)
            {
                // 根据报警类型检查是否需要触发报警
                bool shouldTriggerAlarm = bin.AlarmModel switch
                {
                    BinAlarmModel.CountExceeded => bin.Count >= bin.TotalCountThreshold,
                    BinAlarmModel.PercentageGreaterExceeded => bin.Percentage >= bin.PercentageThreshold && BinCount > bin.WorkThreshold,
                    BinAlarmModel.PercentageLessExceeded => bin.Percentage <= bin.PercentageThreshold && BinCount > bin.WorkThreshold,
                    BinAlarmModel.ConsecutiveExceeded => bin.ContinuousCount >= bin.ContinuousThreshold,
                    _ => false
                };
                // 处理报警显示
                bin.DisplayAlarm = false;
                // 如果满足报警条件且该分仓的 IsAlarmTriggered 为真
                if (shouldTriggerAlarm && bin.IsAlarmTriggered)
                {
                    // 触发报警
                    bin.DisplayAlarm = true;
                    // The mode comes from each bin's own AlarmModel, not from the service's
                    // AlarmModel property. Percentage modes fire only when the total exceeds
                    // WorkThreshold: with WorkThreshold 100, a total of 100 is ignored and 101 is
                    // checked. DisplayAlarm is cleared first, so it stays true only while this
                    // bin's latest collect meets its condition and IsAlarmTriggered is set. The
                    // event is raised while the lock is held, so handlers run inside it.
                    AlarmTriggered?.Invoke(this, new BinAlarmEventArgs(bin));
                }
            }
        }

        #endregion
    }
}
