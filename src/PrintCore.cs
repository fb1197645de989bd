/*
 * Plain data holders that carry a print request into the engine code and carry print or inspect
 * results back out; their field initializers are the values a caller gets for anything it doesn't
 * set.
 */
using System.Collections.Generic;

namespace BarTenderPrinter {
    internal class PrintRequest {
        public string  Template     = "";
        public string  Printer      = "";
        /// <summary>
        /// The print path keeps the template's own count when Copies is 0 or less.
        /// </summary>
        public int     Copies       = 1;
        /// <summary>
        /// Keys name the template's data sources and are matched ignoring case; a key the template
        /// lacks stops the print.
        /// </summary>
        public Dictionary<string, string> Data = new Dictionary<string, string>();
        public bool    DryRun       = false;
        /// <summary>
        /// A value of 0 or less is treated as 60000 ms.
        /// </summary>
        public int     TimeoutMs    = 60000;
        public bool    Force        = false;
        public string  BartenderHome = "";     // 自定义 BarTender 安装目录（空则按默认探测顺序）
    }

    internal class PrintOutcome {
        public bool   Success  = false;
        /// <summary>
        /// Code starts at Ok, so an outcome left unset reads as Ok until Print changes a failed one
        /// to PrintFailed.
        /// </summary>
        public int    Code     = (int)ExitCode.Ok;
        public string Message  = "";
        public string Result   = "";           // SDK 返回值字符串
        public List<string> Messages = new List<string>();
        public long   ElapsedMs = 0;
    }

    internal class InspectResult {
        public bool   Success   = false;
        public int    Code      = (int)ExitCode.Ok;
        public string Message   = "";
        public List<Dictionary<string, object>> DataSources = new List<Dictionary<string, object>>();  // 命名数据源列表
        public List<Dictionary<string, object>> PrintSetup   = new List<Dictionary<string, object>>(); // 打印设置相关属性
        /// <summary>
        /// Stays 0 when the template has no PrintSetup or its setup has no Copies property.
        /// </summary>
        public int    Copies;
        public string Printer  = "";
        public long   ElapsedMs = 0;
    }
}
