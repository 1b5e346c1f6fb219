/*
 * Each method creates or accepts one output, registers it through the callback the pipeline
 * supplied, and returns the pipeline so configuration can continue in a chain. Outputs are added
 * in call order, which is also the order the composite output later writes to them.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace Tools.CQ.LI.Logging
{
    /// <summary>
    /// 临时构建器 (用于 WriteTo.File(...) / WriteTo.Collection(...) 返回可链式继续调用的类型)
    /// </summary>
    public class LogOutputBuilder
    {
        private readonly LogPipeline _pipeline;
        private readonly Action<ILogOutput> _register;

        /// <summary>
        /// The register callback adds to the pipeline's list, so the builder itself keeps no
        /// outputs.
        /// </summary>
        internal LogOutputBuilder(LogPipeline pipeline, Action<ILogOutput> register)
        {
            _pipeline = pipeline;
            _register = register;
        }

        public LogPipeline File(string rootPath = null)
        {
            _register(new FileLogOutput(rootPath));
            return _pipeline;
        }

        public LogPipeline Debug()
        {
            _register(new DebugLogOutput());
            return _pipeline;
        }

        public LogPipeline Collection(ObservableCollection<LogRecord> collection, Dispatcher dispatcher,
            int maxEntries = 10000)
        {
            // CollectionLogOutput checks its arguments, so a null collection or dispatcher throws
            // here during configuration rather than on the first write.
            _register(new CollectionLogOutput(collection, maxEntries, dispatcher));
            return _pipeline;
        }

        public LogPipeline Custom(ILogOutput output)
        {
            // A custom output ends up in the same composite as the built-in ones, so it is flushed
            // and disposed along with the logger.
            _register(output);
            return _pipeline;
        }
    }
}
