/*
 * Declares a source of production metrics: read-write rates, times and counts such as UPH, cycle
 * time, and go, plan and total counts, plus a read-only measurement name, string tags and object
 * fields.
 */
using System.Collections.Generic;

namespace Tools.CQ.LI.interfaces
{
    /// <summary>
    /// 指标提供者：以测量名、标签和字段快照给出一组指标
    /// </summary>
    public interface IMetricProvider
    {
        float AveragePeriod { get; set; }
        float CurrentUPH { get; set; }
        float CycleTime { get; set; }
        float MovingTime { get; set; }
        float RecentUph { get; set; }
        float TestingTime { get; set; }
        float UnitsPerHour { get; set; }
        long GoCount { get; set; }
        long PlanCount { get; set; }
        long TotalCount { get; set; }
        string Measurement { get; }
        IDictionary<string, string> Tags { get; }
        IDictionary<string, object> Fields { get; }
    }
}
