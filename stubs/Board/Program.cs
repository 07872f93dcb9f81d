// Stand-in for the serial boards (devices): plays the board side of the line protocol on the peer end
// of a virtual null-modem cable (see stubs/board.sh). Usage: Board <trim|elev|flaps> <peer path>.
// It prints every line it receives. trim answers the hello line and sends ENC=UP / ENC=DOWN for a
// typed up / down; elev sends its banner about every half second and answers PING with PONG; flaps
// answers PING with PONG FLAPS and sends FLAPSIDX=<n> for a typed lever position n.
using System;
using System.IO;
using System.Threading;

namespace Board
{
    internal static class Program
    {
        private const string BANNER = "CALMENIX";

        private static string kind;
        private static StreamWriter port;

        private static void Main(string[] args)
        {
            kind = args[0];
            port = new StreamWriter(new FileStream(args[1], FileMode.Open, FileAccess.Write)) { AutoFlush = true, NewLine = "\n" };
            var input = new StreamReader(new FileStream(args[1], FileMode.Open, FileAccess.Read));
            Console.WriteLine("[Board] " + kind + " board on " + args[1]);

            new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null) Receive(line.Trim());
            }) { IsBackground = true }.Start();

            if (kind == "elev")
                new Thread(() => { while (true) { Send(BANNER + " ELEV"); Thread.Sleep(500); } }) { IsBackground = true }.Start();

            string typed;
            while ((typed = Console.ReadLine()) != null)
            {
                typed = typed.Trim();
                int n;
                if (kind == "trim" && (typed == "up" || typed == "down")) Send("ENC=" + typed.ToUpperInvariant());
                else if (kind == "flaps" && int.TryParse(typed, out n)) Send("FLAPSIDX=" + n);
                else if (typed == "quit") return;
                else Console.WriteLine("[Board] Unknown command: " + typed);
            }
            Thread.Sleep(Timeout.Infinite);
        }

        private static void Receive(string line)
        {
            if (line.Length == 0) return;
            Console.WriteLine("[Board] RX " + line);
            // The hello line names the banner word, which the trim board's answer starts with.
            if (kind == "trim" && line.StartsWith("HELLO ")) Send(line.Substring(6) + " TRIM");
            else if (kind == "elev" && line == "PING") Send("PONG");
            else if (kind == "flaps" && line == "PING") Send("PONG FLAPS");
        }

        private static void Send(string line)
        {
            lock (port) port.WriteLine(line);
        }
    }
}
