/*
 * Finds the label-design SDK assembly on disk and drives its print engine entirely through
 * reflection, so the program needs no compile-time reference to the SDK. Locate picks an install
 * directory from an explicit argument, the BARTENDER_HOME variable, the registry and fixed probe
 * directories, and returns an SdkInfo that every later call takes; callers must check Installed
 * first. TryStartEngine, Print and Inspect each run their work on a long-running task and wait
 * with a timeout, turning timeouts and exceptions into exit codes. The workers load the assembly,
 * create their own engine, open the template through Documents.Open, and close the document and
 * dispose the engine in finally blocks. The GetProperty, SetProperty and Invoke helpers look
 * members up by name, so differing SDK member names can be tried in turn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace BarTenderPrinter {
    /// <summary>
    /// Result of Locate, read by every engine call. Installed is set only on the success paths,
    /// together with an SdkAssemblyPath that existed when it was found; on failure Error holds the
    /// reason instead.
    /// </summary>
    internal class SdkInfo {
        public bool    Installed       = false;
        public string  InstallPath     = "";       // BarTender 安装目录
        public string  SdkAssemblyPath = "";       // Seagull.BarTender.Print.dll 路径
        public string  ProductVersion  = "";
        public string  Error           = "";
        // 路径来源与本次请求值（供日志/诊断展示）
        public string  PathSource      = "none";   // arg|env|registry|default|none
        public string  RequestedPath   = "";       // 调用方提供的目录（可能无效）
    }

    /// <summary>
    /// Stateless static helpers. Every public entry point takes the SdkInfo from Locate, and each
    /// worker loads the assembly and creates its own engine, so no engine is shared between calls.
    /// </summary>
    internal static class BarTenderSdk {
        // 默认安装目录
        public const string DefaultInstallDir = @"C:\Program Files\Seagull\BarTender 2022";

        /// <summary>
        /// Fallback directories tried in order after the registry; the first one that exists and
        /// holds the SDK assembly wins. The first entry is DefaultInstallDir.
        /// </summary>
        static readonly string[] ProbeDirs = new string[] {
            DefaultInstallDir,
            @"C:\Program Files\Seagull\BarTender Suite",
            @"C:\Program Files (x86)\Seagull\BarTender Suite",
            @"C:\Program Files\Seagull\BarTender",
            @"C:\Program Files (x86)\Seagull\BarTender"
        };

        // SDK 路径查找顺序：
        //   1. --bartender-home CLI 指定的目录（最高优先级，方便自定义安装位置）
        //   2. BARTENDER_HOME 环境变量
        //   3. 注册表（Local Machine BarTender Suite / BarTender）
        //   4. 默认安装目录 C:\Program Files\Seagull\BarTender 2022
        //   5. 其他常见 C 盘目录
        public static SdkInfo Locate(string explicitDir = null) {
            // PathSource starts as "none" and is changed only on the branch that decides the
            // result.
            var info = new SdkInfo();

            // An explicit directory is final: on any failure this branch returns its error and
            // does not go on to the environment, the registry or the probe directories.
            if (!string.IsNullOrEmpty(explicitDir)) {
                var norm = NormalizePath(explicitDir);
                info.PathSource    = "arg";
                info.RequestedPath = explicitDir ?? "";
                // NormalizePath turns an existing .dll or .exe path into its directory, so passing
                // the SDK assembly or the program itself also works.
                if (string.IsNullOrEmpty(norm) || !Directory.Exists(norm)) {
                    info.Error = "指定的 BarTender 目录不存在：" + explicitDir;
                    return info;
                }
                var sdkDll = FindSdkAssembly(norm);
                if (string.IsNullOrEmpty(sdkDll)) {
                    info.Error = "指定的目录中未找到 Seagull.BarTender.Print.dll：" + norm;
                    // InstallPath is kept on this failure so diagnostics show which directory was
                    // searched, while Installed stays false.
                    info.InstallPath = norm;
                    return info;
                }
                info.Installed       = true;
                info.InstallPath     = norm;
                info.SdkAssemblyPath = sdkDll;
                info.ProductVersion  = ReadProductVersion(norm);
                return info;
            }

            // Unlike the explicit argument, a missing or unusable BARTENDER_HOME is skipped
            // without an error and the search continues with the registry.
            var env = Environment.GetEnvironmentVariable("BARTENDER_HOME");
            if (!string.IsNullOrEmpty(env)) {
                var normEnv = NormalizePath(env);
                if (!string.IsNullOrEmpty(normEnv) && Directory.Exists(normEnv)) {
                    var sdkDll = FindSdkAssembly(normEnv);
                    if (!string.IsNullOrEmpty(sdkDll)) {
                        info.Installed       = true;
                        info.PathSource      = "env";
                        info.InstallPath     = normEnv;
                        info.SdkAssemblyPath = sdkDll;
                        info.ProductVersion  = ReadProductVersion(normEnv);
                        return info;
                    }
                }
            }

            // 注册表
            var regDir = FindInstallPath();
            // The registry only yields directories that already exist; a key pointing at a
            // directory without the SDK assembly falls through to the probe list.
            if (!string.IsNullOrEmpty(regDir)) {
                var sdkDll = FindSdkAssembly(regDir);
                if (!string.IsNullOrEmpty(sdkDll)) {
                    info.Installed       = true;
                    info.PathSource      = "registry";
                    info.InstallPath     = regDir;
                    info.SdkAssemblyPath = sdkDll;
                    info.ProductVersion  = ReadProductVersion(regDir);
                    return info;
                }
            }

            // Nonexistent directories are skipped cheaply before the recursive assembly search.
            foreach (var d in ProbeDirs) {
                if (!Directory.Exists(d)) continue;
                var sdkDll = FindSdkAssembly(d);
                if (!string.IsNullOrEmpty(sdkDll)) {
                    info.Installed       = true;
                    info.PathSource      = "default";
                    info.InstallPath     = d;
                    info.SdkAssemblyPath = sdkDll;
                    info.ProductVersion  = ReadProductVersion(d);
                    return info;
                }
            }

            // Reached only when every source failed; TryStartEngine, Print and Inspect all report
            // this Error.
            info.PathSource = "none";
            info.Error      = "未检测到 BarTender 安装（默认查找 " + DefaultInstallDir + "；可用 --bartender-home 指定安装目录，或设置环境变量 BARTENDER_HOME）";
            return info;
        }

        // 统一规范化路径输入：去引号、展开环境变量、若是 DLL 路径则退回到所在目录
        static string NormalizePath(string input) {
            // Example: a quoted "%ProgramFiles%\Seagull\BarTender\Seagull.BarTender.Print.dll"
            // with trailing spaces is trimmed, unquoted, expanded, found to be an existing .dll
            // and reduced to its directory. A path that is not an existing file only loses
            // trailing slashes.
            if (string.IsNullOrEmpty(input)) return "";
            var s = input.Trim().Trim('"');
            s = Environment.ExpandEnvironmentVariables(s);
            if (File.Exists(s)) {
                if (s.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                    return Path.GetDirectoryName(s);
                if (s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    return Path.GetDirectoryName(s);
            }
            return s.TrimEnd('\\', '/');
        }

        /// <summary>
        /// Tries the native and WOW6432Node views of two key names, and four value names in each,
        /// returning the first value that is an existing directory. Keys that can't be opened or
        /// read are skipped by the empty catch; an empty string means nothing was found.
        /// </summary>
        static string FindInstallPath() {
            var paths = new string[] {
                @"SOFTWARE\Seagull\BarTender Suite",
                @"SOFTWARE\WOW6432Node\Seagull\BarTender Suite",
                @"SOFTWARE\Seagull\BarTender",
                @"SOFTWARE\WOW6432Node\Seagull\BarTender"
            };
            foreach (var p in paths) {
                try {
                    using (var k = Registry.LocalMachine.OpenSubKey(p)) {
                        if (k == null) continue;
                        foreach (var name in new string[] { "InstallPath", "Path", "InstallDir", "ApplicationPath" }) {
                            var val = k.GetValue(name) as string;
                            if (!string.IsNullOrEmpty(val) && Directory.Exists(val)) return val;
                        }
                    }
                } catch {}
            }
            return "";
        }

        // 查找 Seagull.BarTender.Print.dll：先看根目录，再看子目录（不同版本路径可能略有差异）
        static string FindSdkAssembly(string dir) {
            // Checks the root first, then searches breadth-first. Each queue entry pairs a
            // directory with its depth; children are checked as their parent is expanded, and a
            // directory at depth 3 is not expanded, so the deepest file checked is
            // root\a\b\c\Seagull.BarTender.Print.dll.
            var direct = Path.Combine(dir, "Seagull.BarTender.Print.dll");
            if (File.Exists(direct)) return direct;
            // 最多向下三层
            var queue = new System.Collections.Generic.Queue<KeyValuePair<string,int>>();
            queue.Enqueue(new KeyValuePair<string,int>(dir, 0));
            while (queue.Count > 0) {
                var cur = queue.Dequeue();
                if (cur.Value >= 3) continue;
                string[] subs;
                // Directories that can't be listed, for example for lack of access, are skipped
                // rather than ending the search.
                try { subs = Directory.GetDirectories(cur.Key); } catch { continue; }
                foreach (var sub in subs) {
                    var candidate = Path.Combine(sub, "Seagull.BarTender.Print.dll");
                    if (File.Exists(candidate)) return candidate;
                    queue.Enqueue(new KeyValuePair<string,int>(sub, cur.Value + 1));
                    // The break only leaves the loop over the current directory's children; the
                    // outer loop keeps dequeuing entries already queued.
                    if (queue.Count > 200) break;   // 防止极端情况下扫描过多目录
                }
            }
            return "";
        }

        /// <summary>
        /// Looks for bartend.exe in the given directory only, even when the SDK assembly was found
        /// in a subdirectory. FileVersion is preferred over ProductVersion; a missing or unreadable
        /// file gives an empty string.
        /// </summary>
        static string ReadProductVersion(string dir) {
            try {
                var exe = Path.Combine(dir, "bartend.exe");
                if (File.Exists(exe)) {
                    var vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe);
                    return vi.FileVersion ?? vi.ProductVersion ?? "";
                }
            } catch {}
            return "";
        }

        // ---- 引擎启动（带超时，避免首次启动弹 UI 时无限阻塞）----
        public static bool TryStartEngine(SdkInfo sdk, int timeoutMs, out string message) {
            // Only proves the engine can start: it loads the SDK, creates a started engine and
            // disposes it at once. started and localMessage are written by the worker and read
            // here only after Wait returned true; on timeout the worker is not cancelled and the
            // method returns false with a timeout message.
            message = "";
            // A failed Locate returns its error without starting a task.
            if (!sdk.Installed) { message = sdk.Error; return false; }
            bool started = false;
            string localMessage = "";
            var task = System.Threading.Tasks.Task.Factory.StartNew(() => {
                object engine = null;
                try {
                    var asm = System.Reflection.Assembly.LoadFrom(sdk.SdkAssemblyPath);
                    engine  = CreateEngine(asm, true);          // start=true，由 SDK 处理激活/UI
                    localMessage = "引擎启动成功";
                    started = true;
                } catch (Exception ex) {
                    localMessage = Unwrap(ex).Message;
                } finally {
                    // Runs whether or not creation threw, so an engine that did start is disposed
                    // before the task ends.
                    DisposeQuietly(engine);
                }
            }, System.Threading.Tasks.TaskCreationOptions.LongRunning);
            if (!task.Wait(timeoutMs)) {
                message = "引擎启动超时（" + timeoutMs + "ms）";
                return false;
            }
            message = localMessage;
            return started;
        }

        // ---- 打印主流程（带超时）----
        public static PrintOutcome Print(SdkInfo sdk, PrintRequest req) {
            // The final code follows this precedence: timeout, then an exception escaping DoPrint
            // as PrintFailed, then the outcome DoPrint filled in itself.
            var outcome = new PrintOutcome();
            var sw      = System.Diagnostics.Stopwatch.StartNew();
            // A TimeoutMs of 0 or less means 60000 ms.
            int timeout = req.TimeoutMs > 0 ? req.TimeoutMs : 60000;
            Exception fail = null;
            // DoPrint writes straight into outcome; fail holds the exception with
            // TargetInvocationException layers removed so the message is the SDK's own.
            var task = System.Threading.Tasks.Task.Factory.StartNew(() => {
                try { DoPrint(sdk, req, outcome); }
                catch (Exception ex) { fail = Unwrap(ex); }
            }, System.Threading.Tasks.TaskCreationOptions.LongRunning);
            // On timeout, ElapsedMs is about the timeout value and the worker keeps running in the
            // background, still writing into outcome, so the caller gets a new outcome instead.
            if (!task.Wait(timeout)) {
                return new PrintOutcome {
                    Success   = false,
                    Code      = (int)ExitCode.Timeout,
                    Message   = "打印超时（" + timeout + "ms），请检查打印机是否脱机、缺纸或被占用",
                    ElapsedMs = sw.ElapsedMilliseconds
                };
            }
            outcome.ElapsedMs = sw.ElapsedMilliseconds;
            if (fail != null) {
                outcome.Success = false;
                outcome.Code    = (int)ExitCode.PrintFailed;
                outcome.Message = "打印异常：" + fail.Message;
                return outcome;
            }
            // Guards an outcome left at its field defaults: Success false with Code still Ok is
            // changed to PrintFailed, and an empty message gets a generic failure text.
            if (!outcome.Success && outcome.Code == (int)ExitCode.Ok) {
                outcome.Code = (int)ExitCode.PrintFailed;
                if (string.IsNullOrEmpty(outcome.Message)) outcome.Message = "打印失败";
            }
            return outcome;
        }

        /// <summary>
        /// Unlike Print, checks installation and template existence before starting the worker, so
        /// those failures return with ElapsedMs left at 0. Exceptions map to ExitCode.General
        /// rather than PrintFailed, and a timeout of 0 or less means 60000 ms.
        /// </summary>
        public static InspectResult Inspect(SdkInfo sdk, string template, int timeoutMs) {
            var result = new InspectResult();
            var sw     = System.Diagnostics.Stopwatch.StartNew();
            if (!sdk.Installed) {
                result.Code    = (int)ExitCode.NotInstalled;
                result.Message = sdk.Error;
                return result;
            }
            if (!File.Exists(template)) {
                result.Code    = (int)ExitCode.InvalidArgs;
                result.Message = "模板文件不存在：" + template;
                return result;
            }
            Exception fail = null;
            var task = System.Threading.Tasks.Task.Factory.StartNew(() => {
                try { DoInspect(sdk, template, result); }
                catch (Exception ex) { fail = Unwrap(ex); }
            }, System.Threading.Tasks.TaskCreationOptions.LongRunning);
            int timeout = timeoutMs <= 0 ? 60000 : timeoutMs;
            // The worker keeps writing into result after a timeout, so the caller gets a new one.
            if (!task.Wait(timeout)) {
                return new InspectResult {
                    Success  = false,
                    Code     = (int)ExitCode.Timeout,
                    Message  = "解析模板超时（" + timeout + "ms）",
                    ElapsedMs = sw.ElapsedMilliseconds
                };
            }
            result.ElapsedMs = sw.ElapsedMilliseconds;
            if (fail != null) {
                result.Success = false;
                result.Code    = (int)ExitCode.General;
                result.Message = "解析模板失败：" + fail.Message;
            }
            return result;
        }

        /// <summary>
        /// Only reads the template: it copies out the named data sources as name and value
        /// dictionaries, the printer name, the copy count and a list of PrintSetup's simple
        /// properties. The document is closed without saving and the engine disposed even when a
        /// step throws; exceptions reach Inspect.
        /// </summary>
        static void DoInspect(SdkInfo sdk, string template, InspectResult result) {
            var asm      = System.Reflection.Assembly.LoadFrom(sdk.SdkAssemblyPath);
            object engine = null;
            object document = null;
            try {
                engine = CreateEngine(asm, true);
                var docsProp = GetProperty(engine, "Documents");
                if (docsProp == null) throw new InvalidOperationException("无法获取 BarTender Documents 集合");
                document = Invoke(docsProp, "Open", template);          // Documents.Open(filename)
                if (document == null) throw new InvalidOperationException("打开模板失败：" + template);

                // 命名数据源
                var subStrings = GetProperty(document, "SubStrings") ?? GetProperty(document, "NamedSubStrings");
                var names = new System.Collections.Generic.List<Dictionary<string, object>>();
                // A collection that can't be enumerated gives an empty list rather than an error.
                var enumerable = subStrings as System.Collections.IEnumerable;
                if (enumerable != null) {
                    foreach (var sub in enumerable) {
                        var name = GetProperty(sub, "Name") as string;
                        // Entries without a readable Name are dropped; values are turned into
                        // strings, a null Value becoming an empty string.
                        if (string.IsNullOrEmpty(name)) continue;
                        names.Add(new Dictionary<string, object> {
                            { "name",  name },
                            { "value", Convert.ToString(GetProperty(sub, "Value")) }
                        });
                    }
                }
                result.DataSources = names;

                // 打印设置（PrintSetup）相关属性
                var setup = GetProperty(document, "PrintSetup");
                if (setup != null) {
                    result.Printer = Convert.ToString(GetProperty(setup, "PrinterName"));
                    var cp = GetProperty(setup, "Copies");
                    // Copies stays 0 when PrintSetup has no Copies property; a value
                    // Convert.ToInt32 can't handle throws and ends the inspection with an error.
                    if (cp != null) result.Copies = Convert.ToInt32(cp);
                    result.PrintSetup = DescribeProperties(setup);
                }

                result.Success = true;
                result.Code    = (int)ExitCode.Ok;
                result.Message = "模板解析完成，共 " + result.DataSources.Count + " 个命名数据源";
            } finally {
                CloseDocument(asm, document);
                DisposeQuietly(engine);
            }
        }

        /// <summary>
        /// Steps run in order: open, write data, apply printer and copies, print. ApplyData throws
        /// on an unknown data source, so nothing is printed when any key is wrong. Setup warnings
        /// gathered in immediate are placed ahead of the engine's own messages.
        /// </summary>
        static void DoPrint(SdkInfo sdk, PrintRequest req, PrintOutcome outcome) {
            // These checks return without throwing so their specific codes survive; Print only
            // remaps an exception to PrintFailed.
            if (!sdk.Installed) {
                outcome.Success = false; outcome.Code = (int)ExitCode.NotInstalled; outcome.Message = sdk.Error;
                return;
            }
            if (!File.Exists(req.Template)) {
                outcome.Success = false; outcome.Code = (int)ExitCode.InvalidArgs;
                outcome.Message = "模板文件不存在：" + req.Template;
                return;
            }
            var asm    = System.Reflection.Assembly.LoadFrom(sdk.SdkAssemblyPath);
            object engine = null;
            object document = null;
            var immediate = new System.Collections.Generic.List<string>();
            try {
                engine = CreateEngine(asm, true);
                var docsProp = GetProperty(engine, "Documents");
                if (docsProp == null) throw new InvalidOperationException("无法获取 BarTender Documents 集合");
                document = Invoke(docsProp, "Open", req.Template);      // Documents.Open(filename)
                if (document == null) throw new InvalidOperationException("打开模板失败：" + req.Template);

                ApplyData(document, req.Data);                          // 写入命名数据源

                // 打印设置
                var setup = GetProperty(document, "PrintSetup");
                if (setup != null) {
                    // A printer that can't be set is reported as a warning, not a failure; an
                    // empty Printer leaves the template's printer unchanged.
                    if (!string.IsNullOrEmpty(req.Printer) && !SetProperty(setup, "PrinterName", req.Printer))
                        immediate.Add("警告：SDK 未暴露 PrintSetup.PrinterName，将使用模板默认打印机");
                    // Copies of 0 or less keeps the template's count. Otherwise ApplyCopies
                    // returns the property name that took the value, and any name other than
                    // Copies is reported to the user.
                    if (req.Copies > 0) {
                        var applied = ApplyCopies(setup, req.Copies);
                        if (applied == null) immediate.Add("警告：未能设置打印份数，份数按模板默认值（可用 inspect 查看 PrintSetup 属性）");
                        else if (applied != "Copies") immediate.Add("提示：份数通过 PrintSetup." + applied + " 设置");
                    }
                }

                // The return value is judged only by its string form: "Success", ignoring case,
                // counts as success; anything else, including null, is a failure.
                var result = Invoke(document, "Print");
                outcome.Result   = result == null ? "" : result.ToString();
                // merge immediate messages captured during setup with engine messages
                outcome.Messages = MergeMessages(immediate, ReadMessages(engine));
                bool ok = string.Equals(outcome.Result, "Success", StringComparison.OrdinalIgnoreCase);
                outcome.Success  = ok;
                outcome.Code     = ok ? (int)ExitCode.Ok : (int)ExitCode.PrintFailed;
                // On failure, the message ends with at most the last three collected messages.
                outcome.Message  = ok ? "打印任务已提交" : "打印失败" + FormatMessages(outcome.Messages);
            } finally {
                // The document is closed without saving before the engine is disposed; both
                // helpers swallow their own errors so an exception from an earlier step still
                // propagates.
                CloseDocument(asm, document);
                DisposeQuietly(engine);
            }
        }

        // ---- 反射辅助 ----
        static object CreateEngine(System.Reflection.Assembly asm, bool start) {
            // The type lookup ignores case and returns null instead of throwing.
            var t = asm.GetType("Seagull.BarTender.Print.Engine", false, true);
            if (t == null) throw new InvalidOperationException("未找到 Seagull.BarTender.Print.Engine 类型，SDK 版本可能不匹配");
            // Prefers a constructor taking the start flag; otherwise the parameterless constructor
            // is used and Start is called when start is true, so both shapes give a started
            // engine.
            var ctor = t.GetConstructor(new System.Type[] { typeof(bool) });
            object engine;
            if (ctor != null) engine = ctor.Invoke(new object[] { start });
            else {
                engine = Activator.CreateInstance(t);
                if (start) Invoke(engine, "Start");
            }
            return engine;
        }

        /// <summary>
        /// Passes the SDK's DoNotSaveChanges value when that enum type exists, so the filled-in
        /// data is not requested to be saved; otherwise calls Close without arguments. All errors
        /// are swallowed, so closing never replaces the print result or an earlier exception.
        /// </summary>
        static void CloseDocument(System.Reflection.Assembly asm, object document) {
            if (document == null) return;
            try {
                var saveType = asm.GetType("Seagull.BarTender.Print.SaveOptions", false, true);
                if (saveType != null) {
                    Invoke(document, "Close", Enum.Parse(saveType, "DoNotSaveChanges"));   // Document.Close(SaveOptions)
                } else {
                    Invoke(document, "Close");
                }
            } catch {}
        }

        /// <summary>
        /// Each entry's text comes from its Message property, then Text, then ToString. An error
        /// partway through returns the messages collected so far.
        /// </summary>
        static System.Collections.Generic.List<string> ReadMessages(object engine) {
            var list = new System.Collections.Generic.List<string>();
            try {
                var msgs = GetProperty(engine, "Messages") as System.Collections.IEnumerable;
                if (msgs == null) return list;
                foreach (var m in msgs) {
                    if (m == null) continue;
                    var text = GetProperty(m, "Message") as string ?? GetProperty(m, "Text") as string ?? m.ToString();
                    if (!string.IsNullOrEmpty(text)) list.Add(text);
                }
            } catch {}
            return list;
        }

        // 尝试设置打印份数；SDK 版本不同属性名差异（部分类型不暴露 Copies）
        static string ApplyCopies(object setup, int copies) {
            foreach (var name in new[] { "Copies", "IdenticalCopiesOfLabel", "NumberOfSerializedLabels", "CopiesOfLabel" }) {
                if (SetProperty(setup, name, copies)) return name;
            }
            return null;
        }

        // 列出目标对象的可读属性（诊断用）
        static System.Collections.Generic.List<Dictionary<string, object>> DescribeProperties(object target) {
            // Lists only public, non-indexed properties of string, bool, decimal, primitive or
            // enum type, so nested objects are left out. A getter that throws drops that property;
            // values are reported as strings, with null kept as null.
            var list = new System.Collections.Generic.List<Dictionary<string, object>>();
            if (target == null) return list;
            foreach (var p in target.GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)) {
                if (p.GetIndexParameters().Length != 0) continue;
                var t = p.PropertyType;
                if (t != typeof(string) && t != typeof(bool) && t != typeof(decimal) && !t.IsPrimitive && !t.IsEnum) continue;
                object val;
                try { val = p.GetValue(target, null); } catch { continue; }
                list.Add(new Dictionary<string, object> {
                    { "name",      p.Name },
                    { "type",      t.Name },
                    { "writable",  p.CanWrite },
                    { "value",     val == null ? null : Convert.ToString(val) }
                });
            }
            return list;
        }

        /// <summary>
        /// Keeps only the last three messages: five messages a to e give the full-width colon
        /// followed by "c | d | e". Null or empty input adds nothing to the failure message.
        /// </summary>
        static string FormatMessages(System.Collections.Generic.List<string> messages) {
            if (messages == null || messages.Count == 0) return "";
            var tail = messages.Count <= 3 ? messages : messages.GetRange(Math.Max(0, messages.Count - 3), 3);
            return "：" + string.Join(" | ", tail.ToArray());
        }

        /// <summary>
        /// Already-matching values pass through, strings come from ToString, enums are parsed by
        /// name or numeric text ignoring case, and everything else goes through Convert.ChangeType,
        /// which throws when no conversion exists. Example: int 3 for a string property becomes
        /// "3"; "5" for an int property becomes 5.
        /// </summary>
        static object ConvertTo(Type type, object value) {
            if (value == null) return null;
            if (type.IsInstanceOfType(value)) return value;
            if (type == typeof(string)) return value.ToString();
            if (type.IsEnum) return Enum.Parse(type, value.ToString(), true);
            return Convert.ChangeType(value, type);
        }

        /// <summary>
        /// Matches the exact name, case-sensitively, on public, non-indexed instance properties. A
        /// missing property, a getter that throws and a null value all return null, so callers
        /// can't tell them apart.
        /// </summary>
        static object GetProperty(object target, string name) {
            if (target == null) return null;
            System.Reflection.PropertyInfo[] props;
            try {
                props = target.GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            } catch { return null; }
            foreach (var p in props) {
                if (!string.Equals(p.Name, name, StringComparison.Ordinal)) continue;
                if (p.GetIndexParameters().Length != 0) continue;
                try { return p.GetValue(target, null); }
                catch { return null; }
            }
            return null;
        }

        /// <summary>
        /// Returns false only when no writable, non-indexed property with exactly this name exists;
        /// conversion and setter exceptions propagate to the caller.
        /// </summary>
        static bool SetProperty(object target, string name, object value) {
            if (target == null) return false;
            foreach (var p in target.GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)) {
                if (!string.Equals(p.Name, name, StringComparison.Ordinal) || !p.CanWrite || p.GetIndexParameters().Length != 0) continue;
                p.SetValue(target, ConvertTo(p.PropertyType, value), null);
                return true;
            }
            return false;
        }

        // 用 Documents.SubStrings / NamedSubStrings 写入命名数据源
        static void ApplyData(object document, Dictionary<string, string> data) {
            // Null or empty data returns before the data-source collection is needed, so templates
            // without one still print. Otherwise every key must resolve, or the whole print is
            // aborted with the names the template does have.
            if (data == null || data.Count == 0) return;
            var subCollection = GetProperty(document, "SubStrings") ?? GetProperty(document, "NamedSubStrings");
            if (subCollection == null) throw new InvalidOperationException("当前 BarTender SDK 未暴露命名数据源集合（SubStrings / NamedSubStrings）");

            // Lookup ignores case; when two entries differ only by case, the first one enumerated
            // wins, while existing keeps every name for the error message.
            var byName = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var existing = new System.Collections.Generic.List<string>();
            var enumerable = subCollection as System.Collections.IEnumerable;
            if (enumerable != null) {
                foreach (var sub in enumerable) {
                    var name = GetProperty(sub, "Name") as string;
                    if (string.IsNullOrEmpty(name)) continue;
                    existing.Add(name);
                    if (!byName.ContainsKey(name)) byName[name] = sub;
                }
            }

            foreach (var kv in data) {
                object sub;
                if (!byName.TryGetValue(kv.Key, out sub)) {
                    // The string indexer is tried only for keys that enumeration did not find,
                    // including when the collection can't be enumerated.
                    if (!TryGetByIndexer(subCollection, kv.Key, out sub)) {
                        throw new InvalidOperationException("模板中不存在命名数据源：" + kv.Key
                            + "（模板现有：" + (existing.Count == 0 ? "无" : string.Join(", ", existing.ToArray())) + "）");
                    }
                }
                // Values arrive as strings and are converted by ConvertTo to the Value property's
                // type; a data source without a writable Value aborts the print.
                if (!SetProperty(sub, "Value", kv.Value))
                    throw new InvalidOperationException("命名数据源 " + kv.Key + " 不支持赋值（无 Value 属性）");
            }
        }

        // 通过集合上的索引器（this[string]）按名读取
        static bool TryGetByIndexer(object collection, string key, out object sub) {
            // Tries every public indexer that takes one string. The first one that returns a
            // non-null entry for key wins; indexers that throw count as a miss.
            sub = null;
            foreach (var p in collection.GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)) {
                var ip = p.GetIndexParameters();
                if (ip.Length != 1 || ip[0].ParameterType != typeof(string)) continue;
                try { sub = p.GetValue(collection, new object[] { key }); }
                catch { sub = null; }
                if (sub != null) return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps the order first then second, and treats a null list as empty.
        /// </summary>
        static System.Collections.Generic.List<string> MergeMessages(
            System.Collections.Generic.List<string> first,
            System.Collections.Generic.List<string> second
        ) {
            var merged = new System.Collections.Generic.List<string>();
            if (first  != null) merged.AddRange(first);
            if (second != null) merged.AddRange(second);
            return merged;
        }

        // 反射调用方法：支持 args.Length > 0、多重载、参数类型转换
        static object Invoke(object target, string method, params object[] args) {
            // Resolves overloads by hand. It keeps public, non-generic instance methods with the
            // exact name and argument count whose every parameter CanAccept its argument, lets
            // PickMostSpecific choose when several match, converts the arguments with ConvertTo
            // and invokes. Exceptions from the called method arrive wrapped in
            // TargetInvocationException, which callers remove with Unwrap.
            if (target == null) throw new InvalidOperationException("目标对象为空，无法调用 " + method);
            var ms = target.GetType().GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            var candidates = new System.Collections.Generic.List<System.Reflection.MethodInfo>();
            foreach (var m in ms) {
                if (!string.Equals(m.Name, method, StringComparison.Ordinal)) continue;
                if (m.IsGenericMethodDefinition) continue;
                var ps = m.GetParameters();
                if (ps.Length != args.Length) continue;
                bool ok = true;
                for (var i = 0; i < ps.Length; i++) {
                    if (!CanAccept(ps[i].ParameterType, args[i])) { ok = false; break; }
                }
                if (ok) candidates.Add(m);
            }
            // No match throws MissingMethodException naming the type, the method and the argument
            // count.
            if (candidates.Count == 0) throw new MissingMethodException(target.GetType().FullName, method + "（" + args.Length + " 个参数）");
            var chosen = candidates.Count == 1 ? candidates[0] : PickMostSpecific(candidates, args);
            var pa = chosen.GetParameters();
            var converted = new object[args.Length];
            for (var i = 0; i < args.Length; i++) converted[i] = ConvertTo(pa[i].ParameterType, args[i]);
            return chosen.Invoke(target, converted);
        }

        /// <summary>
        /// Scores each candidate per parameter: 4 when its type equals the argument's type, 2 when
        /// it is a base class or interface of it, 2 for a null argument, and 0 when only a
        /// conversion fits. The highest total wins, and on a tie the earlier candidate stays.
        /// Example: for a string argument, Open(string) scores 4 and Open(object) scores 2.
        /// </summary>
        static System.Reflection.MethodInfo PickMostSpecific(System.Collections.Generic.List<System.Reflection.MethodInfo> candidates, object[] args) {
            // 打分：完全匹配最优，其次为基类/接口兼容
            var best = candidates[0];
            var bestScore = int.MinValue;
            foreach (var m in candidates) {
                var score = 0;
                var ps = m.GetParameters();
                for (var i = 0; i < ps.Length; i++) {
                    var p = ps[i].ParameterType;
                    var a = args[i] == null ? null : args[i].GetType();
                    if (a == null) { score += 2; continue; }
                    if (p == a) score += 4;
                    else if (p.IsAssignableFrom(a)) score += 2;
                }
                if (score > bestScore) { bestScore = score; best = m; }
            }
            return best;
        }

        /// <summary>
        /// Accepts what ConvertTo can attempt: null only for reference or Nullable types, any value
        /// for string, a string or int for enums, and IConvertible to IConvertible otherwise.
        /// Accepting does not ensure the conversion succeeds; Convert.ChangeType may still throw
        /// when the call is made.
        /// </summary>
        static bool CanAccept(Type paramType, object arg) {
            if (arg == null) return !paramType.IsValueType || Nullable.GetUnderlyingType(paramType) != null;
            if (paramType.IsInstanceOfType(arg)) return true;
            if (paramType == typeof(string)) return true;          // 万能转换
            if (paramType.IsEnum) return arg is string || arg is int;
            return typeof(IConvertible).IsAssignableFrom(paramType) && arg is IConvertible;
        }

        /// <summary>
        /// Null or non-disposable objects are ignored and Dispose errors swallowed, so it can run
        /// in finally blocks without replacing the original exception.
        /// </summary>
        static void DisposeQuietly(object engine) {
            try { var d = engine as IDisposable; if (d != null) d.Dispose(); } catch {}
        }

        /// <summary>
        /// Removes nested TargetInvocationException layers one at a time so the reported message is
        /// the innermost cause; other exceptions, and wrappers without an inner exception, are
        /// returned as they are.
        /// </summary>
        static Exception Unwrap(Exception ex) {
            var tie = ex as System.Reflection.TargetInvocationException;
            return tie != null && tie.InnerException != null ? Unwrap(tie.InnerException) : ex;
        }
    }
}
