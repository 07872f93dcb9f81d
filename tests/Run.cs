using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

// The tests share the virtual serial ports, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // One process of the tests: a program or a stand-in, started the way the README says, with what
    // it prints collected and a pipe to type into.
    sealed class Run : IDisposable
    {
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        static readonly string Bin = Path.GetRelativePath(Path.Combine(Root, "tests"), AppContext.BaseDirectory);

        readonly Process process;
        readonly StringBuilder output = new StringBuilder();
        int mark;

        Run(params string[] command)
        {
            var start = new ProcessStartInfo(command[0])
            {
                WorkingDirectory = Root,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            for (int i = 1; i < command.Length; i++) start.ArgumentList.Add(command[i]);
            start.Environment["SIMSTUB_PORT"] = "50391";
            process = Process.Start(start);
            Collect(process.StandardOutput);
            Collect(process.StandardError);
        }

        public static Run Sim() => new Run("dotnet", Dll("stubs/Sim/", "Sim")).Wait("listening");
        public static Run Board(int port, string kind) => new Run("bash", "stubs/board.sh", port.ToString(), kind).Wait("board on");
        public static Run TrimBridge() => new Run("bash", "stubs/ports.sh", "dotnet", Dll("src/TrimBridge/", "TrimBridge"));
        public static Run CaldaTra(string locale = "C") => new Run("bash", "stubs/ports.sh", "env", "LC_ALL=" + locale, "dotnet", Dll("src/CaldaTra/", "CaldaTra"));

        // A port whose board stays silent: the cable's other end is left unread.
        public static Run Silent(int port)
        {
            var run = new Run("socat", "pty,raw,echo=0,link=/dev/ttyACM" + port, "pty,raw,echo=0,link=/tmp/calmenix-silent" + port);
            while (!File.Exists("/dev/ttyACM" + port)) Thread.Sleep(50);
            return run;
        }

        static string Dll(string folder, string name) => folder + Bin + "/" + name + ".dll";

        void Collect(StreamReader reader)
        {
            new Thread(() =>
            {
                var buffer = new char[4096];
                int n;
                while ((n = reader.Read(buffer, 0, buffer.Length)) > 0)
                    lock (output) output.Append(buffer, 0, n);
            }) { IsBackground = true }.Start();
        }

        public string Text { get { lock (output) return output.ToString(); } }

        // Waits for the text to be printed after what the last wait found.
        public Run Wait(string text, int seconds = 20)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                int at = Text.IndexOf(text, mark, StringComparison.Ordinal);
                if (at >= 0) { mark = at + text.Length; return this; }
                Thread.Sleep(50);
            }
            string all = Text;
            throw new Xunit.Sdk.XunitException("Not printed: " + text + "\n--- after:\n" + all.Substring(Math.Max(mark, all.Length - 3000)));
        }

        public int Count(string text, int from = 0)
        {
            string all = Text;
            int count = 0;
            for (int at = all.IndexOf(text, from, StringComparison.Ordinal); at >= 0; at = all.IndexOf(text, at + 1, StringComparison.Ordinal))
                count++;
            return count;
        }

        public void Type(string line)
        {
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        public bool Exits() => process.WaitForExit(5000);

        // Ends the process and its children gently first, so that socat removes its port link.
        public void Dispose()
        {
            Process.Start("sh", "-c \"pkill -TERM -P " + process.Id + "; kill -TERM " + process.Id + "\"").WaitForExit();
            if (!process.WaitForExit(3000)) process.Kill(true);
            process.WaitForExit();
        }
    }
}
