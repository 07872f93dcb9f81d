// Stand-in for the flight simulator's client library (Microsoft.FlightSimulator.SimConnect), which
// ships only with the simulator's SDK for Windows. It holds only the members that TrimBridge and
// CaldaTra call, and talks to the simulator stand-in (stubs/Sim) over TCP on 127.0.0.1, at the port
// in SIMSTUB_PORT (default 50300). Every message is one line of tab-separated fields; a request
// starts with its send id, so the simulator can name it in an exception.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Microsoft.FlightSimulator.SimConnect
{
    public enum SIMCONNECT_DATATYPE { INT32, FLOAT32 }
    public enum SIMCONNECT_PERIOD { SIM_FRAME }
    public enum SIMCONNECT_DATA_REQUEST_FLAG { DEFAULT }
    public enum SIMCONNECT_EVENT_FLAG { DEFAULT, GROUPID_IS_PRIORITY }

    /// <summary>
    /// Unlike the real message classes, these have no dwSize, dwVersion or dwID fields.
    /// </summary>
    public class SIMCONNECT_RECV { }
    public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV { public string szApplicationName; }
    public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV { public uint dwException, dwSendID, dwIndex; }
    public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV { public uint dwRequestID; public object[] dwData; }

    public delegate void RecvHandler<T>(SimConnect sender, T data);

    public class SimConnect : IDisposable
    {
        public const uint SIMCONNECT_UNUSED = uint.MaxValue;
        public const uint SIMCONNECT_OBJECT_ID_USER = 0;
        public const uint SIMCONNECT_GROUP_PRIORITY_HIGHEST = 1;

        public event RecvHandler<SIMCONNECT_RECV_OPEN> OnRecvOpen;
        public event RecvHandler<SIMCONNECT_RECV> OnRecvQuit;
        public event RecvHandler<SIMCONNECT_RECV_EXCEPTION> OnRecvException;
        public event RecvHandler<SIMCONNECT_RECV_SIMOBJECT_DATA> OnRecvSimobjectData;

        readonly Socket socket;
        readonly Dictionary<uint, List<SIMCONNECT_DATATYPE>> datumTypes = new Dictionary<uint, List<SIMCONNECT_DATATYPE>>();
        readonly Dictionary<uint, Type> structTypes = new Dictionary<uint, Type>();
        readonly byte[] buffer = new byte[4096];
        string pending = "";
        uint lastSendId;
        bool closed;

        // Throws when the simulator is not listening.
        public SimConnect(string szName, IntPtr hWnd, uint UserEventWin32, WaitHandle hEventHandle, uint ConfigIndex)
        {
            string port = Environment.GetEnvironmentVariable("SIMSTUB_PORT") ?? "50300";
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // hWnd, UserEventWin32, hEventHandle and ConfigIndex are ignored. A simulator that is
            // not listening gives a SocketException here, where the real library throws a
            // COMException.
            socket.Connect("127.0.0.1", int.Parse(port));
            Send("OPEN", szName);
        }

        /// <summary>
        /// fEpsilon and DatumID are not sent and have no effect here. In the real library they
        /// serve change detection and tagged data.
        /// </summary>
        public void AddToDataDefinition(Enum DefineID, string DatumName, string UnitsName,
            SIMCONNECT_DATATYPE DatumType, float fEpsilon, uint DatumID)
        {
            uint define = Id(DefineID);
            if (!datumTypes.ContainsKey(define)) datumTypes[define] = new List<SIMCONNECT_DATATYPE>();
            datumTypes[define].Add(DatumType);
            Send("ADD", define, DatumName, UnitsName, DatumType);
        }

        public void RegisterDataDefineStruct<T>(Enum dwID)
        {
            structTypes[Id(dwID)] = typeof(T);
        }

        /// <summary>
        /// ObjectID, Flags, origin, interval and limit are dropped, although the real library uses
        /// them to choose which object is read and how often data comes.
        /// </summary>
        public void RequestDataOnSimObject(Enum RequestID, Enum DefineID, uint ObjectID, SIMCONNECT_PERIOD Period,
            SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit)
        {
            Send("REQUEST", Id(RequestID), Id(DefineID), Period);
        }

        public void MapClientEventToSimEvent(Enum EventID, string EventName)
        {
            Send("MAP", Id(EventID), EventName);
        }

        public void AddClientEventToNotificationGroup(Enum GroupID, Enum EventID, bool bMaskable)
        {
            Send("GROUP", Id(GroupID), Id(EventID), bMaskable);
        }

        public void SetNotificationGroupPriority(Enum GroupID, uint uPriority)
        {
            Send("PRIORITY", Id(GroupID), uPriority);
        }

        /// <summary>
        /// ObjectID, GroupID and Flags are dropped, so group priority has no effect here, unlike in
        /// the real library.
        /// </summary>
        public void TransmitClientEvent(uint ObjectID, Enum EventID, uint dwData, Enum GroupID, SIMCONNECT_EVENT_FLAG Flags)
        {
            Send("EVENT", Id(EventID), dwData);
        }

        // Handles every message waiting, without blocking. Throws once the connection is closed.
        public void ReceiveMessage()
        {
            if (closed) throw new IOException("The connection to the simulator is closed.");
            while (true)
            {
                int end;
                while ((end = pending.IndexOf('\n')) >= 0)
                {
                    string[] f = pending.Substring(0, end).Split('\t');
                    pending = pending.Substring(end + 1);
                    if (Dispatch(f)) { closed = true; return; }
                }
                if (!socket.Poll(0, SelectMode.SelectRead)) return;
                int n = socket.Receive(buffer);
                if (n == 0)
                {
                    closed = true;
                    throw new IOException("The simulator closed the connection.");
                }
                pending += Encoding.UTF8.GetString(buffer, 0, n);
            }
        }

        public void Dispose()
        {
            closed = true;
            socket.Close();
        }

        // Raises the event for one message; true when the simulator quits.
        bool Dispatch(string[] f)
        {
            switch (f[0])
            {
                case "OPEN":
                    OnRecvOpen?.Invoke(this, new SIMCONNECT_RECV_OPEN { szApplicationName = f[1] });
                    break;
                case "QUIT":
                    OnRecvQuit?.Invoke(this, new SIMCONNECT_RECV());
                    return true;
                case "EXCEPTION":
                    OnRecvException?.Invoke(this, new SIMCONNECT_RECV_EXCEPTION
                        { dwException = uint.Parse(f[1]), dwSendID = uint.Parse(f[2]), dwIndex = uint.Parse(f[3]) });
                    break;
                case "DATA":
                    // DATA <request> <define> <value>...: one 4-byte value a datum, in the order it was added.
                    uint define = uint.Parse(f[2]);
                    Type type = structTypes[define];
                    byte[] raw = new byte[Math.Max(4 * (f.Length - 3), Marshal.SizeOf(type))];
                    for (int i = 3; i < f.Length; i++)
                    {
                        byte[] value = datumTypes[define][i - 3] == SIMCONNECT_DATATYPE.FLOAT32
                            ? BitConverter.GetBytes(float.Parse(f[i], CultureInfo.InvariantCulture))
                            : BitConverter.GetBytes(int.Parse(f[i], CultureInfo.InvariantCulture));
                        value.CopyTo(raw, 4 * (i - 3));
                    }
                    GCHandle pin = GCHandle.Alloc(raw, GCHandleType.Pinned);
                    object data;
                    try { data = Marshal.PtrToStructure(pin.AddrOfPinnedObject(), type); }
                    finally { pin.Free(); }
                    OnRecvSimobjectData?.Invoke(this, new SIMCONNECT_RECV_SIMOBJECT_DATA
                        { dwRequestID = uint.Parse(f[1]), dwData = new[] { data } });
                    break;
            }
            return false;
        }

        static uint Id(Enum id)
        {
            return Convert.ToUInt32(id);
        }

        // Sends one request; CaldaTra sends from its flaps reader thread too.
        void Send(params object[] fields)
        {
            lock (socket)
            {
                string line = ++lastSendId + "\t" + string.Join("\t", fields) + "\n";
                socket.Send(Encoding.UTF8.GetBytes(line));
            }
        }
    }
}
