/*
 * Links a serial rotary-encoder board to the flight simulator's elevator trim through SimConnect.
 * At startup it probes COM ports for a board that answers a text handshake. It then retries until
 * SimConnect opens, registers a per-frame poll of trim position and autopilot master, and maps the
 * trim up/down events. Encoder lines arrive on the serial event thread and are queued; the main
 * loop pumps SimConnect messages, runs the queued nudges and sends keepalives. Sim data updates
 * the shared trim, autopilot and "external movement" state, which goes back to the board as NORM=,
 * AP= and EXT= lines.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.FlightSimulator.SimConnect;

namespace TrimBridge
{
    internal class Program
    {
        private enum DEFINITIONS { TrimStruct }
        private enum REQUESTS { TrimPoll }
        private enum EVENTS { TrimUp, TrimDn }
        private enum GROUPS { Main }

        /// <summary>
        /// Sequential layout with Pack = 1 keeps the field order matching the two
        /// AddToDataDefinition calls in Main, FLOAT32 trim then INT32 autopilot, so the cast in
        /// OnSimData lines up; reordering either side breaks it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TrimData
        {
            public float trimRad;
            public int apMaster;
        }

        private const int BAUD = 115200;
        /// <summary>
        /// SEND_INTERVAL_MS throttles NORM lines produced by per-frame sim data, while KEEPALIVE_MS
        /// resends the whole state even when nothing changed.
        /// </summary>
        private const int SEND_INTERVAL_MS = 25;
        private const int KEEPALIVE_MS     = 500;

        // Encoder click size. Type the new value into this console window and press Enter.
        // Smaller = slower/finer trim. Larger = faster trim.
        private static int clicksPerEncoderTick = 15;

        /// <summary>
        /// Trim radians in [RAD_MIN, RAD_MAX] map linearly onto -NORM_SCALE..+NORM_SCALE; anything
        /// outside is clamped to the ends.
        /// </summary>
        private const int   NORM_SCALE = 1000;
        private const float RAD_MIN    = -0.6f;
        private const float RAD_MAX    = 0.6f;

        private const bool REVERSE_MANUAL = false;

        /// <summary>
        /// Drives external-movement detection: the minimum change in normalized units between two
        /// consecutive sim samples, the window after a local nudge in which changes are ignored,
        /// and how long EXT stays 1 after the last detected change.
        /// </summary>
        private const int EXT_MIN_DELTA_NORM = 2;
        private const int EXT_LOCAL_SUPPRESS_MS = 150;
        private const int EXT_HOLD_MS = 250;

        /// <summary>
        /// Because this hold is longer than EXT_LOCAL_SUPPRESS_MS, in practice it decides how long
        /// after a nudge trim changes are still treated as local.
        /// </summary>
        private const int MANUAL_ACTIVITY_HOLD_MS = 700;

        private static readonly Stopwatch Clock = Stopwatch.StartNew();


        /// <summary>
        /// Serial events fire on another thread, so encoder work is queued here and drained on the
        /// main thread right after ReceiveMessage. As a result, SimConnect calls and OnSimData both
        /// run on that one thread.
        /// </summary>
        private static readonly ConcurrentQueue<Action> MainThreadQueue =
            new ConcurrentQueue<Action>();

        private static void Enqueue(Action a)
        {
            MainThreadQueue.Enqueue(a);
        }
        private static SimConnect sc;
        private static SerialPort sp;

        /// <summary>
        /// latestNorm is written by OnSimData and read by the keepalive; prevNormForExt holds the
        /// previous sample for the delta check.
        /// </summary>
        private static int   latestNorm     = 0;
        private static int   prevNormForExt = 0;
        private static long  lastSendMs     = 0;
        private static long  lastKeepMs     = 0;

        /// <summary>
        /// apOn is read on the serial thread to drop encoder input while the autopilot is engaged.
        /// </summary>
        private static volatile bool apOn       = false;
        private static volatile bool extActive  = false;
        private static long extUntilMs = 0;
        private static long lastLocalNudgeMs = 0;
        private static long manualActiveUntilMs = 0;
        private static float latestRad = 0;

        private static double ClampDouble(double v, double min, double max)
        {
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }

        private static int ClampInt(int v, int min, int max)
        {
            if (v < min) return min;
            if (v > max) return max;
            return v;
        }


        /// <summary>
        /// Example: 0.3 rad gives (0.3+0.6)/1.2 = 0.75, then (1.5-1)*1000 = 500; -0.6 gives -1000,
        /// and 1.0 clamps to 1 and gives 1000.
        /// </summary>
        private static int RadToNorm(float rad)
        {
            double n = (rad - RAD_MIN) / (RAD_MAX - RAD_MIN);
            n = ClampDouble(n, 0, 1);
            return (int)Math.Round((n * 2.0 - 1.0) * NORM_SCALE);
        }

        /// <summary>
        /// Does nothing when the port is null or closed and swallows write errors, so shutdown and
        /// keepalive paths can call it without guarding.
        /// </summary>
        private static void Send(string line)
        {
            try
            {
                if (sp != null && sp.IsOpen)
                    sp.WriteLine(line);
            }
            catch { }
        }

        /// <summary>
        /// Runs as a background thread. Blank lines are skipped, numbers are clamped to 1..50
        /// (typing 80 sets 50), and anything else gets a prompt.
        /// </summary>
        private static void ConsoleInputThread()
        {
            Console.WriteLine("[Input] Type trim sensitivity 1-50, then press Enter. Current = " + clicksPerEncoderTick);

            while (true)
            {
                try
                {
                    string s = Console.ReadLine();

                    if (string.IsNullOrWhiteSpace(s))
                        continue;

                    s = s.Trim();

                    int v;
                    if (int.TryParse(s, out v))
                    {
                        clicksPerEncoderTick = ClampInt(v, 1, 50);
                        Console.WriteLine("[Input] Trim sensitivity set to " + clicksPerEncoderTick);
                    }
                    else
                    {
                        Console.WriteLine("[Input] Type a number from 1 to 50.");
                    }
                }
                catch { }
            }
        }

        private static SerialPort AutoOpenSerial()
        {
            // Port names are de-duplicated case-insensitively and sorted, so probing order is
            // stable between runs.
            string[] ports = SerialPort.GetPortNames()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(p => p)
                .ToArray();

            if (ports.Length == 0)
            {
                Console.WriteLine("[Serial] No COM ports found.");
                return null;
            }

            Console.WriteLine("[Serial] Probing ports: " + string.Join(", ", ports));

            foreach (string port in ports)
            {
                SerialPort test = null;

                try
                {
                    // NewLine "\n" sets the line framing that ReadLine and WriteLine use with the
                    // board; the 250 ms read timeout bounds each ReadLine during the handshake.
                    test = new SerialPort(port, BAUD)
                    {
                        NewLine = "\n",
                        DtrEnable = true,
                        RtsEnable = true,
                        ReadTimeout = 250,
                        WriteTimeout = 500
                    };

                    test.Open();
                    Console.WriteLine("[Serial] Opened " + port);

                    // After the pause, anything already buffered in either direction is discarded
                    // so stale output is not taken as a handshake reply.
                    Thread.Sleep(1800);

                    try { test.DiscardInBuffer(); } catch { }
                    try { test.DiscardOutBuffer(); } catch { }

                    // Up to six handshake attempts, each listening for at most 500 ms. A read
                    // timeout ends that listen early, then a 150 ms pause precedes the next
                    // attempt. The first non-empty line with the expected prefix returns this
                    // still-open port.
                    for (int attempt = 0; attempt < 6; attempt++)
                    {
                        try { test.WriteLine("HELLO CALMENIX"); } catch { }

                        long start = Clock.ElapsedMilliseconds;

                        while (Clock.ElapsedMilliseconds - start < 500)
                        {
                            try
                            {
                                string line = test.ReadLine().Trim();

                                if (line.Length == 0)
                                    continue;

                                Console.WriteLine("[Serial] " + port + " RX: " + line);

                                if (line.StartsWith("CALMENIX", StringComparison.OrdinalIgnoreCase))
                                {
                                    Console.WriteLine("[Serial] Matched CalmeNix board on " + port);
                                    return test;
                                }
                            }
                            catch (TimeoutException)
                            {
                                break;
                            }
                        }

                        Thread.Sleep(150);
                    }

                    // A non-responding or failing port is closed before the next candidate is
                    // tried.
                    Console.WriteLine("[Serial] " + port + " did not respond to HELLO CALMENIX.");

                    try { test.Close(); } catch { }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[Serial] " + port + ": " + ex.Message);

                    try { test?.Close(); } catch { }
                }
            }

            Console.WriteLine("[Serial] No matching CalmeNix device found.");
            return null;
        }

        private static void Main()
        {
            Console.Title = "TrimBridge — MSFS CalmeNix Relative Manual Trim";
            // On an unhandled exception the board is told autopilot and external movement are off,
            // then the port and SimConnect are released.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                try { Send("AP=0"); } catch { }
                try { Send("EXT=0"); } catch { }
                try { sp?.Close(); } catch { }
                try { sc?.Dispose(); } catch { }
            };

            sp = AutoOpenSerial();
            if (sp == null)
            {
                Console.WriteLine("[Serial] No CalmeNix trim board found. Press Enter to exit...");
                Console.ReadLine();
                return;
            }
            // The data handler is attached only once a port has matched; the board then starts
            // from a zeroed state.
            sp.DataReceived += OnSerialData;
            Send("AP=0");
            Send("EXT=0");
            Send("NORM=0");

            // Retries every 1.5 s until construction and all registrations succeed; a failure
            // anywhere in setup starts over with a new SimConnect object.
            while (true)
            {
                try
                {
                    Console.WriteLine("[SimConnect] Connecting...");

                    sc = new SimConnect("TrimBridge", IntPtr.Zero, 0, null, 0);

                    sc.OnRecvOpen += (s, d) =>
                    {
                        Console.WriteLine("[SimConnect] " + d.szApplicationName);
                    };

                    sc.OnRecvQuit += (s, d) =>
                    {
                        Console.WriteLine("[SimConnect] Quit");
                        // The simulator closing ends the whole process.
                        Environment.Exit(0);
                    };

                    sc.OnRecvException += (s, e) =>
                    {
                        Console.WriteLine("[SimConnect] EXC " +
                            e.dwException + " sendID=" +
                            e.dwSendID + " index=" + e.dwIndex);
                    };

                    sc.OnRecvSimobjectData += OnSimData;

                    sc.AddToDataDefinition(
                        DEFINITIONS.TrimStruct,
                        "ELEVATOR TRIM POSITION",
                        "radians",
                        SIMCONNECT_DATATYPE.FLOAT32,
                        0,
                        SimConnect.SIMCONNECT_UNUSED);

                    sc.AddToDataDefinition(
                        DEFINITIONS.TrimStruct,
                        "AUTOPILOT MASTER",
                        "Bool",
                        SIMCONNECT_DATATYPE.INT32,
                        0,
                        SimConnect.SIMCONNECT_UNUSED);

                    sc.RegisterDataDefineStruct<TrimData>(DEFINITIONS.TrimStruct);

                    // Requests the struct every simulation frame for the user aircraft, which
                    // feeds OnSimData.
                    sc.RequestDataOnSimObject(
                        REQUESTS.TrimPoll,
                        DEFINITIONS.TrimStruct,
                        SimConnect.SIMCONNECT_OBJECT_ID_USER,
                        SIMCONNECT_PERIOD.SIM_FRAME,
                        SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
                        0,
                        0,
                        0);

                    sc.MapClientEventToSimEvent(EVENTS.TrimUp, "ELEV_TRIM_UP");
                    sc.MapClientEventToSimEvent(EVENTS.TrimDn, "ELEV_TRIM_DN");

                    // Both trim events join one group set to the highest priority, and that group
                    // is passed with each transmitted event.
                    sc.AddClientEventToNotificationGroup(GROUPS.Main, EVENTS.TrimUp, false);
                    sc.AddClientEventToNotificationGroup(GROUPS.Main, EVENTS.TrimDn, false);
                    sc.SetNotificationGroupPriority(
                        GROUPS.Main,
                        SimConnect.SIMCONNECT_GROUP_PRIORITY_HIGHEST);

                    Console.WriteLine("[SimConnect] Connected. Load a flight and move TRIM.");
                    break;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[SimConnect] Not ready: " + ex.Message);
                    Thread.Sleep(1500);
                }
            }

            // The keepalive timer starts only after SimConnect is connected.
            lastKeepMs = Clock.ElapsedMilliseconds;

            Console.WriteLine("Running. Ctrl+C to exit.");

            Thread inputThread = new Thread(ConsoleInputThread);
            inputThread.IsBackground = true;
            inputThread.Start();

            while (true)
            {
                // ReceiveMessage dispatches callbacks such as OnSimData on this thread; a failure
                // is logged and the loop keeps running.
                try { sc.ReceiveMessage(); }
                catch (Exception ex) { Console.WriteLine("[SimConnect] Receive failed: " + ex.Message); }

                // Serial events queue work here, and this main thread performs it.
                Action work;

                while (MainThreadQueue.TryDequeue(out work))
                {
                    work();
                }

                long now = Clock.ElapsedMilliseconds;

                if (now - lastKeepMs >= KEEPALIVE_MS)
                {
                    lastKeepMs = now;
                
                    Send("NORM=" + latestNorm);
                    Send("AP=" + (apOn ? "1" : "0"));
                    Send("EXT=" + (extActive ? "1" : "0"));
                }

                // Each new external sample pushes extUntilMs forward, so EXT=0 is sent only 250 ms
                // after the last one.
                if (extActive && now > extUntilMs)
                {
                    extActive = false;
                    Send("EXT=0");
                }

                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Runs on the serial event thread and reads every complete buffered line. While the
        /// autopilot is on, all lines are dropped. Only ENC=UP and ENC=DOWN act, and they are
        /// queued rather than run here.
        /// </summary>
        private static void OnSerialData(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                while (sp != null && sp.IsOpen && sp.BytesToRead > 0)
                {
                    string line = sp.ReadLine().Trim();

                    if (line.Length == 0)
                        continue;
                    if (apOn)
                        continue;
                    if (line.Equals("ENC=UP", StringComparison.OrdinalIgnoreCase))
                    {
                        Enqueue(() => NudgeTrim(+1));
                    }
                    else if (line.Equals("ENC=DOWN", StringComparison.OrdinalIgnoreCase))
                    {
                        Enqueue(() => NudgeTrim(-1));
                    }
                    else if (line.StartsWith("CALMENIX", StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine("[Board] " + line);
                    }
                }
            }
            catch { }
        }

       
        /// <summary>
        /// Timestamps are set before sending so the sim frames that reflect these clicks count as
        /// local, not external. Each encoder detent sends clicksPerEncoderTick events; at 15, one
        /// ENC=UP becomes 15 ELEV_TRIM_UP events. apOn is checked again because it may have changed
        /// since the line was queued.
        /// </summary>
        private static void NudgeTrim(int direction)
        {
            if (apOn)
                return;

            long now = Clock.ElapsedMilliseconds;

            lastLocalNudgeMs = now;
            manualActiveUntilMs = now + MANUAL_ACTIVITY_HOLD_MS;

            EVENTS ev = direction > 0 ? EVENTS.TrimUp : EVENTS.TrimDn;
            int clicks = ClampInt(clicksPerEncoderTick, 1, 50);

            try
            {
                for (int i = 0; i < clicks; i++)
                {
                    sc.TransmitClientEvent(
                        SimConnect.SIMCONNECT_OBJECT_ID_USER,
                        ev,
                        0,
                        GROUPS.Main,
                        SIMCONNECT_EVENT_FLAG.DEFAULT);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[SimConnect] Trim send failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Ignores replies to other requests; dwData[0] holds the struct registered in Main.
        /// </summary>
        private static void OnSimData(SimConnect s, SIMCONNECT_RECV_SIMOBJECT_DATA recv)
        {
            if (recv.dwRequestID != (uint)REQUESTS.TrimPoll)
                return;

            TrimData d = (TrimData)recv.dwData[0];

            latestRad = d.trimRad;

            bool apNow = d.apMaster != 0;
            // Only transitions are reported. Engaging the autopilot also clears EXT right away.
            if (apNow != apOn)
            {
                apOn = apNow;
                Send("AP=" + (apOn ? "1" : "0"));
                if (apOn && extActive)
                {
                    extActive = false;
                    Send("EXT=0");
                }
                Console.WriteLine("[AP] " + (apOn ? "ON" : "OFF"));
            }

            int norm = RadToNorm(d.trimRad);
            latestNorm = norm;

            long now = Clock.ElapsedMilliseconds;

            // Example: prevNormForExt 500, now 503, last nudge 1 s ago gives delta 3 ≥ 2 outside
            // both windows, so EXT=1 is sent once and held for 250 ms.
            if (!apOn)
            {
                int delta = Math.Abs(norm - prevNormForExt);

                bool recentLocalNudge =
                    now - lastLocalNudgeMs <= EXT_LOCAL_SUPPRESS_MS;

                bool stillInManualActivity =
                    now < manualActiveUntilMs;

                bool external =
                    !stillInManualActivity &&
                    !recentLocalNudge &&
                    delta >= EXT_MIN_DELTA_NORM;

                if (external)
                {
                    if (!extActive)
                        Send("EXT=1");

                    extActive = true;
                    extUntilMs = now + EXT_HOLD_MS;
                }
            }

            // Updated on every sample, including while the autopilot is on, so after disengaging
            // the delta compares consecutive frames.
            prevNormForExt = norm;

            // Limits NORM updates to at most one per 25 ms even though data arrives every frame.
            if (now - lastSendMs >= SEND_INTERVAL_MS)
            {
                lastSendMs = now;
                Send("NORM=" + norm);
            }
        }
    }
}
