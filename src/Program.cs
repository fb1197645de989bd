/*
 * Parses a command name and its options, sends them to the status, list, inspect, print or version
 * handler, and routes every result through Respond, which writes either a JSON envelope or a text
 * report and returns the process exit code. Options turns the remaining arguments into a
 * case-insensitive map from key to a list of values, and every handler reads from it. Print merges
 * a JSON object with command-line values, and the command line wins. Locating the install,
 * starting the engine, inspecting and printing go through BarTenderSdk, while printer discovery
 * uses WMI with a PrinterSettings fallback.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Management;
using System.Text;

namespace BarTenderPrinter
{
    // BarTender 2022 标签打印 CLI（net472）
    //   BarTenderPrinter.exe status  [-b <BT目录>] [--no-engine] [--timeout 20000]
    //   BarTenderPrinter.exe list    [-f text]
    //   BarTenderPrinter.exe inspect -x <模板.btw> [-b <BT目录>] [-f text]
    //   BarTenderPrinter.exe print   -x <模板.btw> [-p <打印机>] [-c 份数] [-d key=value ...] [-b <BT目录>]
    //   BarTenderPrinter.exe print   --json '<JSON 对象>'
    //   BarTenderPrinter.exe version

    internal static class Program
    {
        /// <summary>
        /// Reported in every JSON envelope, in the status environment block, by the version command
        /// and in the help banner.
        /// </summary>
        private const string AppVersion = "1.0.0";

        /// <summary>
        /// Returns the exit code chosen by the handler. Unknown commands and unhandled exceptions
        /// also go through Respond, so the caller always gets exactly one JSON or text result.
        /// </summary>
        private static int Main(string[] args)
        {
            // Lets the Chinese messages print intact. If the console rejects the encoding change,
            // the error is ignored and the command still runs.
            try { Console.OutputEncoding = Encoding.UTF8; } catch { }

            // With no arguments, help goes to stdout as plain text, and exit code 2 marks the run
            // as a usage result.
            if (args == null || args.Length == 0)
            {
                PrintHelp();
                return ExitCodes.Usage;
            }

            // Leading dashes or slashes are stripped and the case is folded, so "status",
            // "--status" and "/STATUS" all dispatch the same way.
            string cmd = args[0].TrimStart('-', '/').ToLowerInvariant();
            var rest = new List<string>();
            // Only the arguments after the command name reach Options, so the command word is
            // never taken as a stray option value.
            for (int i = 1; i < args.Length; i++) rest.Add(args[i]);
            // Built outside the try so that the catch below can still call GetFormat(opt) and
            // report the error in the requested format.
            var opt = new Options(rest);

            try
            {
                switch (cmd)
                {
                    case "status": return CmdStatus(opt);
                    case "list": return CmdList(opt);
                    case "print": return CmdPrint(opt);
                    // "info" and "ver" are aliases. An explicit help or "?" returns 0, unlike the
                    // no-argument case.
                    case "info":
                    case "inspect": return CmdInspect(opt);
                    case "version":
                    case "ver": return CmdVersion(opt);
                    case "help":
                    case "?":
                        PrintHelp();
                        return ExitCodes.Ok;
                    default:
                        // The message echoes the raw args[0] rather than the normalised cmd, so
                        // the user sees exactly what was typed.
                        return Respond(cmd, GetFormat(opt), false, ExitCodes.Usage,
                            "未知命令：" + args[0] + "（可用：status / list / print / version / help）",
                            null, null);
                }
            }
            catch (Exception ex)
            {
                // Any exception that escapes a handler becomes exit code 1 with its message, in
                // whichever format was requested.
                return Respond(cmd, GetFormat(opt), false, ExitCodes.Error,
                    "未处理异常：" + ex.Message, null, null);
            }
        }

        // ---------------- status ----------------

        private static int CmdStatus(Options opt)
        {
            // Holds the explicit directory from -b or one of its aliases, or null when none was
            // given. Locate resolves the install from this value.
            string requested = GetBartenderHome(opt);
            SdkInfo sdk = BarTenderSdk.Locate(requested);

            // Engine start timeout in milliseconds. A missing or non-numeric value falls back to
            // 20000.
            int timeout = opt.Int("timeout", 20000);
            bool noEngine = opt.Has("no-engine");

            bool engineOk = false;
            // Seeds the message with a not-tested note when the SDK is installed, or with the
            // locate error when it is not. This way the field is filled even when no engine start
            // is tried.
            string engineMsg = sdk.Installed ? "未检测" : sdk.Error;
            // A missing install or the --no-engine flag skips the start attempt, which leaves
            // engineOk false.
            if (sdk.Installed && !noEngine)
                engineOk = BarTenderSdk.TryStartEngine(sdk, timeout, out engineMsg);

            // Status lists printer names through PrinterSettings only; it gathers no WMI details.
            var printerNames = SafePrinterNames();

            // Nested dictionaries become nested JSON objects. defaultBartenderHome is a fixed
            // reference path, not the path that was resolved.
            var data = new Dictionary<string, object>
            {
                { "environment", new Dictionary<string, object>
                    {
                        { "clrVersion", Environment.Version.ToString() },
                        { "is64BitProcess", Environment.Is64BitProcess },
                        { "osVersion", Environment.OSVersion.VersionString },
                        { "machineName", Environment.MachineName },
                        { "exeVersion", AppVersion },
                        { "defaultBartenderHome", BarTenderSdk.DefaultInstallDir },
                    }
                },
                { "barTender", new Dictionary<string, object>
                    {
                        { "installed", sdk.Installed },
                        { "installPath", sdk.InstallPath },
                        { "sdkAssembly", sdk.SdkAssemblyPath },
                        { "productVersion", sdk.ProductVersion },
                        { "pathSource", sdk.PathSource },
                        { "requestedPath", sdk.RequestedPath },
                        { "engineStarted", engineOk },
                        { "engineMessage", engineMsg },
                        { "error", sdk.Error },
                    }
                },
                { "printers", new Dictionary<string, object>
                    {
                        { "count", printerNames.Count },
                        { "names", printerNames },
                    }
                },
            };

            // Parallel human-readable report used with -f text. Respond emits either this text or
            // the data dictionary, never both.
            var text = new StringBuilder();
            text.AppendLine("== BarTender 打印环境检查 ==");
            text.AppendLine("CLR 版本       : " + Environment.Version);
            text.AppendLine("进程位数       : " + (Environment.Is64BitProcess ? "x64" : "x86"));
            text.AppendLine("操作系统       : " + Environment.OSVersion.VersionString);
            text.AppendLine("BarTender 安装 : " + (sdk.Installed ? "是" : "否"));
            // The requested directory is shown only when one was passed, and it is tagged as
            // invalid when Locate could not use it.
            if (!string.IsNullOrEmpty(sdk.RequestedPath))
                text.AppendLine("指定目录       : " + sdk.RequestedPath + (sdk.Installed ? "" : "  [无效]"));
            if (sdk.Installed)
            {
                text.AppendLine("安装目录       : " + sdk.InstallPath);
                text.AppendLine("路径来源       : " + DescribePathSource(sdk.PathSource));
                text.AppendLine("SDK 程序集     : " + sdk.SdkAssemblyPath);
                text.AppendLine("产品版本       : " + sdk.ProductVersion);
                text.AppendLine("引擎可用       : " + (engineOk ? "是" : "否") + "（" + engineMsg + "）");
            }
            else
            {
                text.AppendLine("提示           : " + sdk.Error);
            }
            text.AppendLine("打印机数量     : " + printerNames.Count);

            // 指定了目录却无效：返回退出码 3，便于脚本判断
            if (!string.IsNullOrEmpty(sdk.RequestedPath) && !sdk.Installed)
                return Respond("status", GetFormat(opt), false, ExitCodes.NotInstalled, sdk.Error, data, text.ToString());

            // When no directory was given, a missing install still counts as success with exit
            // code 0, because printer listing works without the SDK. Only an explicitly given
            // directory that turns out invalid yields exit code 3, handled just above.
            return Respond("status", GetFormat(opt), true, ExitCodes.Ok,
                sdk.Installed ? "环境检查完成" : "未检测到 BarTender，但打印机查询可用", data, text.ToString());
        }

        /// <summary>
        /// Maps the PathSource codes from SdkInfo to display labels. Any other value, null
        /// included, is shown as not found.
        /// </summary>
        private static string DescribePathSource(string source)
        {
            switch (source)
            {
                case "arg": return "命令行 --bartender-home";
                case "env": return "环境变量 BARTENDER_HOME";
                case "registry": return "注册表";
                case "default": return "默认安装路径";
                default: return "未找到";
            }
        }

        /// <summary>
        /// Checks the five aliases in the listed order and takes the first one with a value, so -b
        /// beats --bartender-home when both are given.
        /// </summary>
        private static string GetBartenderHome(Options opt)
        {
            return opt.First("b", "bartender-home", "bthome", "bt-home", "sdk-dir");
        }

        // ---------------- list ----------------

        private static int CmdList(Options opt)
        {
            // Each item is a dictionary with name, driver, port, default and status keys. The
            // shape is the same whether it came from WMI or from the fallback.
            var items = QueryPrinters();
            var data = new Dictionary<string, object>
            {
                { "count", items.Count },
                { "printers", items },
            };

            var text = new StringBuilder();
            text.AppendLine("共 " + items.Count + " 台打印机：");
            foreach (var it in items)
            {
                // The values are stored as object, so ToBool reads the default flag whether it
                // holds a bool or a string.
                text.AppendLine("  [" + (ToBool(it["default"]) ? "默认" : "    ") + "] " + it["name"]);
                text.AppendLine("         驱动: " + it["driver"] + "  端口: " + it["port"] + "  状态: " + it["status"]);
            }
            return Respond("list", GetFormat(opt), true, ExitCodes.Ok,
                "共 " + items.Count + " 台打印机", data, text.ToString());
        }

        /// <summary>
        /// Queries Win32_Printer through WMI. When that yields nothing, it rebuilds the list from
        /// PrinterSettings names with empty driver and port and a status of "Unknown".
        /// </summary>
        private static List<Dictionary<string, object>> QueryPrinters()
        {
            var list = new List<Dictionary<string, object>>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // Selects only the columns read below.
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT Name, DriverName, PortName, Default, WorkOffline, PrinterStatus FROM Win32_Printer"))
                {
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        string name = Convert.ToString(mo["Name"]);
                        // Entries without a name are skipped.
                        if (string.IsNullOrEmpty(name)) continue;
                        seen.Add(name);

                        string status = Convert.ToString(mo["PrinterStatus"]);
                        // WorkOffline overrides PrinterStatus, so an offline printer is marked
                        // "Offline" whatever its status code. A null property counts as false.
                        if (Convert.ToBoolean(mo["WorkOffline"] ?? false)) status = "Offline";
                        // For example, PrinterStatus 3 with WorkOffline false becomes the string
                        // "3" and then "Idle".
                        status = MapPrinterStatus(status);

                        list.Add(new Dictionary<string, object>
                        {
                            { "name", name },
                            { "driver", Convert.ToString(mo["DriverName"]) },
                            { "port", Convert.ToString(mo["PortName"]) },
                            { "default", Convert.ToBoolean(mo["Default"] ?? false) },
                            { "status", status },
                        });
                    }
                }
            }
            catch
            {
                // WMI 不可用时兜底
            }

            // The fallback also runs when WMI threw before adding any printer. If WMI threw
            // partway through, the partial list is kept as it is.
            if (list.Count == 0)
            {
                foreach (var n in SafePrinterNames())
                    list.Add(new Dictionary<string, object>
                    {
                        { "name", n }, { "driver", "" }, { "port", "" },
                        { "default", false }, { "status", "Unknown" },
                    });
            }
            return list;
        }

        /// <summary>
        /// Translates the Win32_Printer PrinterStatus codes 1 to 7 into words. Any other string
        /// passes through unchanged, including the "Offline" already set above.
        /// </summary>
        private static string MapPrinterStatus(string status)
        {
            switch (status)
            {
                case "1": return "Other";
                case "2": return "Unknown";
                case "3": return "Idle";
                case "4": return "Printing";
                case "5": return "Warmup";
                case "6": return "Stopped";
                case "7": return "Offline";
                default: return status;
            }
        }

        /// <summary>
        /// Never throws. If enumerating the installed printers fails, it returns the names gathered
        /// so far, which may be an empty list.
        /// </summary>
        private static List<string> SafePrinterNames()
        {
            var names = new List<string>();
            try
            {
                foreach (string name in PrinterSettings.InstalledPrinters)
                    names.Add(name);
            }
            catch { }
            return names;
        }

        // ---------------- print ----------------

        private static int CmdPrint(Options opt)
        {
            // The format is read first so that every early return honours -f.
            string format = GetFormat(opt);
            string err;
            // A null request means a usage error, and err says which input was rejected.
            PrintRequest req = BuildRequest(opt, out err);
            if (req == null)
                return Respond("print", format, false, ExitCodes.Usage, err, null, null);

            // The template path is checked before any SDK work, so a wrong path is a usage error
            // (exit 2) even in dry-run mode.
            if (!System.IO.File.Exists(req.Template))
                return Respond("print", format, false, ExitCodes.Usage,
                    "模板文件不存在：" + req.Template, null, null);

            // Echoes the merged request, so callers can see what came from the JSON and what came
            // from the flags.
            var data = new Dictionary<string, object>
            {
                { "template", req.Template },
                { "printer", req.Printer },
                { "copies", req.Copies },
                { "timeout", req.TimeoutMs },
                { "dryRun", req.DryRun },
                { "data", req.Data },
                { "bartenderHome", req.BartenderHome },
            };

            // 打印机存在性检查
            var printerNames = SafePrinterNames();
            // An empty printer name means the default printer and counts as found. Otherwise the
            // name must match an installed printer, ignoring case; for example, "zebra zt230"
            // matches "Zebra ZT230".
            bool printerFound = string.IsNullOrEmpty(req.Printer) ||
                                printerNames.Exists(n => string.Equals(n, req.Printer, StringComparison.OrdinalIgnoreCase));
            data["printerFound"] = printerFound;

            // Dry-run returns before the printer-not-found check and before printing. It therefore
            // succeeds even for an unknown printer, and only reports printerFound false plus any
            // locate error.
            if (req.DryRun)
            {
                var sdk = BarTenderSdk.Locate(req.BartenderHome);
                data["printed"] = false;
                data["barTender"] = new Dictionary<string, object>
                {
                    { "installed", sdk.Installed }, { "installPath", sdk.InstallPath },
                    { "sdkAssembly", sdk.SdkAssemblyPath }, { "pathSource", sdk.PathSource },
                    { "error", sdk.Error },
                };

                var text = new StringBuilder();
                text.AppendLine("dry-run：参数校验通过，未实际打印");
                text.AppendLine("  模板   : " + req.Template);
                text.AppendLine("  打印机 : " + (string.IsNullOrEmpty(req.Printer) ? "（默认打印机）" : req.Printer + (printerFound ? "" : "  [未找到]")));
                text.AppendLine("  份数   : " + req.Copies);
                text.AppendLine("  数据源 : " + DescribeData(req.Data));
                text.AppendLine("  BT目录 : " + (sdk.Installed ? sdk.InstallPath + "（" + DescribePathSource(sdk.PathSource) + "）" : "无效：" + sdk.Error));
                return Respond("print", format, true, ExitCodes.Ok, "dry-run 校验通过", data, text.ToString());
            }

            // Without --force, an unknown printer name stops here with exit code 5, and the
            // available printers are included in the data. With --force, the job is sent to that
            // name anyway.
            if (!printerFound && !req.Force)
            {
                data["availablePrinters"] = printerNames;
                return Respond("print", format, false, ExitCodes.PrinterNotFound,
                    "打印机不存在：" + req.Printer + "（如确认要下发，可加 --force）", data, null);
            }

            // Locate runs only after the request and printer checks pass, so exit code 3 is
            // reported only for requests that are otherwise valid.
            var s = BarTenderSdk.Locate(req.BartenderHome);
            if (!s.Installed)
            {
                data["printed"] = false;
                return Respond("print", format, false, ExitCodes.NotInstalled, s.Error, data, null);
            }

            // The outcome supplies the exit code and the message directly, so print failures and
            // timeouts are classified by BarTenderSdk rather than here.
            PrintOutcome outcome = BarTenderSdk.Print(s, req);

            data["printed"] = outcome.Success;
            data["result"] = outcome.Result;
            data["elapsedMs"] = outcome.ElapsedMs;
            data["messages"] = outcome.Messages;
            data["productVersion"] = s.ProductVersion;

            var textReport = new StringBuilder();
            textReport.AppendLine(outcome.Success ? "打印成功" : "打印失败");
            textReport.AppendLine("  模板   : " + req.Template);
            textReport.AppendLine("  打印机 : " + (string.IsNullOrEmpty(req.Printer) ? "（默认打印机）" : req.Printer));
            textReport.AppendLine("  份数   : " + req.Copies);
            textReport.AppendLine("  用时   : " + outcome.ElapsedMs + "ms");
            // The messages are joined with " | " on a single line, and the line is left out when
            // there are none.
            if (outcome.Messages.Count > 0)
                textReport.AppendLine("  消息   : " + string.Join(" | ", outcome.Messages));

            return Respond("print", format, outcome.Success, outcome.Code, outcome.Message, data, textReport.ToString());
        }

        /// <summary>组装打印请求；JSON 与命令行参数合并，命令行优先</summary>
        private static PrintRequest BuildRequest(Options opt, out string error)
        {
            // Stays empty on success. Callers test the returned request for null, not this string.
            error = "";
            var req = new PrintRequest();

            // 1) 先读 --json（JSON 中的同名字段会被命令行参数覆盖）
            string jsonArg = opt.First("json", "j");
            if (!string.IsNullOrEmpty(jsonArg))
            {
                // A lone dash is not taken as an option key, so "--json -" arrives here as the
                // value "-". The whole JSON text is then read from stdin, as in print --json - <
                // args.json.
                if (jsonArg == "-") jsonArg = Console.In.ReadToEnd();
                try
                {
                    // A valid JSON array or scalar fails this cast and is rejected the same way as
                    // malformed text.
                    var parsed = Json.Parse(jsonArg) as Dictionary<string, object>;
                    if (parsed == null) throw new FormatException("--json 必须是 JSON 对象");
                    ApplyJson(req, parsed);
                }
                catch (Exception ex)
                {
                    // Conversion errors thrown from ApplyJson, such as a non-numeric copies value,
                    // also end up here as a usage error.
                    error = "--json 解析失败：" + ex.Message;
                    return null;
                }
            }

            // 2) 命令行参数覆盖
            string t = opt.First("x", "template", "file");
            // A flag replaces the JSON value only when it is non-empty, so -x "" leaves the JSON
            // template in place.
            if (!string.IsNullOrEmpty(t)) req.Template = t;

            string p = opt.First("p", "printer");
            if (!string.IsNullOrEmpty(p)) req.Printer = p;

            // If both -c and --copies are present, -c is read. An unparsable value keeps the
            // current copies count, whether it came from the JSON or the request default.
            if (opt.Has("c", "copies")) req.Copies = opt.Int(opt.Has("c") ? "c" : "copies", req.Copies);

            // Values from -d and --data are combined, -d values first. A later duplicate key
            // overwrites an earlier one, including any JSON data source of the same name.
            foreach (string kv in opt.All("d", "data"))
            {
                int idx = kv.IndexOf('=');
                // Rejects both a missing '=' and an empty key, such as "SN" or "=5". "SN=" is
                // accepted and assigns an empty string.
                if (idx <= 0)
                {
                    error = "数据源格式错误：" + kv + "（应为 key=value）";
                    return null;
                }
                // Only the key is trimmed and the value keeps its spaces, so "SN = A1" stores key
                // "SN" with value " A1".
                req.Data[kv.Substring(0, idx).Trim()] = kv.Substring(idx + 1);
            }

            // The Has check keeps the JSON timeout when the flag is absent. Int also falls back to
            // that value when the number does not parse.
            if (opt.Has("timeout")) req.TimeoutMs = opt.Int("timeout", req.TimeoutMs);
            // These flags can only switch dry-run and force on. A true value from the JSON cannot
            // be turned off from the command line.
            if (opt.Has("dry-run", "dryrun", "n")) req.DryRun = true;
            if (opt.Has("force")) req.Force = true;

            // BarTender 安装目录：命令行 > JSON（已在 ApplyJson 里读入）
            string home = GetBartenderHome(opt);
            if (!string.IsNullOrEmpty(home)) req.BartenderHome = home;

            // 3) 校验
            if (string.IsNullOrEmpty(req.Template))
            {
                error = "缺少模板参数 -x <模板.btw>";
                return null;
            }
            // Clamping happens after merging, so a copies value of 0 or less from either source
            // prints one copy, and a timeout of 0 or less becomes 60000.
            if (req.Copies < 1) req.Copies = 1;
            if (req.TimeoutMs <= 0) req.TimeoutMs = 60000;

            return req;
        }

        /// <summary>
        /// Keys are matched case-insensitively and unknown keys are ignored. If two aliases of the
        /// same field both appear, both assignments run and one overwrites the other.
        /// </summary>
        private static void ApplyJson(PrintRequest req, Dictionary<string, object> parsed)
        {
            foreach (var kv in parsed)
            {
                switch (kv.Key.ToLowerInvariant())
                {
                    case "template":
                    case "document":
                    case "file":
                        req.Template = Convert.ToString(kv.Value);
                        break;
                    case "printer":
                        req.Printer = Convert.ToString(kv.Value);
                        break;
                    case "copies":
                        // Copies and timeout go through Convert.ToInt32. A value it cannot convert
                        // throws, and BuildRequest reports the error.
                        req.Copies = Convert.ToInt32(kv.Value);
                        break;
                    case "timeout":
                        req.TimeoutMs = Convert.ToInt32(kv.Value);
                        break;
                    case "dry-run":
                    case "dryrun":
                        req.DryRun = Convert.ToBoolean(kv.Value);
                        break;
                    case "force":
                        req.Force = Convert.ToBoolean(kv.Value);
                        break;
                    case "home":
                    case "bthome":
                    case "bartenderhome":
                    case "bartender-home":
                        req.BartenderHome = Convert.ToString(kv.Value);
                        break;
                    case "data":
                    case "nameddatasources":
                        // A data value that is not a JSON object is skipped without error. Each
                        // entry is converted to a string, so the number 10 becomes "10".
                        if (kv.Value is Dictionary<string, object> dict)
                            foreach (var d in dict)
                                req.Data[d.Key] = Convert.ToString(d.Value);
                        break;
                }
            }
        }

        /// <summary>
        /// Formats the data sources as k=v pairs joined by ", " for the dry-run text, for example
        /// SN=A001, QTY=10. A null or empty map prints a none marker.
        /// </summary>
        private static string DescribeData(Dictionary<string, string> data)
        {
            if (data == null || data.Count == 0) return "（无）";
            var parts = new List<string>();
            foreach (var kv in data) parts.Add(kv.Key + "=" + kv.Value);
            return string.Join(", ", parts);
        }

        // ---------------- inspect ----------------

        private static int CmdInspect(Options opt)
        {
            string format = GetFormat(opt);
            // Inspect takes the template only from flags and reads no JSON input.
            string template = opt.First("x", "template", "file");
            if (string.IsNullOrEmpty(template))
                return Respond("inspect", format, false, ExitCodes.Usage, "缺少模板参数 -x <模板.btw>", null, null);
            if (!System.IO.File.Exists(template))
                return Respond("inspect", format, false, ExitCodes.Usage, "模板文件不存在：" + template, null, null);

            // The template is checked before the SDK is located, so a bad path gives exit code 2
            // even when BarTender is also missing.
            var sdk = BarTenderSdk.Locate(GetBartenderHome(opt));
            if (!sdk.Installed)
                return Respond("inspect", format, false, ExitCodes.NotInstalled, sdk.Error, null, null);

            // The inspect timeout defaults to 60000 ms, unlike the 20000 ms default for status.
            InspectResult r = BarTenderSdk.Inspect(sdk, template, opt.Int("timeout", 60000));

            var data = new Dictionary<string, object>
            {
                { "template", template },
                { "count", r.DataSources.Count },
                { "dataSources", r.DataSources },
                { "printer", r.Printer },
                { "copies", r.Copies },
                { "printSetup", r.PrintSetup },
                { "elapsedMs", r.ElapsedMs },
                { "productVersion", sdk.ProductVersion },
            };

            var text = new StringBuilder();
            text.AppendLine("模板解析：" + template);
            text.AppendLine("  命名数据源（" + r.DataSources.Count + "）:");
            // Each data source is a dictionary with name and value entries.
            foreach (var ds in r.DataSources) text.AppendLine("    " + ds["name"] + " = " + ds["value"]);
            text.AppendLine("  默认打印机 : " + (string.IsNullOrEmpty(r.Printer) ? "（未设置）" : r.Printer));
            text.AppendLine("  默认份数   : " + r.Copies);
            var copyProps = new List<string>();
            foreach (var k in r.PrintSetup)
            {
                string pn = Convert.ToString(k["name"]);
                // Text mode lists only print-setup properties whose name contains "cop" in any
                // case, each with its writable flag, to highlight the copy-count settings. The
                // JSON output keeps the full list.
                if (pn.IndexOf("cop", StringComparison.OrdinalIgnoreCase) >= 0)
                    copyProps.Add(pn + "=" + k["value"] + (Convert.ToBoolean(k["writable"]) ? "（可写）" : "（只读）"));
            }
            if (copyProps.Count > 0)
                text.AppendLine("  份数相关属性: " + string.Join(", ", copyProps));

            // Success, exit code and message all come from the inspect result.
            return Respond("inspect", format, r.Success, r.Code, r.Message, data, text.ToString());
        }

        // ---------------- version ----------------

        private static int CmdVersion(Options opt)
        {
            // Fixed metadata plus the version of the running CLR.
            var data = new Dictionary<string, object>
            {
                { "name", "BarTenderPrinter" },
                { "version", AppVersion },
                { "targetFramework", "net472" },
                { "clrVersion", Environment.Version.ToString() },
            };
            return Respond("version", GetFormat(opt), true, ExitCodes.Ok,
                "BarTenderPrinter " + AppVersion,
                data, "BarTenderPrinter " + AppVersion + " (net472 / CLR " + Environment.Version + ")");
        }

        // ---------------- 帮助 ----------------

        private static void PrintHelp()
        {
            Console.WriteLine(@"BarTenderPrinter " + AppVersion + @" - BarTender 标签打印 CLI (net472)

用法:
  BarTenderPrinter.exe status  [-b <BT目录>] [--no-engine] [--timeout 20000] [-f text]
  BarTenderPrinter.exe list    [-f text]
  BarTenderPrinter.exe inspect -x <模板.btw> [-b <BT目录>] [-f text]
  BarTenderPrinter.exe print   -x <模板.btw> [-p 打印机] [-c 份数] [-d key=value ...]
                               [-b <BT目录>] [--timeout 60000] [--dry-run] [--force] [-f text]
  BarTenderPrinter.exe print   --json '{""template"":""a.btw"",""printer"":""Zebra"",""data"":{""SN"":""123""}}'
  BarTenderPrinter.exe version
  BarTenderPrinter.exe help

公共参数:
  -b, --bartender-home <dir>  BarTender 安装目录
                              默认 C:\Program Files\Seagull\BarTender 2022
                              也可直接传 Seagull.BarTender.Print.dll 或 bartend.exe 的路径
                              优先级：本参数 > 环境变量 BARTENDER_HOME > 注册表 > 默认路径

print 参数:
  -x, --template <path>   BarTender 模板文件（.btw），必填
  -p, --printer  <name>   打印机名称，缺省用默认打印机
  -c, --copies   <n>      打印份数，默认 1
  -d, --data     k=v      命名数据源赋值，可重复：-d SN=A123 -d QTY=10
  -j, --json     <json>   完整参数 JSON（传 - 表示从 stdin 读取）
      --dry-run           只校验参数与模板，不下发打印
      --force             打印机名不存在时仍然下发
      --timeout   <ms>    打印超时，默认 60000
  -f, --format   json|text 输出格式，默认 json

退出码:
  0 成功   1 未处理异常   2 参数错误   3 未安装 BarTender
  4 打印失败   5 打印机不存在   6 超时

示例:
  BarTenderPrinter.exe status
  BarTenderPrinter.exe status -b ""D:\Program Files\Seagull\BarTender 2022"" -f text
  BarTenderPrinter.exe list -f text
  BarTenderPrinter.exe inspect -x ""D:\BarTenderTem\14.btw"" -f text
  BarTenderPrinter.exe print -x ""C:\labels\box.btw"" -p ""Zebra ZT230"" -c 2 -d SN=A001 -d QTY=10
  BarTenderPrinter.exe print -x ""C:\labels\box.btw"" -b ""C:\Program Files\Seagull\BarTender 2022"" -d SN=A001
  BarTenderPrinter.exe print -x ""C:\labels\box.btw"" --json '{""data"":{""SN"":""A001""}}'
  BarTenderPrinter.exe print --json - < args.json");
        }

        // ---------------- 输出统一封装 ----------------

        private static string GetFormat(Options opt)
        {
            // Any value other than "text" (in any case) selects JSON, including a missing flag or
            // a typo.
            string f = opt.First("f", "format");
            return string.Equals(f, "text", StringComparison.OrdinalIgnoreCase) ? "text" : "json";
        }

        /// <summary>
        /// The single output point for every command. It returns the code unchanged, so each
        /// handler can use "return Respond(...)" as its exit.
        /// </summary>
        private static int Respond(string command, string format, bool success, int code, string message,
                                   Dictionary<string, object> data, string textBody)
        {
            // Text mode never prints the data dictionary. Without a text body, it prints a
            // one-line OK or FAIL followed by the message.
            if (format == "text")
            {
                if (!string.IsNullOrEmpty(textBody)) Console.Write(textBody);
                else Console.WriteLine((success ? "OK: " : "FAIL: ") + message);
                return code;
            }

            // The JSON envelope shared by all commands. The data entry may be null on early
            // errors, and the timestamp uses local time.
            var payload = new Dictionary<string, object>
            {
                { "success", success },
                { "code", code },
                { "command", command },
                { "message", message },
                { "data", data },
                { "timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") },
                { "exeVersion", AppVersion },
            };
            Console.WriteLine(Json.Serialize(payload));
            return code;
        }

        /// <summary>
        /// True only for a bool true or a string that bool.TryParse reads as true, such as "True".
        /// Null or any other text gives false.
        /// </summary>
        private static bool ToBool(object value)
        {
            if (value is bool b) return b;
            return value != null && bool.TryParse(value.ToString(), out bool r) && r;
        }
    }

    /// <summary>命令行参数解析：支持 -x v / --x=v / -x（布尔）</summary>
    internal class Options
    {
        /// <summary>
        /// Keys are case-insensitive, and each keeps every value seen in order, so repeated options
        /// such as -d accumulate.
        /// </summary>
        private readonly Dictionary<string, List<string>> _map =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Walks the arguments once, holding at most one key that is still waiting for a value.
        /// </summary>
        public Options(IEnumerable<string> args)
        {
            string pendingKey = null;
            foreach (string a in args)
            {
                if (a == null) continue;
                // A lone "-" or "/" is not a key, so it can serve as a value. Anything longer that
                // starts with either character is a key.
                bool isKey = a.Length > 1 && (a[0] == '-' || a[0] == '/');
                if (isKey)
                {
                    // Dashes and slashes are stripped together, so -x, --x and /x are the same
                    // key.
                    string key = a.TrimStart('-', '/');
                    string inline = null;
                    int eq = key.IndexOf('=');
                    // Splits on the first '=' only. "--copies=3" gives key "copies" and value "3",
                    // and "--data=SN=A1" gives key "data" and value "SN=A1".
                    if (eq > 0)
                    {
                        inline = key.Substring(eq + 1);
                        key = key.Substring(0, eq);
                    }
                    // The key is registered even without a value, which is how Has detects boolean
                    // flags such as --force.
                    if (!_map.TryGetValue(key, out List<string> vals))
                    {
                        vals = new List<string>();
                        _map[key] = vals;
                    }
                    if (inline != null)
                    {
                        vals.Add(inline);
                        pendingKey = null;
                    }
                    else
                    {
                        // The next non-key argument becomes this key's value. If another key comes
                        // first, this key stays without a value.
                        pendingKey = key;
                    }
                }
                else if (pendingKey != null)
                {
                    _map[pendingKey].Add(a);
                    // Clearing the pending key gives each key at most one following value. Any
                    // further words before the next key are dropped.
                    pendingKey = null;
                }
            }
        }

        /// <summary>
        /// True if any of the aliases was given, with or without a value.
        /// </summary>
        public bool Has(params string[] names)
        {
            foreach (string n in names) if (_map.ContainsKey(n)) return true;
            return false;
        }

        /// <summary>
        /// Returns the first value of the first alias, in the order passed, that has one. Returns
        /// null when none of them has a value.
        /// </summary>
        public string First(params string[] names)
        {
            foreach (string n in names)
                if (_map.TryGetValue(n, out List<string> vals) && vals.Count > 0) return vals[0];
            return null;
        }

        /// <summary>
        /// Concatenates values alias by alias, not in their original command-line order.
        /// </summary>
        public List<string> All(params string[] names)
        {
            var list = new List<string>();
            foreach (string n in names)
                if (_map.TryGetValue(n, out List<string> vals)) list.AddRange(vals);
            return list;
        }

        /// <summary>
        /// Reads only the single name given. It returns the fallback when the option is absent, has
        /// no value or is not an integer, so "--timeout abc" yields the fallback.
        /// </summary>
        public int Int(string name, int fallback)
        {
            string v = First(name);
            return int.TryParse(v, out int r) ? r : fallback;
        }
    }

    /// <summary>
    /// Process exit codes, matching the table in the help text. Scripts branch on these numbers.
    /// </summary>
    internal static class ExitCodes
    {
        public const int Ok = 0;
        public const int Error = 1;
        public const int Usage = 2;
        public const int NotInstalled = 3;
        public const int PrintFailed = 4;
        public const int PrinterNotFound = 5;
        public const int Timeout = 6;
    }

    /// <summary>
    /// The same exit codes under the names the engine code uses; each value comes from ExitCodes.
    /// </summary>
    internal enum ExitCode
    {
        Ok = ExitCodes.Ok,
        General = ExitCodes.Error,
        InvalidArgs = ExitCodes.Usage,
        NotInstalled = ExitCodes.NotInstalled,
        PrintFailed = ExitCodes.PrintFailed,
        Timeout = ExitCodes.Timeout,
    }
}
