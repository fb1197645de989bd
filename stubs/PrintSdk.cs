/*
 * Stand-in for the vendor's print SDK, which is a Windows program that can't be had here. It holds
 * only the members src/SdkLocator.cs reaches by reflection. A template is a plain text file: each
 * line name=value declares a named data source with its default value; other lines are label
 * text. Print hands the label text, with each data source's current value, to CUPS through lp.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Seagull.BarTender.Print {
    public enum SaveOptions { DoNotSaveChanges }

    public enum Result { Success, Failure }

    public class EngineMessage {
        public string Message { get; set; }
    }

    public class Engine : IDisposable {
        /// <summary>
        /// The start argument is ignored here and no engine process is launched, unlike BarTender,
        /// where passing true starts the print engine.
        /// </summary>
        public Engine(bool start) { Documents = new Documents(this); }
        public Documents Documents { get; private set; }
        public List<EngineMessage> Messages { get; } = new List<EngineMessage>();
        /// <summary>
        /// Dispose does nothing in this stub, whereas the real Engine shuts down its print engine.
        /// </summary>
        public void Dispose() {}
    }

    public class Documents {
        readonly Engine engine;
        internal Documents(Engine engine) { this.engine = engine; }
        public Document Open(string path) { return new Document(engine, File.ReadAllLines(path)); }
    }

    public class SubString {
        public string Name { get; internal set; }
        public string Value { get; set; }
    }

    public class PrintSetup {
        public string PrinterName { get; set; } = "";
        public int Copies { get; set; } = 1;
    }

    public class Document {
        readonly Engine engine;
        readonly string[] lines;
        readonly SubString[] byLine;

        internal Document(Engine engine, string[] lines) {
            this.engine = engine;
            this.lines = lines;
            byLine = new SubString[lines.Length];
            for (int i = 0; i < lines.Length; i++) {
                int eq = lines[i].IndexOf('=');
                if (eq <= 0) continue;
                byLine[i] = new SubString { Name = lines[i].Substring(0, eq).Trim(), Value = lines[i].Substring(eq + 1) };
                SubStrings.Add(byLine[i]);
            }
        }

        public List<SubString> SubStrings { get; } = new List<SubString>();
        public PrintSetup PrintSetup { get; } = new PrintSetup();

        public Result Print() {
            var label = new StringBuilder();
            for (int i = 0; i < lines.Length; i++)
                label.AppendLine(byLine[i] == null ? lines[i] : byLine[i].Name + "=" + byLine[i].Value);

            var args = "-n " + PrintSetup.Copies;
            if (!string.IsNullOrEmpty(PrintSetup.PrinterName)) args += " -d \"" + PrintSetup.PrinterName + "\"";
            var psi = new ProcessStartInfo("lp", args) {
                UseShellExecute = false, RedirectStandardInput = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (var lp = Process.Start(psi)) {
                lp.StandardInput.Write(label.ToString());
                lp.StandardInput.Close();
                var stderr = lp.StandardError.ReadToEndAsync();
                var answer = lp.StandardOutput.ReadToEnd() + "\n" + stderr.Result;
                lp.WaitForExit();
                foreach (var line in answer.Split('\n'))
                    if (line.Trim().Length > 0) engine.Messages.Add(new EngineMessage { Message = line.Trim() });
                return lp.ExitCode == 0 ? Result.Success : Result.Failure;
            }
        }

        /// <summary>
        /// Close ignores its options and does nothing, whereas the real Document closes the open
        /// format in the engine.
        /// </summary>
        public void Close(SaveOptions options) {}
    }
}
