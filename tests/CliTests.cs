/*
 * Runs the built BarTenderPrinter.exe under Mono from the repository root, as a user does, and
 * reads its exit code and output. Needs the CUPS scheduler with the queue "testq" as the default
 * (.ci/run adds it); the engine jobs find the SDK stand-in in stubs/bin.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Xunit;

namespace BarTenderPrinter.Tests
{
    public class CliTests
    {
        const string Queue = "testq";
        const string Template = "-x=tests/label.txt";
        const string Stub = "-b=stubs/bin";
        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BarTenderPrinter.exe");
        static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

        static string FindRoot(string dir)
        {
            return File.Exists(Path.Combine(dir, "BarTenderPrinter.slnx")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
        }

        /// <summary>Runs a program from the repository root with BARTENDER_HOME set to home only.</summary>
        static (int Code, string Out) Exec(string file, string stdin, string home, params string[] args)
        {
            var psi = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "'" + a.Replace("'", "'\\''") + "'")))
            {
                WorkingDirectory = Root, UseShellExecute = false,
                RedirectStandardInput = true, RedirectStandardOutput = true,
            };
            psi.EnvironmentVariables.Remove("BARTENDER_HOME");
            if (home != null) psi.EnvironmentVariables["BARTENDER_HOME"] = home;
            using (var p = Process.Start(psi))
            {
                p.StandardInput.Write(stdin ?? "");
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, output.TrimStart('\uFEFF'));
            }
        }

        static (int Code, string Out) Run(string stdin, string home, params string[] args) =>
            Exec("mono", stdin, home, new[] { Exe }.Concat(args).ToArray());

        static (int Code, string Out) Cli(params string[] args) => Run(null, null, args);

        static dynamic Envelope(string output) => new JavaScriptSerializer().DeserializeObject(output);

        /// <summary>Copies CUPS holds for the job named in lp's answer ("request id is testq-N ...").</summary>
        static int JobCopies(string lpAnswer)
        {
            string id = Regex.Match(lpAnswer, "request id is " + Queue + @"-(\d+)").Groups[1].Value;
            string attrs = Exec("ipptool", null, null, "-tv", "ipp://localhost/jobs/" + id, "get-job-attributes.test").Out;
            return int.Parse(Regex.Match(attrs, @"copies \(integer\) = (\d+)").Groups[1].Value);
        }

        // ---------------- help, version, envelope ----------------

        [Fact]
        public void HelpAndUnknownCommands()
        {
            var none = Cli();
            Assert.Equal(2, none.Code);
            Assert.Contains("退出码:", none.Out);
            Assert.Equal(0, Cli("--HELP").Code);
            Assert.Equal(0, Cli("?").Code);

            var unknown = Cli("frob");
            Assert.Equal(2, unknown.Code);
            var env = Envelope(unknown.Out);
            Assert.False(env["success"]);
            Assert.Equal(2, env["code"]);
            Assert.Equal("frob", env["command"]);
            Assert.Contains("frob", (string)env["message"]);
            Assert.Null(env["data"]);
            Assert.StartsWith("FAIL: 未知命令：frob", Cli("frob", "-f", "TEXT").Out);
        }

        [Fact]
        public void VersionAsJsonAndText()
        {
            var r = Cli("version");
            Assert.Equal(0, r.Code);
            Assert.Single(r.Out.Trim().Split('\n'));
            var env = Envelope(r.Out);
            Assert.True(env["success"]);
            Assert.Equal("1.0.0", env["data"]["version"]);
            Assert.Equal("net472", env["data"]["targetFramework"]);
            Assert.Equal("1.0.0", env["exeVersion"]);
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", (string)env["timestamp"]);

            var text = Cli("ver", "-f", "text");
            Assert.Equal(0, text.Code);
            Assert.StartsWith("BarTenderPrinter 1.0.0 (net472 / CLR ", text.Out);
        }

        // ---------------- status, list ----------------

        [Fact]
        public void StatusWithoutInstallListsCupsQueues()
        {
            var queues = Exec("lpstat", null, null, "-e").Out.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            var r = Cli("status");
            Assert.Equal(0, r.Code);
            var data = Envelope(r.Out)["data"];
            Assert.False(data["barTender"]["installed"]);
            Assert.False(data["barTender"]["engineStarted"]);
            Assert.Equal("none", data["barTender"]["pathSource"]);
            Assert.Equal(queues.Length, data["printers"]["count"]);
            Assert.Equal(queues.OrderBy(q => q), ((object[])data["printers"]["names"]).Cast<string>().OrderBy(q => q));
            Assert.Contains("BarTender 安装 : 否", Cli("status", "--no-engine", "-f", "text").Out);

            var missing = Cli("status", "-b=/no/such/dir");
            Assert.Equal(3, missing.Code);
            Assert.Equal("arg", Envelope(missing.Out)["data"]["barTender"]["pathSource"]);
        }

        [Fact]
        public void ListShowsCupsQueues()
        {
            var r = Cli("list");
            Assert.Equal(0, r.Code);
            var printers = (object[])Envelope(r.Out)["data"]["printers"];
            Assert.Contains(printers, p => (string)((dynamic)p)["name"] == Queue);
            Assert.Contains("] " + Queue, Cli("list", "-f", "text").Out);
        }

        // ---------------- print --dry-run: flags, JSON, stdin ----------------

        [Fact]
        public void DryRunFromFlags()
        {
            var r = Cli("print", Template, "-p", Queue, "-c", "2", "-d", "SN=A1", "--data=QTY=5", "-d", "NOTE = x y", "--dry-run");
            Assert.Equal(0, r.Code);
            var data = Envelope(r.Out)["data"];
            Assert.Equal(Queue, data["printer"]);
            Assert.Equal(2, data["copies"]);
            Assert.Equal("A1", data["data"]["SN"]);
            Assert.Equal("5", data["data"]["QTY"]);
            Assert.Equal(" x y", data["data"]["NOTE"]);
            Assert.True(data["printerFound"]);
            Assert.False(data["printed"]);
        }

        [Fact]
        public void DryRunMergesJsonWithFlagsWinning()
        {
            const string json = "{\"Template\":\"tests/label.txt\",\"printer\":\"ghost\",\"copies\":3,\"timeout\":1.5e3,"
                + "\"data\":{\"SN\":\"J\\u00e9 \\\"q\\\"\\\\\\n\",\"QTY\":10,\"tags\":[1,true,null]}}";
            var r = Cli("print", "--json", json, "-c", "4", "-d", "QTY=11", "-n");
            Assert.Equal(0, r.Code);
            var data = Envelope(r.Out)["data"];
            Assert.Equal("tests/label.txt", data["template"]);
            Assert.Equal("ghost", data["printer"]);
            Assert.False(data["printerFound"]);
            Assert.Equal(4, data["copies"]);
            Assert.Equal(1500, data["timeout"]);
            Assert.Equal("Jé \"q\"\\\n", data["data"]["SN"]);
            Assert.Equal("11", data["data"]["QTY"]);

            var stdin = Run("{\"file\":\"tests/label.txt\",\"dryRun\":true,\"copies\":0,\"data\":{\"SN\":\"S\"}}", null,
                "print", "--json", "-", "-f", "text");
            Assert.Equal(0, stdin.Code);
            Assert.Contains("份数   : 1", stdin.Out);
            Assert.Contains("数据源 : SN=S", stdin.Out);
        }

        [Theory]
        [InlineData("缺少模板参数", "print", "-n")]
        [InlineData("数据源格式错误：SN", "print", Template, "-d", "SN", "-n")]
        [InlineData("模板文件不存在", "print", "-x=tests/none.txt", "-n")]
        [InlineData("--json 解析失败：JSON", "print", "--json", "{\"template\":", "-n")]
        [InlineData("必须是 JSON 对象", "print", "--json", "[1]", "-n")]
        [InlineData("--json 解析失败", "print", Template, "--json", "{\"copies\":\"many\"}", "-n")]
        public void PrintUsageErrors(string message, params string[] args)
        {
            var r = Cli(args);
            Assert.Equal(2, r.Code);
            Assert.Contains(message, (string)Envelope(r.Out)["message"]);
        }

        // ---------------- engine jobs through the SDK stand-in ----------------

        [Fact]
        public void StatusStartsEngineFromArgOrEnv()
        {
            var arg = Envelope(Cli("status", Stub).Out)["data"]["barTender"];
            Assert.True(arg["installed"]);
            Assert.Equal("arg", arg["pathSource"]);
            Assert.True(arg["engineStarted"]);

            var env = Envelope(Run(null, "stubs/bin", "status").Out)["data"]["barTender"];
            Assert.Equal("env", env["pathSource"]);
            Assert.True(env["engineStarted"]);

            Assert.False(Envelope(Cli("status", Stub, "--no-engine").Out)["data"]["barTender"]["engineStarted"]);
        }

        [Fact]
        public void LocatePrefersArgOverEnv()
        {
            var both = Run(null, "stubs/bin", "status", "-b=stubs/bin/Seagull.BarTender.Print.dll", "--no-engine");
            Assert.Equal(0, both.Code);
            Assert.Equal("arg", Envelope(both.Out)["data"]["barTender"]["pathSource"]);
            Assert.Equal(3, Run(null, "stubs/bin", "status", "-b=/no/such/dir").Code);
            Assert.Equal(3, Run(null, "stubs/bin", "status", "-b=tests").Code);
        }

        [Fact]
        public void InspectReadsDataSources()
        {
            var r = Cli("inspect", Template, Stub);
            Assert.Equal(0, r.Code);
            var data = Envelope(r.Out)["data"];
            Assert.Equal(2, data["count"]);
            Assert.Equal("SN", data["dataSources"][0]["name"]);
            Assert.Equal("A000", data["dataSources"][0]["value"]);
            Assert.Equal("QTY", data["dataSources"][1]["name"]);
            Assert.Equal(1, data["copies"]);
            Assert.Equal("", data["printer"]);

            var text = Run(null, "stubs/bin", "inspect", Template, "-f", "text");
            Assert.Equal(0, text.Code);
            Assert.Contains("SN = A000", text.Out);
            Assert.Contains("份数相关属性: Copies=1（可写）", text.Out);

            Assert.Equal(2, Cli("inspect", Stub).Code);
            Assert.Equal(3, Cli("inspect", Template).Code);
        }

        [Fact]
        public void PrintFromFlagsJsonAndStdin()
        {
            var flags = Cli("print", Template, Stub, "-p", Queue, "-c", "3", "-d", "sn=Z9", "-d", "Qty=2");
            Assert.Equal(0, flags.Code);
            var data = Envelope(flags.Out)["data"];
            Assert.True(data["printed"]);
            Assert.Equal("Success", data["result"]);
            Assert.Equal(3, JobCopies((string)data["messages"][0]));

            var json = Run(null, "stubs/bin", "print", "--json", "{\"template\":\"tests/label.txt\",\"data\":{\"SN\":\"J1\"}}", "-f", "text");
            Assert.Equal(0, json.Code);
            Assert.Contains("打印成功", json.Out);
            Assert.Contains("request id is " + Queue + "-", json.Out);

            var stdin = Run("{\"template\":\"tests/label.txt\",\"copies\":2,\"home\":\"stubs/bin\"}", null, "print", "--json", "-");
            Assert.Equal(0, stdin.Code);
            Assert.Equal(2, JobCopies((string)Envelope(stdin.Out)["data"]["messages"][0]));
        }

        [Fact]
        public void PrintFailureCodes()
        {
            var unknownKey = Cli("print", Template, Stub, "-d", "NOPE=1");
            Assert.Equal(4, unknownKey.Code);
            Assert.Contains("NOPE（模板现有：SN, QTY）", (string)Envelope(unknownKey.Out)["message"]);

            var ghost = Cli("print", Template, Stub, "-p", "ghost");
            Assert.Equal(5, ghost.Code);
            Assert.Contains(Queue, (object[])Envelope(ghost.Out)["data"]["availablePrinters"]);

            var forced = Cli("print", Template, Stub, "-p", "ghost", "--force");
            Assert.Equal(4, forced.Code);
            var env = Envelope(forced.Out);
            Assert.Equal("Failure", env["data"]["result"]);
            Assert.Contains("does not exist", (string)env["message"]);

            Assert.Equal(3, Cli("print", Template).Code);
        }
    }
}
