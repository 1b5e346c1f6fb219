using System.Collections.Generic;

namespace Tools.CQ.LI.Logging
{
    /// <summary>
    /// 用 LogPipeline 类（支持链式配置）
    /// </summary>
    public class LogPipeline
    {
        private readonly List<ILogOutput> _outputs = new List<ILogOutput>();
        /// <summary>
        /// Default settings: all levels are logged, with a flush every 500 ms or every 100 new
        /// records, whichever comes first.
        /// </summary>
        private LogLevel _minLevel = LogLevel.Debug;
        private int _flushIntervalMs = 500;
        private int _flushCount = 100;

        /// <summary>
        /// WriteTo 访问器，用于动态构建输出配置 File(...) / Collection(...) / Custom(...)
        /// </summary>
        public LogOutputBuilder WriteTo { get; }

        public LogPipeline()
        {
            WriteTo = new LogOutputBuilder(this, output => _outputs.Add(output));
        }

        /// <summary>
        /// 设置该 Pipeline 的独立最小记录级别
        /// </summary>
        public LogPipeline SetMinimumLevel(LogLevel level)
        {
            _minLevel = level;
            return this;
        }

        /// <summary>
        /// 设置自动 Flush 时间间隔，单位毫秒
        /// </summary>
        public LogPipeline SetFlushInterval(int milliseconds)
        {
            // Clamped to at least 100 ms, to keep a very small value from making the timer flush
            // continuously.
            _flushIntervalMs = System.Math.Max(100, milliseconds);
            return this;
        }

        /// <summary>
        /// 设置触发自动 Flush 的缓冲数量上限
        /// </summary>
        public LogPipeline SetFlushCount(int count)
        {
            // At least 1. A value of 1 flushes on every new record.
            _flushCount = System.Math.Max(1, count);
            return this;
        }

        /// <summary>
        /// 构建并返回可用于记录日志的 KeyLogger 对象
        /// </summary>
        public KeyLogger Build()
        {
            // Always a composite. With no outputs registered, the logger still runs and drops its
            // records.
            return new KeyLogger(new CompositeOutput(_outputs), _minLevel, _flushIntervalMs, _flushCount);
        }
    }
}
