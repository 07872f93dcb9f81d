/*
 * Bridges a flight simulator, reached through SimConnect, to two serial devices: one shows
 * elevator trim and one is a flaps unit. The main thread holds the SimConnect session and polls it
 * every 40 ms. In the same loop it pushes the latest trim and flaps values to whichever ports are
 * connected. While the sim is connected, two background threads search for a missing device by
 * probing each serial port for an identifying line. A found flaps unit also gets a reader thread,
 * which turns its lever-index lines into FLAPS_SET events. Threads share static fields guarded by
 * _elevLock, _flapsLock and _probing, and both serial links are dropped whenever the sim connects
 * or quits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Microsoft.FlightSimulator.SimConnect;

namespace CaldaTra
{
    /// <summary>
    /// These enum values are the IDs that tie SimConnect definitions, requests, events and groups
    /// together. OnSimData tells the two data streams apart by request ID.
    /// </summary>
    enum DEFINITIONS { TrimStruct = 0, FlapsStruct = 1 }
    enum REQUESTS    { TrimPoll   = 0, FlapsPoll  = 1 }
    enum EVENTS      { SetFlaps   = 0 }
    enum GROUPS      { Flaps      = 0 }

    /// <summary>
    /// Sequential, packed layout lets RegisterDataDefineStruct map the single FLOAT32 of the trim
    /// definition straight onto this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct TrimData  { public float trimRad; }
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct FlapsData { public float flapsPct; }

    class Program
    {
        /// <summary>
        /// OnSimData clamps trim to this range, so -0.13 rad maps to -1 and +0.13 rad maps to +1 on
        /// the normalized scale.
        /// </summary>
        const float RAD_MIN = -0.13f, RAD_MAX = 0.13f;
        const int   BAUD = 115200;

        /// <summary>
        /// Period of the main loop. Each pass receives SimConnect messages and may send one line to
        /// each device, so updates go out at most about 25 times per second.
        /// </summary>
        const int SEND_INTERVAL_MS  = 40;
        /// <summary>
        /// Serves as the resend interval for unchanged values and as the sleep of the detection
        /// loops while they wait.
        /// </summary>
        const int KEEPALIVE_MS      = 500;
        /// <summary>
        /// How long a probe keeps reading lines from one port before moving to the next.
        /// </summary>
        const int BANNER_WAIT_MS    = 1200;
        /// <summary>
        /// Pause after opening a port with DTR and RTS raised, before buffers are discarded and
        /// reading starts.
        /// </summary>
        const int BOOT_WAIT_ELEV_MS = 1200;
        const int BOOT_WAIT_FLAPS_MS = 1800;
        const bool QUIET_MODE           = true;
        const bool SHOW_CONNECTED_ONLY  = true;
        /// <summary>
        /// Sleep between full rescans when no port answered.
        /// </summary>
        const int  RESCAN_DELAY_MS      = 3000;

        const uint WM_USER_SIMCONNECT = 0x0402;

        // ── Elevator state ────────────────────────────────────────────────
        static readonly object _elevLock   = new object();
        /// <summary>
        /// Guards _spFlaps together with _flapsOk and the failure counters, so the port object and
        /// its flag change as a pair.
        /// </summary>
        static readonly object _flapsLock  = new object();
        /// <summary>
        /// Serializes console output across threads, so the carriage-return trim bar and the status
        /// blocks never interleave mid-line.
        /// </summary>
        static readonly object _consoleLock = new object();
        // Ports that a probe in ProbeAllPorts has open at this moment.
        static readonly HashSet<string> _probing = new HashSet<string>();

        /// <summary>
        /// Read without a lock by the ticks, the loops and the flaps reader, so it is volatile.
        /// </summary>
        static volatile bool  _elevOk     = false;
        static SerialPort     _spElev     = null;
        /// <summary>
        /// Starts at float.MaxValue so the first tick always sees a difference of at least 0.01 and
        /// sends.
        /// </summary>
        static float          _lastSentNorm = float.MaxValue;
        /// <summary>
        /// Clock time of the last keepalive send, measured on _clock.
        /// </summary>
        static long           _lastKeepMs   = 0;
        /// <summary>
        /// Latest normalized trim in [-1, 1]. OnSimData writes it during ReceiveMessage, and
        /// ElevSerialTick reads it right after on the same thread.
        /// </summary>
        static float          _lastNorm     = 0f;
        static float          _lastRad      = 0f;
        /// <summary>
        /// Counts consecutive write failures; a successful write resets it, and three in a row drop
        /// the port.
        /// </summary>
        static int _elevWriteFailCount   = 0;
        static bool _elevScanAnnounced   = false;

        // ── Flaps state ───────────────────────────────────────────────────
        static volatile bool  _flapsOk    = false;
        static SerialPort     _spFlaps    = null;
        /// <summary>
        /// Last lever index forwarded to the sim. -1 means none, so the next valid index is always
        /// sent.
        /// </summary>
        static int            _lastFlapsIdx = -1;
        /// <summary>
        /// Latest sim flaps position in percent, clamped to 0–100.
        /// </summary>
        static float          _lastFlapsPct = 0f;
        /// <summary>
        /// Starts at -1 so the first value, even 0, differs by at least 0.5 and is sent.
        /// </summary>
        static float          _lastSentFlapsPct = -1f;
        static long           _lastKeepFlapsMs  = 0;
        /// <summary>
        /// True only once the FLAPS_SET mapping and group setup all succeeded; SetFlaps transmits
        /// nothing until then.
        /// </summary>
        static bool           _flapsGroupSetup  = false;
        static int _flapsWriteFailCount   = 0;
        static bool _flapsScanAnnounced   = false;

        // ── SimConnect ────────────────────────────────────────────────────
        static SimConnect     _sc       = null;
        /// <summary>
        /// Set by OnRecvOpen; the detection loops do not scan ports until it is true.
        /// </summary>
        static volatile bool  _simOk    = false;
        /// <summary>
        /// Monotonic millisecond clock used for keepalive timing and for probe read windows.
        /// </summary>
        static readonly Stopwatch _clock = Stopwatch.StartNew();

        static void Main(string[] args)
        {
            Console.Title = "CalmeNix Sim";

            SafeWriteLine("==============================================");
            SafeWriteLine("  CalmeNix Sim");
            SafeWriteLine("  Hardware Detection Console");
            SafeWriteLine("  MSFS SimConnect");
            SafeWriteLine("  www.CalmeNix.com");
            SafeWriteLine("==============================================");
            SafeWriteLine("");

            // Elevator serial thread
            var elevThread = new Thread(ElevSerialLoop) { IsBackground = true };
            // This thread only finds the device; the actual sends happen in ElevSerialTick on the
            // main thread.
            elevThread.Start();

            // Flaps serial thread
            var flapsThread = new Thread(FlapsSerialLoop) { IsBackground = true };
            // Like the elevator thread, this one only detects; it also starts a reader thread for
            // each unit it finds.
            flapsThread.Start();

            // SimConnect on main thread
            SimConnectLoop();
        }

        // ── SimConnect ────────────────────────────────────────────────────
        static void SimConnectLoop()
        {
            // Connects when there is no session, then pumps messages until the session ends or
            // throws, waits 2 s and starts over.
            while (true)
            {
                if (_sc == null)
                {
                    try
                    {
                        SafeWriteLine("[SimConnect] Connecting...");
                        // No window handle is passed, so messages are pulled by the ReceiveMessage
                        // calls in the pump loop below.
                        _sc = new SimConnect("CalmeNixSim", IntPtr.Zero, WM_USER_SIMCONNECT, null, 0);
                        _sc.OnRecvOpen         += OnRecvOpen;
                        _sc.OnRecvQuit         += OnRecvQuit;
                        _sc.OnRecvException    += OnRecvException;
                        _sc.OnRecvSimobjectData += OnSimData;

                        // Elevator trim
                        _sc.AddToDataDefinition(DEFINITIONS.TrimStruct,
                            "ELEVATOR TRIM POSITION", "radians",
                            SIMCONNECT_DATATYPE.FLOAT32, 0f,
                            SimConnect.SIMCONNECT_UNUSED);
                        // Registration follows the definition and precedes the request, so
                        // recv.dwData[0] can be cast to TrimData in OnSimData.
                        _sc.RegisterDataDefineStruct<TrimData>(DEFINITIONS.TrimStruct);
                        // Trim arrives every simulation frame. OnSimData only keeps the newest
                        // value, and the serial tick decides what to send.
                        _sc.RequestDataOnSimObject(REQUESTS.TrimPoll,
                            DEFINITIONS.TrimStruct,
                            SimConnect.SIMCONNECT_OBJECT_ID_USER,
                            SIMCONNECT_PERIOD.SIM_FRAME,
                            SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
                            0, 0, 0);

                        // Flaps position
                        _sc.AddToDataDefinition(DEFINITIONS.FlapsStruct,
                            "TRAILING EDGE FLAPS LEFT PERCENT", "percent over 100",
                            SIMCONNECT_DATATYPE.FLOAT32, 0f,
                            SimConnect.SIMCONNECT_UNUSED);
                        // The "percent over 100" unit yields 0..1, which OnSimData scales to
                        // 0..100.
                        _sc.RegisterDataDefineStruct<FlapsData>(DEFINITIONS.FlapsStruct);
                        _sc.RequestDataOnSimObject(REQUESTS.FlapsPoll,
                            DEFINITIONS.FlapsStruct,
                            SimConnect.SIMCONNECT_OBJECT_ID_USER,
                            SIMCONNECT_PERIOD.SIM_FRAME,
                            SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
                            0, 0, 0);

                        // Flaps control
                        _sc.MapClientEventToSimEvent(EVENTS.SetFlaps, "FLAPS_SET");
                        _sc.AddClientEventToNotificationGroup(GROUPS.Flaps, EVENTS.SetFlaps, false);
                        // The group gets the highest priority, matching the GROUPID_IS_PRIORITY
                        // flag used when SetFlaps transmits.
                        _sc.SetNotificationGroupPriority(GROUPS.Flaps,
                            SimConnect.SIMCONNECT_GROUP_PRIORITY_HIGHEST);
                        // Set only after every setup call returned, so a failure anywhere above
                        // leaves it false.
                        _flapsGroupSetup = true;
                    }
                    catch (Exception e)
                    {
                        SafeWriteLine("[SimConnect] Not ready: " + e.Message);
                        // Disposes a half-built session so the next attempt starts from a fresh
                        // object.
                        try { if (_sc != null) _sc.Dispose(); } catch { }
                        _sc = null;
                        _flapsGroupSetup = false;
                        // Retries every 2 s until the sim accepts the connection.
                        Thread.Sleep(2000);
                        continue;
                    }
                }

                try
                {
                    // Ends when OnRecvQuit nulls _sc from inside ReceiveMessage, or when
                    // ReceiveMessage throws.
                    while (_sc != null)
                    {
                        _sc.ReceiveMessage();
                        // Serial sends run right after messages are processed, so they use the
                        // values OnSimData just stored.
                        ElevSerialTick();
                        FlapsSerialTick();
                        Thread.Sleep(SEND_INTERVAL_MS);
                    }
                }
                catch (Exception e)
                {
                    SafeWriteLine("");
                    SafeWriteLine("[SimConnect] Lost: " + e.Message);
                    try { if (_sc != null) _sc.Dispose(); } catch { }
                    _sc = null;
                    _simOk = false;
                    _flapsGroupSetup = false;
                }

                // Runs after a quit or a loss, before the next connection attempt.
                Thread.Sleep(2000);
            }
        }

        static void OnRecvOpen(SimConnect s, SIMCONNECT_RECV_OPEN data)
        {
            // Setting this unblocks both detection loops. DropSerial forces both devices to be
            // found again for every new session.
            _simOk = true;
            SafeWriteLine("[SimConnect] Connected to: " + data.szApplicationName);
            DropSerial();
            PrintStatus();
        }

        static void OnRecvQuit(SimConnect s, SIMCONNECT_RECV data)
        {
            SafeWriteLine("");
            SafeWriteLine("[SimConnect] MSFS closed.");
            _simOk = false;
            try { if (_sc != null) _sc.Dispose(); } catch { }
            _sc = null;
            _flapsGroupSetup = false;
            DropSerial();
            PrintStatus();
        }

        static void OnRecvException(SimConnect s, SIMCONNECT_RECV_EXCEPTION data)
        {
            SafeWriteLine("");
            // Only logs the SimConnect exception code; the session is kept.
            SafeWriteLine("[SimConnect] Exception: " + data.dwException);
        }

        static void OnSimData(SimConnect s, SIMCONNECT_RECV_SIMOBJECT_DATA recv)
        {
            if (recv.dwRequestID == (uint)REQUESTS.TrimPoll)
            {
                // The data arrives as objects in dwData and is unboxed into the registered struct.
                TrimData d   = (TrimData)recv.dwData[0];
                float raw    = d.trimRad;
                // Worked example: raw 0 gives frac 0.5 and norm 0. Raw 0.065 gives frac 0.75 and
                // norm 0.5. Raw 0.2 gives frac about 1.27, which clamps to 1, so norm is 1.
                double frac  = (raw - RAD_MIN) / (RAD_MAX - RAD_MIN);
                if (frac < 0.0) frac = 0.0;
                if (frac > 1.0) frac = 1.0;
                _lastRad  = raw;
                _lastNorm = (float)(frac * 2.0 - 1.0);
                PrintTrimBar(_lastNorm, _lastRad);
            }
            else if (recv.dwRequestID == (uint)REQUESTS.FlapsPoll)
            {
                FlapsData fd = (FlapsData)recv.dwData[0];
                // Example: a sim value of 0.25 becomes 25 percent.
                float raw    = fd.flapsPct * 100f;
                if (raw < 0f)   raw = 0f;
                if (raw > 100f) raw = 100f;
                _lastFlapsPct = raw;
            }
        }

        // ── Drop serial ───────────────────────────────────────────────────
        static void DropSerial()
        {
            // Each device resets under its own lock and its port is closed. The detection loops
            // then rescan once _simOk is true, and the flaps reader exits because _flapsOk is
            // false.
            lock (_elevLock)
            {
                _elevOk = false;
                _elevWriteFailCount = 0;
                _elevScanAnnounced = false;
                try { if (_spElev != null) _spElev.Close(); } catch { }
                _spElev = null;
            }
            lock (_flapsLock)
            {
                _flapsOk = false;
                _flapsWriteFailCount = 0;
                _flapsScanAnnounced = false;
                try { if (_spFlaps != null) _spFlaps.Close(); } catch { }
                _spFlaps = null;
            }
        }

        // ── Elevator serial loop ──────────────────────────────────────────
        static void ElevSerialLoop()
        {
            while (true)
            {
                // When the device is connected, the loop just sleeps; only a dropped link sends it
                // back to detection.
                if (!_elevOk)
                {
                    if (!_simOk)
                    {
                        Thread.Sleep(KEEPALIVE_MS);
                        continue;
                    }
                    // Blocks for up to a few seconds per port while probing.
                    SerialPort sp = AutoDetect("ELEV");
                    if (sp != null)
                    {
                        // Port and flag are published together under the lock, so ProbeAllPorts
                        // and ElevSerialTick never see the flag set with a stale port.
                        lock (_elevLock)
                        {
                            _spElev  = sp;
                            _elevOk  = true;
                            _elevWriteFailCount = 0;
                            _elevScanAnnounced  = false;
                        }
                        SafeWriteLine("[Elev] Connected on " + sp.PortName);
                        PrintStatus();
                    }
                    else
                    {
                        Thread.Sleep(RESCAN_DELAY_MS);
                    }
                }
                else
                {
                    Thread.Sleep(KEEPALIVE_MS);
                }
            }
        }

        // ── Flaps serial loop ─────────────────────────────────────────────
        static void FlapsSerialLoop()
        {
            while (true)
            {
                if (!_flapsOk)
                {
                    if (!_simOk)
                    {
                        Thread.Sleep(KEEPALIVE_MS);
                        continue;
                    }
                    // Probes with DTR and RTS raised and a 1.8 s boot wait, as chosen in
                    // AutoDetect.
                    SerialPort sp = AutoDetect("FLAPS");
                    if (sp != null)
                    {
                        lock (_flapsLock)
                        {
                            _spFlaps         = sp;
                            _flapsOk         = true;
                            _flapsWriteFailCount = 0;
                            _flapsScanAnnounced  = false;
                            // Cleared for each unit found, so its lever position goes to the sim
                            // again after a reconnect, even when unchanged.
                            _lastFlapsIdx        = -1;
                        }
                        SafeWriteLine("[Flaps] Connected on " + sp.PortName);
                        // Each found unit gets its own reader bound to that port object. The
                        // reader ends when _flapsOk goes false or the port closes, and the next
                        // detection starts a fresh one.
                        var rt = new Thread(() => FlapsReadLoop(sp)) { IsBackground = true };
                        rt.Start();
                        PrintStatus();
                    }
                    else
                    {
                        Thread.Sleep(RESCAN_DELAY_MS);
                    }
                }
                else
                {
                    Thread.Sleep(KEEPALIVE_MS);
                }
            }
        }

        static void FlapsReadLoop(SerialPort port)
        {
            // Also stops when another thread drops the flaps link, even though this port object
            // stays in hand.
            while (_flapsOk && port != null && port.IsOpen)
            {
                try
                {
                    // The probe set ReadTimeout to 150 ms, so a TimeoutException is just an idle
                    // period and the loop goes on.
                    string line = port.ReadLine().Trim();
                    if (line.StartsWith("FLAPSIDX=",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        int idx;
                        // Substring(9) strips the nine-character "FLAPSIDX=" prefix; "FLAPSIDX=2"
                        // gives 2. Only a changed index is forwarded, so repeated lines do not
                        // resend the event.
                        if (int.TryParse(line.Substring(9), out idx)
                            && idx != _lastFlapsIdx)
                        {
                            _lastFlapsIdx = idx;
                            SetFlaps(idx);
                        }
                    }
                }
                catch (TimeoutException) { }
                catch
                {
                    SafeWriteLine("");
                    SafeWriteLine("[Flaps] Port lost, reconnecting...");
                    lock (_flapsLock)
                    {
                        try { port.Close(); } catch { }
                        _spFlaps = null;
                        _flapsOk = false;
                        _flapsScanAnnounced = false;
                    }
                    PrintStatus();
                    break;
                }
            }
        }

        static void SetFlaps(int idx)
        {
            // Nothing is sent while there is no session, the sim is not open, or the event group
            // was not set up.
            if (_sc == null || !_simOk || !_flapsGroupSetup) return;
            try
            {
                // Worked example: index 0 gives 0, index 1 gives 8191 and index 2 gives 16382.
                uint val = (uint)(idx * 8191);
                _sc.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER,
                    EVENTS.SetFlaps, val,
                    GROUPS.Flaps,
                    SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY);
            }
            catch (Exception e)
            {
                SafeWriteLine("");
                SafeWriteLine("[Flaps] SimConnect error: " + e.Message);
            }
        }

        // ── Auto-detect port ──────────────────────────────────────────────
        static SerialPort AutoDetect(string keyword)
        {
            // An empty port list returns null at once, and the caller sleeps RESCAN_DELAY_MS
            // before trying again.
            string[] names = SerialPort.GetPortNames();
            if (names.Length == 0) return null;

            // The flaps unit gets only the DTR pass with a boot wait.
            if (keyword.Equals("FLAPS", StringComparison.OrdinalIgnoreCase))
            {
                return ProbeAllPorts(names, keyword, true, BOOT_WAIT_FLAPS_MS);
            }

            // The elevator is tried first without DTR, RTS or a wait, then again with them if no
            // port answered.
            SerialPort found = ProbeAllPorts(names, keyword, false, 0);
            if (found != null) return found;

            return ProbeAllPorts(names, keyword, true, BOOT_WAIT_ELEV_MS);
        }

        static SerialPort ProbeAllPorts(string[] ports, string keyword,
                                         bool dtr, int bootWait)
        {
            // Ports held by either connected device are skipped, so one loop does not reopen the
            // other's port.
            foreach (string name in ports)
            {
                lock (_elevLock)
                {
                    if (_elevOk && _spElev != null && _spElev.PortName == name)
                        continue;
                }
                lock (_flapsLock)
                {
                    if (_flapsOk && _spFlaps != null && _spFlaps.PortName == name)
                        continue;
                }
                // A port that the other loop is probing at this moment is skipped as well. Both
                // probes can open a port at the same instant, and closing one handle lifts the
                // port's exclusive lock, so the elevator probe could go on reading the flaps unit's
                // lines.
                lock (_probing)
                {
                    // Add returns false when the other loop already holds this name, so the port
                    // is passed over in this scan.
                    if (!_probing.Add(name)) continue;
                }

                SerialPort sp = null;
                try
                {
                    sp          = new SerialPort(name, BAUD);
                    sp.NewLine  = "\n";
                    // DTR and RTS follow the same flag.
                    sp.DtrEnable = dtr;
                    sp.RtsEnable = dtr;
                    sp.ReadTimeout  = 150;
                    sp.WriteTimeout = 500;
                    sp.Open();

                    if (bootWait > 0) Thread.Sleep(bootWait);
                    // Drops bytes that arrived before and during the wait, so only lines read from
                    // here on are matched.
                    try { sp.DiscardInBuffer(); sp.DiscardOutBuffer(); }
                    catch { }

                    if (keyword.Equals("FLAPS", StringComparison.OrdinalIgnoreCase))
                    {
                        // The flaps probe sends PING; the elevator probe only listens.
                        try { sp.WriteLine("PING"); } catch { }
                    }

                    long t0 = _clock.ElapsedMilliseconds;
                    // With a 150 ms read timeout, the 1.2 s window allows roughly eight read
                    // attempts.
                    while (_clock.ElapsedMilliseconds - t0 < BANNER_WAIT_MS)
                    {
                        string l = null;
                        try
                        {
                            l = sp.ReadLine().Trim();
                        }
                        catch (TimeoutException)
                        {
                            // Each silent timeout resends PING to the flaps unit.
                            if (keyword.Equals("FLAPS", StringComparison.OrdinalIgnoreCase))
                            {
                                try { sp.WriteLine("PING"); } catch { }
                            }
                            continue;
                        }
                        catch
                        {
                            // Any other read error abandons this port.
                            break;
                        }

                        if (l.Length == 0) continue;
                        bool hasCalmeNix = l.IndexOf("CALMENIX", StringComparison.OrdinalIgnoreCase) >= 0;
                        bool hasKeyword  = l.IndexOf(keyword,   StringComparison.OrdinalIgnoreCase) >= 0;

                        // A line containing both CALMENIX and the keyword is a direct match for the
                        // unit being looked for.
                        if (hasCalmeNix && hasKeyword) return sp;

                        if (keyword.Equals("FLAPS", StringComparison.OrdinalIgnoreCase))
                        {
                            // A lever line or a "PONG FLAPS" reply identifies the flaps unit. A
                            // bare "PONG" might come from another unit, so reading continues.
                            if (l.StartsWith("FLAPSIDX=", StringComparison.OrdinalIgnoreCase) ||
                                l.Equals("PONG FLAPS", StringComparison.OrdinalIgnoreCase))
                                return sp;
                            if (l.Equals("PONG", StringComparison.OrdinalIgnoreCase))
                                continue;
                        }

                        if (keyword.Equals("ELEV", StringComparison.OrdinalIgnoreCase))
                        {
                            // For the elevator, a bare "PONG" or any line containing "ELEV" is
                            // accepted.
                            if (l.Equals("PONG", StringComparison.OrdinalIgnoreCase) ||
                                l.IndexOf("ELEV", StringComparison.OrdinalIgnoreCase) >= 0)
                                return sp;
                        }

                        // A banner line without this keyword belongs to another unit, so the port
                        // is left early.
                        if (hasCalmeNix && !hasKeyword)
                            break;
                    }

                    // An unmatched port is closed here; a matched port was returned open, and the
                    // caller now owns it.
                    try { sp.Close(); } catch { }
                }
                catch
                {
                    try { if (sp != null) sp.Close(); } catch { }
                }
                finally
                {
                    // This also runs on the return paths, so the name leaves _probing once the
                    // caller holds the port.
                    lock (_probing) { _probing.Remove(name); }
                }
            }
            return null;
        }

        // ── Elevator send ─────────────────────────────────────────────────
        static void ElevSerialTick()
        {
            // The port is read under the lock, but the write happens outside it, so a slow write
            // does not block the detection loop.
            if (!_elevOk) return;
            SerialPort sp = null;
            lock (_elevLock) { sp = _spElev; }
            if (sp == null || !sp.IsOpen) return;

            long  now       = _clock.ElapsedMilliseconds;
            bool  keepAlive = (now - _lastKeepMs >= KEEPALIVE_MS);

            // Example: with 0.120 last sent and 0.125 now, the difference of 0.005 is below 0.01,
            // so nothing is sent until the keepalive interval passes.
            if (Math.Abs(_lastNorm - _lastSentNorm) >= 0.01f || keepAlive)
            {
                // A negative number already carries its own "-". So 0.5 sends "ELEVTRIM=+0.500"
                // and -0.25 sends "ELEVTRIM=-0.250".
                string sign = _lastNorm >= 0 ? "+" : "";
                string ln   = "ELEVTRIM=" + sign + _lastNorm.ToString("0.000", CultureInfo.InvariantCulture);

                if (SendSerial(sp, ln))
                {
                    _lastSentNorm = _lastNorm;
                    _elevWriteFailCount = 0;
                    // Only a keepalive send restarts the keepalive timer, so a keepalive still
                    // goes out every 500 ms while values are changing.
                    if (keepAlive) _lastKeepMs = now;
                }
                else
                {
                    // Track consecutive failures and reconnect if too many
                    _elevWriteFailCount++;
                    SafeWriteLine("");
                    SafeWriteLine("[Elev] Write failed (" + _elevWriteFailCount + ")");
                    // The third failure in a row drops the link, and ElevSerialLoop then searches
                    // again.
                    if (_elevWriteFailCount >= 3)
                    {
                        SafeWriteLine("[Elev] Too many write failures, reconnecting...");
                        lock (_elevLock)
                        {
                            // Closes the stream itself: on Linux, SerialPort.Close waits forever
                            // for the writes that timed out on a port whose device is gone.
                            try { if (_spElev != null) _spElev.BaseStream.Close(); }
                            catch { }
                            _spElev             = null;
                            _elevOk             = false;
                            _elevScanAnnounced  = false;
                        }
                        PrintStatus();
                    }
                }
            }
        }

        // ── Flaps send ────────────────────────────────────────────────────
        static void FlapsSerialTick()
        {
            if (!_flapsOk) return;
            SerialPort sp = null;
            lock (_flapsLock) { sp = _spFlaps; }
            if (sp == null || !sp.IsOpen) return;

            long  now       = _clock.ElapsedMilliseconds;
            bool  keepAlive = (now - _lastKeepFlapsMs >= KEEPALIVE_MS);

            // Changes under half a percent wait for the keepalive.
            bool  needSend = Math.Abs(_lastFlapsPct - _lastSentFlapsPct) >= 0.5f
                          || keepAlive;

            if (!needSend) return;

            // Example: 25 percent sends "FLAPS=25.0".
            string ln = "FLAPS=" + _lastFlapsPct.ToString("0.0", CultureInfo.InvariantCulture);

            if (SendSerial(sp, ln))
            {
                _lastSentFlapsPct = _lastFlapsPct;
                _flapsWriteFailCount = 0;
                if (keepAlive) _lastKeepFlapsMs = now;
            }
            else
            {
                // Track consecutive failures and reconnect if too many
                _flapsWriteFailCount++;
                SafeWriteLine("");
                SafeWriteLine("[Flaps] Write failed (" + _flapsWriteFailCount + ")");
                if (_flapsWriteFailCount >= 3)
                {
                    SafeWriteLine("[Flaps] Too many write failures, reconnecting...");
                    lock (_flapsLock)
                    {
                        // Clearing the port and flag also makes FlapsReadLoop leave its loop.
                        try { if (_spFlaps != null) _spFlaps.Close(); }
                        catch { }
                        _spFlaps            = null;
                        _flapsOk            = false;
                        _flapsScanAnnounced = false;
                    }
                    PrintStatus();
                }
            }
        }

        /// <summary>
        /// The probe set WriteTimeout to 500 ms, so a stalled write returns false after that time.
        /// </summary>
        static bool SendSerial(SerialPort sp, string line)
        {
            try
            {
                sp.WriteLine(line);
                return true;
            }
            catch
            {
                // Return false so caller can detect failure and reconnect
                return false;
            }
        }

        // ── Trim bar display ──────────────────────────────────────────────
        static void PrintTrimBar(float norm, float rad)
        {
            // Maps [-1, 1] to cells 0–10. A norm of -1 gives 0, 0 gives 5, and 0.5 gives 7.5,
            // which Math.Round rounds to 8. A norm of 0.3 gives 6.5, which rounds to 6.
            int pos = (int)Math.Round((norm + 1f) * 5f);
            if (pos < 0)  pos = 0;
            if (pos > 10) pos = 10;

            StringBuilder b = new StringBuilder();
            b.Append("DN [");
            for (int i = 0; i < 11; i++)
            {
                b.Append(i == pos ? "X" : "-");
                if (i < 10) b.Append(" ");
            }
            b.Append("] UP");

            string elevS  = _elevOk  ? "ELEV:OK"   : "ELEV:--";
            // The display reads the shared flaps fields without a lock.
            string flapsS = _flapsOk
                ? "FLAPS:" + _lastFlapsPct.ToString("0.0") + "% IDX:" + _lastFlapsIdx
                : "FLAPS:--";

            lock (_consoleLock)
            {
                // The leading carriage return redraws the bar in place on every frame. The
                // trailing spaces cover what is left of a longer previous line.
                Console.Write("\r" + b + "  " +
                    (rad >= 0f ? "+" : "") + rad.ToString("0.000") + " rad  " +
                    elevS + "  " + flapsS + "   ");
            }
        }

        // ── Status ────────────────────────────────────────────────────────
        static void PrintStatus()
        {
            lock (_consoleLock)
            {
                // The leading blank line moves the status block off the carriage-return line the
                // trim bar keeps redrawing.
                Console.WriteLine();
                Console.WriteLine("[Status] MSFS:  " + (_simOk ? "Connected" : "Waiting..."));
                if (_elevOk && _spElev != null)
                    Console.WriteLine("[Status] ELEV:  " + _spElev.PortName);
                if (_flapsOk && _spFlaps != null)
                    Console.WriteLine("[Status] FLAPS: " + _spFlaps.PortName);
                // Printed only when neither device is connected; a single connected device just
                // lists its port.
                if (!_elevOk && !_flapsOk)
                    Console.WriteLine("[Status] Hardware: None connected");
                Console.WriteLine();
            }
        }

        // Route plain Console.WriteLine calls through this helper
        // so they always acquire _consoleLock and cannot fire while
        // PrintTrimBar or PrintStatus is mid-write on a different thread.
        static void SafeWriteLine(string text)
        {
            lock (_consoleLock)
            {
                Console.WriteLine(text);
            }
        }
    }
}
