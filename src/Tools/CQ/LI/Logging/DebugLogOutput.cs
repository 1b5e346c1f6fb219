/*
 * Writes each record's text form to the debugger output. The class holds no state, so Flush and
 * Dispose have nothing to do.
 */
using System;
using System.Diagnostics;

namespace Tools.CQ.LI.Logging
{
    /// <summary>
    /// 调试输出器：写入系统调试输出
    /// </summary>
    public class DebugLogOutput : ILogOutput
    {
        /// <summary>
        /// 写入日志记录到系统调试输出
        /// </summary>
        /// <param name="record">当前需要写入的日志记录对象</param>
        public void Write(LogRecord record)
        {
            // 使用 try-catch 保障本身异常被SelfLog记录，避免影响业务逻辑执行
            try
            {
                // Debug.WriteLine is conditional on the DEBUG symbol, so a build without it writes
                // nothing here.
                System.Diagnostics.Debug.WriteLine(record.ToString());
            }
            catch (Exception ex)
            {
                SelfLog.Write("[DebugLogOutput] 写入失败", ex);
            }

        }
        // 空实现，保留接口
        public void Flush() { }
        // 空实现，保留接口
        public void Dispose() { }
    }
}
