/*
 * Passes each Write, Flush and Dispose call on to a fixed list of outputs, in the order they were
 * given. An exception from one output is reported to SelfLog, and the remaining outputs still run.
 */
using System;
using System.Collections.Generic;

namespace Tools.CQ.LI.Logging
{
    public class CompositeOutput : ILogOutput
    {
        private readonly List<ILogOutput> _outputs;

        public CompositeOutput(IEnumerable<ILogOutput> outputs)
        {
            // Copies the sequence, so later changes to the caller's collection do not reach this
            // output; a null sequence throws here.
            _outputs = new List<ILogOutput>(outputs);
        }

        public void Write(LogRecord record)
        {
            foreach (var output in _outputs)
            {
                // Each output gets its own try, so one failing output does not stop the others
                // from receiving the record.
                try { output.Write(record); }
                catch (Exception ex) { SelfLog.Write($"[CompositeOutput] 输出 {output.GetType().Name} 写入失败", ex); }
            }
        }

        public void Flush()
        {
            foreach (var output in _outputs)
            {
                try { output.Flush(); }
                catch (Exception ex) { SelfLog.Write($"[CompositeOutput] 输出 {output.GetType().Name} Flush 失败", ex); }
            }
        }

        public void Dispose()
        {
            foreach (var output in _outputs)
            {
                try { output.Dispose(); }
                catch (Exception ex) { SelfLog.Write($"[CompositeOutput] 输出 {output.GetType().Name} Dispose 失败", ex); }
            }
        }

    }

}
