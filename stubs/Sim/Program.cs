// Stand-in for the flight simulator (a host program). It serves the client library stand-in
// (stubs/SimConnect) on 127.0.0.1 at the port in SIMSTUB_PORT (default 50300), any number of clients
// at once; holds the simulation variables that the programs read, streams them to every SIM_FRAME
// request about 30 times a second, and applies the events they send. Typed commands stand for what a
// pilot does in the simulator: trim <radians>, ap <0|1>, flaps <percent>, quit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Sim
{
    internal static class Program
    {
        private const string NAME = "Sim stand-in";
        private const double TRIM_STEP = 0.001;
        private const double TRIM_LIMIT = 1.0;
        private const uint FLAPS_SET_MAX = 16383;

        // Exception codes: the code, the request's send id and the index (from 1) of the parameter.
        private const int EXC_UNKNOWN_NAME = 1;
        private const int EXC_OUT_OF_RANGE = 2;

        private const string TRIM = "ELEVATOR TRIM POSITION";
        private const string AP = "AUTOPILOT MASTER";
        private const string FLAPS = "TRAILING EDGE FLAPS LEFT PERCENT";

        private static readonly Dictionary<string, double> Vars = new Dictionary<string, double>
        {
            [TRIM] = 0, [AP] = 0, [FLAPS] = 0
        };
        private static readonly string[] EventNames = { "ELEV_TRIM_UP", "ELEV_TRIM_DN", "FLAPS_SET" };

        private class Client
        {
            public StreamWriter Out;
            public readonly Dictionary<string, List<(string Name, string Type)>> Defines =
                new Dictionary<string, List<(string, string)>>();
            public readonly Dictionary<string, string> Requests = new Dictionary<string, string>();
            public readonly Dictionary<string, string> Events = new Dictionary<string, string>();
        }

        private static readonly List<Client> Clients = new List<Client>();

        private static void Main()
        {
            int port = int.Parse(Environment.GetEnvironmentVariable("SIMSTUB_PORT") ?? "50300");
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("[Sim] " + NAME + " listening on 127.0.0.1:" + port);
            new Thread(() => { while (true) Serve(listener.AcceptTcpClient()); }) { IsBackground = true }.Start();
            new Thread(Frames) { IsBackground = true }.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                double v = 0;
                bool number = w.Length == 2 && double.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v);
                lock (Clients)
                {
                    if (w.Length == 1 && w[0] == "quit")
                    {
                        foreach (Client c in Clients.ToArray()) Write(c, "QUIT");
                        Console.WriteLine("[Sim] Quit");
                        return;
                    }
                    if (number && w[0] == "trim") Vars[TRIM] = v;
                    else if (number && w[0] == "ap" && (v == 0 || v == 1)) Vars[AP] = v;
                    else if (number && w[0] == "flaps") Vars[FLAPS] = v / 100;
                    else Console.WriteLine("[Sim] Commands: trim <radians>, ap <0|1>, flaps <percent>, quit");
                }
            }
            Thread.Sleep(Timeout.Infinite);
        }

        private static void Serve(TcpClient tcp)
        {
            var c = new Client { Out = new StreamWriter(tcp.GetStream()) { AutoFlush = true, NewLine = "\n" } };
            new Thread(() =>
            {
                var reader = new StreamReader(tcp.GetStream());
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                        lock (Clients) Handle(c, line.Split('\t'));
                }
                catch (IOException) { }
                lock (Clients) Clients.Remove(c);
            }) { IsBackground = true }.Start();
        }

        // f[0] is the request's send id, f[1] what it asks.
        private static void Handle(Client c, string[] f)
        {
            // GROUP and PRIORITY requests have no case here, so they are ignored. The real
            // simulator applies notification groups and their priority.
            switch (f[1])
            {
                case "OPEN":
                    Clients.Add(c);
                    Console.WriteLine("[Sim] " + f[2] + " connected");
                    Write(c, "OPEN\t" + NAME);
                    break;
                // Only the name (f[3]) and the datatype (f[5]) are kept. The units in f[4] are
                // ignored, so each value goes out on the scale it is stored at, whereas the real
                // simulator converts it to the units named.
                case "ADD":
                    if (!Vars.ContainsKey(f[3])) { Write(c, "EXCEPTION\t" + EXC_UNKNOWN_NAME + "\t" + f[0] + "\t2"); break; }
                    if (!c.Defines.ContainsKey(f[2])) c.Defines[f[2]] = new List<(string, string)>();
                    c.Defines[f[2]].Add((f[3], f[5]));
                    break;
                case "REQUEST":
                    c.Requests[f[2]] = f[3];
                    break;
                case "MAP":
                    if (Array.IndexOf(EventNames, f[3]) < 0) { Write(c, "EXCEPTION\t" + EXC_UNKNOWN_NAME + "\t" + f[0] + "\t2"); break; }
                    c.Events[f[2]] = f[3];
                    break;
                case "EVENT":
                    string name;
                    if (!c.Events.TryGetValue(f[2], out name)) break;
                    uint data = uint.Parse(f[3]);
                    if (name == "FLAPS_SET")
                    {
                        if (data > FLAPS_SET_MAX) { Write(c, "EXCEPTION\t" + EXC_OUT_OF_RANGE + "\t" + f[0] + "\t3"); break; }
                        Vars[FLAPS] = (double)data / FLAPS_SET_MAX;
                        Console.WriteLine("[Sim] FLAPS_SET " + data + " flaps=" + Vars[FLAPS].ToString("0.0000", CultureInfo.InvariantCulture));
                        break;
                    }
                    double step = name == "ELEV_TRIM_UP" ? TRIM_STEP : -TRIM_STEP;
                    Vars[TRIM] = Math.Clamp(Vars[TRIM] + step, -TRIM_LIMIT, TRIM_LIMIT);
                    Console.WriteLine("[Sim] " + name + " trim=" + Vars[TRIM].ToString("0.000", CultureInfo.InvariantCulture));
                    break;
            }
        }

        // Each frame, every request gets its define's values in the datatypes asked.
        private static void Frames()
        {
            while (true)
            {
                // Every request is answered each 33 ms, whatever period it named. The real
                // simulator answers SIM_FRAME once per simulator frame, at whatever rate it runs.
                Thread.Sleep(33);
                lock (Clients)
                    foreach (Client c in Clients.ToArray())
                        foreach (var r in c.Requests)
                        {
                            if (!c.Defines.TryGetValue(r.Value, out var datums)) continue;
                            string line = "DATA\t" + r.Key + "\t" + r.Value;
                            foreach (var d in datums)
                                line += "\t" + (d.Type == "INT32"
                                    ? ((int)Math.Round(Vars[d.Name])).ToString(CultureInfo.InvariantCulture)
                                    : ((float)Vars[d.Name]).ToString("R", CultureInfo.InvariantCulture));
                            Write(c, line);
                        }
            }
        }

        private static void Write(Client c, string line)
        {
            try { c.Out.WriteLine(line); }
            catch (Exception) { Clients.Remove(c); }
        }
    }
}
