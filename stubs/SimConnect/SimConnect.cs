// Stand-in for the MSFS SDK's managed SimConnect library (Microsoft.FlightSimulator.SimConnect.dll).
// It does the simulator's part only as far as DalvaNo needs it: calls are booked, the sim's answers
// wait in a queue until ReceiveMessage delivers them through the OnRecv* events, in order. The sim
// itself answers an AICreateSimulatedObject with the new object's id and reports objects it removes
// as "ObjectRemoved"; everything else it would send (open, aircraft data, facility records, quit) is
// queued by the test through the Queue* methods. No flight model, no renderer.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Microsoft.FlightSimulator.SimConnect
{
    public class SimConnect : IDisposable
    {
        public const uint SIMCONNECT_UNUSED = uint.MaxValue;
        public const uint SIMCONNECT_OBJECT_ID_USER = 0;
        public const uint SIMCONNECT_GROUP_PRIORITY_HIGHEST = 1;

        // The most recently opened connection: the client opens its own, a test reaches it here.
        static SimConnect _last;
        public static SimConnect Last { get { return Volatile.Read(ref _last); } }

        // One object the sim holds for this client.
        public class SimObject
        {
            public uint ObjectId;
            public string Title;
            public SIMCONNECT_DATA_INITPOSITION Init;
            public uint RequestId;
            public uint SendId;
        }
        public class DataRequest
        {
            public uint RequestId, DefineId, ObjectId;
            public SIMCONNECT_PERIOD Period;
            public SIMCONNECT_DATA_REQUEST_FLAG Flags;
        }
        public class FacilityRequest
        {
            public uint DefineId, RequestId;
            public string Icao, Region;
        }

        // What the client did, for a test to read.
        public readonly Dictionary<uint, SimObject> Objects = new Dictionary<uint, SimObject>();
        public readonly List<DataRequest> Requests = new List<DataRequest>();
        public readonly List<FacilityRequest> FacilityRequests = new List<FacilityRequest>();
        public readonly List<string> FacilityDefinition = new List<string>();
        public bool Disposed;

        readonly Queue<Action> _queue = new Queue<Action>();
        readonly Dictionary<string, uint> _systemEvents = new Dictionary<string, uint>();
        uint _packet;
        uint _nextObjectId = 1;
        uint _nextUid = 1;
        uint _facRequestId;

        public delegate void RecvOpenEventHandler(SimConnect sender, SIMCONNECT_RECV_OPEN data);
        public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);
        public delegate void RecvExceptionEventHandler(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data);
        public delegate void RecvEventEventHandler(SimConnect sender, SIMCONNECT_RECV_EVENT data);
        public delegate void RecvEventObjectAddremoveEventHandler(SimConnect sender, SIMCONNECT_RECV_EVENT_OBJECT_ADDREMOVE data);
        public delegate void RecvSimobjectDataEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data);
        public delegate void RecvAssignedObjectIdEventHandler(SimConnect sender, SIMCONNECT_RECV_ASSIGNED_OBJECT_ID data);
        public delegate void RecvFacilityDataEventHandler(SimConnect sender, SIMCONNECT_RECV_FACILITY_DATA data);
        public delegate void RecvFacilityDataEndEventHandler(SimConnect sender, SIMCONNECT_RECV_FACILITY_DATA_END data);

        public event RecvOpenEventHandler OnRecvOpen;
        public event RecvQuitEventHandler OnRecvQuit;
        /// <summary>
        /// Never raised here. The real sim sends an exception message, carrying the offending
        /// call's send id, for a call it rejects.
        /// </summary>
        public event RecvExceptionEventHandler OnRecvException;
        public event RecvEventEventHandler OnRecvEvent;
        public event RecvEventObjectAddremoveEventHandler OnRecvEventObjectAddremove;
        public event RecvSimobjectDataEventHandler OnRecvSimobjectData;
        public event RecvAssignedObjectIdEventHandler OnRecvAssignedObjectId;
        public event RecvFacilityDataEventHandler OnRecvFacilityData;
        public event RecvFacilityDataEndEventHandler OnRecvFacilityDataEnd;

        /// <summary>
        /// Connects to nothing. The real constructor opens a link to a running simulator and throws
        /// a COMException when none is running; this one always succeeds and only records itself as
        /// Last.
        /// </summary>
        public SimConnect(string szName, IntPtr hWnd, uint UserEventWin32, WaitHandle hEventHandle, uint ConfigIndex)
        {
            Volatile.Write(ref _last, this);
        }

        /// <summary>
        /// Only sets the flag. The real Dispose closes the connection to the simulator.
        /// </summary>
        public void Dispose() { Disposed = true; }

        // Delivers the messages waiting when called; answers to calls made meanwhile wait for the
        // next call, as they would on the pipe. A handler that closes the connection ends it.
        public void ReceiveMessage()
        {
            int n;
            lock (_queue) n = _queue.Count;
            for (int i = 0; i < n && !Disposed; i++)
            {
                Action a;
                lock (_queue) a = _queue.Dequeue();
                a();
            }
        }

        void Queue(Action a) { lock (_queue) _queue.Enqueue(a); }
        uint Sent() { return ++_packet; }
        static uint Id(Enum e) { return Convert.ToUInt32(e); }

        public uint GetLastSentPacketID() { return _packet; }

        public void SubscribeToSystemEvent(Enum EventID, string SystemEventName)
        {
            Sent();
            _systemEvents[SystemEventName] = Id(EventID);
        }

        public void MapClientEventToSimEvent(Enum EventID, string EventName) { Sent(); }

        /// <summary>
        /// Only counts a packet. The real call sends the event to the sim, and the sim may answer
        /// with an exception message.
        /// </summary>
        public void TransmitClientEvent(uint ObjectID, Enum EventID, uint dwData, Enum GroupID, SIMCONNECT_EVENT_FLAG Flags) { Sent(); }

        public void AddToDataDefinition(Enum DefineID, string DatumName, string UnitsName, SIMCONNECT_DATATYPE DatumType, float fEpsilon, uint DatumID) { Sent(); }

        /// <summary>
        /// Empty here. The real library registers T so that received object data is handed out as
        /// that struct; here a test hands QueueSimObjectData a ready-built object instead.
        /// </summary>
        public void RegisterDataDefineStruct<T>(Enum DefineID) { }

        public void RequestDataOnSimObject(Enum RequestID, Enum DefineID, uint ObjectID, SIMCONNECT_PERIOD Period, SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit)
        {
            Sent();
            Requests.Add(new DataRequest { RequestId = Id(RequestID), DefineId = Id(DefineID), ObjectId = ObjectID, Period = Period, Flags = Flags });
        }

        /// <summary>
        /// Only counts a packet. The real call writes the data into the object in the sim, and
        /// nothing is stored here.
        /// </summary>
        public void SetDataOnSimObject(Enum DefineID, uint ObjectID, SIMCONNECT_DATA_SET_FLAG Flags, object pDataSet) { Sent(); }

        /// <summary>
        /// Succeeds for any title. The real sim rejects a container title it does not know with an
        /// exception instead of assigning an id.
        /// </summary>
        public void AICreateSimulatedObject(string szContainerTitle, SIMCONNECT_DATA_INITPOSITION InitPos, Enum RequestID)
        {
            uint send = Sent();
            var o = new SimObject { ObjectId = _nextObjectId++, Title = szContainerTitle, Init = InitPos, RequestId = Id(RequestID), SendId = send };
            Objects[o.ObjectId] = o;
            var m = new SIMCONNECT_RECV_ASSIGNED_OBJECT_ID { dwRequestID = o.RequestId, dwObjectID = o.ObjectId };
            Queue(() => OnRecvAssignedObjectId?.Invoke(this, m));
        }

        public void AIRemoveObject(uint ObjectID, Enum RequestID)
        {
            Sent();
            if (Objects.Remove(ObjectID)) QueueObjectRemoved(ObjectID);
        }

        /// <summary>
        /// Empty here, unlike the real library, which registers T so facility records arrive as
        /// that struct.
        /// </summary>
        public void RegisterFacilityDataDefineStruct<T>(SIMCONNECT_FACILITY_DATA_TYPE type) { }

        public void AddToFacilityDefinition(Enum DefineID, string FieldName)
        {
            Sent();
            FacilityDefinition.Add(FieldName);
        }

        public void RequestFacilityData(Enum DefineID, Enum RequestID, string ICAO, string Region)
        {
            Sent();
            _facRequestId = Id(RequestID);
            FacilityRequests.Add(new FacilityRequest { DefineId = Id(DefineID), RequestId = _facRequestId, Icao = ICAO, Region = Region });
        }

        // ---------- what the sim sends, queued by a test ----------

        public void QueueOpen(uint major)
        {
            var m = new SIMCONNECT_RECV_OPEN { szApplicationName = major >= 12 ? "SunRise" : "KittyHawk", dwApplicationVersionMajor = major };
            Queue(() => OnRecvOpen?.Invoke(this, m));
        }

        public void QueueQuit()
        {
            var m = new SIMCONNECT_RECV();
            Queue(() => OnRecvQuit?.Invoke(this, m));
        }

        void QueueObjectRemoved(uint objectId)
        {
            if (!_systemEvents.TryGetValue("ObjectRemoved", out uint id)) return;
            var m = new SIMCONNECT_RECV_EVENT_OBJECT_ADDREMOVE { uEventID = id, dwData = objectId };
            Queue(() => OnRecvEventObjectAddremove?.Invoke(this, m));
        }

        // data: the struct registered for the request's definition (e.g. the user aircraft's).
        public void QueueSimObjectData(uint requestId, object data)
        {
            var m = new SIMCONNECT_RECV_SIMOBJECT_DATA { dwRequestID = requestId, dwData = new[] { data } };
            Queue(() => OnRecvSimobjectData?.Invoke(this, m));
        }

        // One record of the last facility request; returns its unique id, which child records
        // (pavement, approach lights, VASI, airlines) name as their parent.
        public uint QueueFacility(SIMCONNECT_FACILITY_DATA_TYPE type, object record, uint parentUid = 0)
        {
            var m = new SIMCONNECT_RECV_FACILITY_DATA
            {
                UserRequestId = _facRequestId, UniqueRequestId = _nextUid++, ParentUniqueRequestId = parentUid,
                Type = (uint)type, Data = new[] { record }
            };
            Queue(() => OnRecvFacilityData?.Invoke(this, m));
            return m.UniqueRequestId;
        }

        public void QueueFacilityEnd()
        {
            var m = new SIMCONNECT_RECV_FACILITY_DATA_END { RequestId = _facRequestId };
            Queue(() => OnRecvFacilityDataEnd?.Invoke(this, m));
        }
    }

    public class SIMCONNECT_RECV { }

    public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV
    {
        public string szApplicationName;
        public uint dwApplicationVersionMajor;
    }

    public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV
    {
        public uint dwException;
        public uint dwSendID;
        public uint dwIndex;
    }

    public class SIMCONNECT_RECV_EVENT : SIMCONNECT_RECV
    {
        public uint uEventID;
        public uint dwData;
    }

    public class SIMCONNECT_RECV_EVENT_OBJECT_ADDREMOVE : SIMCONNECT_RECV_EVENT { }

    public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
    {
        public uint dwRequestID;
        public object[] dwData;
    }

    public class SIMCONNECT_RECV_ASSIGNED_OBJECT_ID : SIMCONNECT_RECV
    {
        public uint dwRequestID;
        public uint dwObjectID;
    }

    public class SIMCONNECT_RECV_FACILITY_DATA : SIMCONNECT_RECV
    {
        public uint UserRequestId;
        public uint UniqueRequestId;
        public uint ParentUniqueRequestId;
        public uint Type;
        public object Data;
    }

    public class SIMCONNECT_RECV_FACILITY_DATA_END : SIMCONNECT_RECV
    {
        public uint RequestId;
    }

    public struct SIMCONNECT_DATA_INITPOSITION
    {
        public double Latitude;
        public double Longitude;
        public double Altitude;
        public double Pitch;
        public double Bank;
        public double Heading;
        public uint OnGround;
        public uint Airspeed;
    }

    public enum SIMCONNECT_DATATYPE
    {
        INVALID, INT32, INT64, FLOAT32, FLOAT64, STRING8, STRING32, STRING64, STRING128, STRING256, STRING260, STRINGV,
        INITPOSITION
    }

    public enum SIMCONNECT_PERIOD { NEVER, ONCE, VISUAL_FRAME, SIM_FRAME, SECOND }

    [Flags]
    public enum SIMCONNECT_DATA_REQUEST_FLAG { DEFAULT = 0, CHANGED = 1, TAGGED = 2 }

    [Flags]
    public enum SIMCONNECT_DATA_SET_FLAG { DEFAULT = 0, TAGGED = 1 }

    [Flags]
    public enum SIMCONNECT_EVENT_FLAG { DEFAULT = 0, FAST_REPEAT_TIMER = 1, SLOW_REPEAT_TIMER = 2, GROUPID_IS_PRIORITY = 16 }

    public enum SIMCONNECT_EXCEPTION
    {
        NONE, ERROR, SIZE_MISMATCH, UNRECOGNIZED_ID, UNOPENED, VERSION_MISMATCH, TOO_MANY_GROUPS, NAME_UNRECOGNIZED,
        TOO_MANY_EVENT_NAMES, EVENT_ID_DUPLICATE, TOO_MANY_MAPS, TOO_MANY_OBJECTS, TOO_MANY_REQUESTS,
        WEATHER_INVALID_PORT, WEATHER_INVALID_METAR, WEATHER_UNABLE_TO_GET_OBSERVATION, WEATHER_UNABLE_TO_CREATE_STATION,
        WEATHER_UNABLE_TO_REMOVE_STATION, INVALID_DATA_TYPE, INVALID_DATA_SIZE, DATA_ERROR, INVALID_ARRAY,
        CREATE_OBJECT_FAILED, LOAD_FLIGHTPLAN_FAILED, OPERATION_INVALID_FOR_OBJECT_TYPE, ILLEGAL_OPERATION,
        ALREADY_SUBSCRIBED, INVALID_ENUM, DEFINITION_ERROR, DUPLICATE_ID, DATUM_ID, OUT_OF_BOUNDS, ALREADY_CREATED,
        OBJECT_OUTSIDE_REALITY_BUBBLE, OBJECT_CONTAINER, OBJECT_AI, OBJECT_ATC, OBJECT_SCHEDULE
    }

    public enum SIMCONNECT_FACILITY_DATA_TYPE
    {
        AIRPORT, RUNWAY, START, FREQUENCY, HELIPAD, APPROACH, APPROACH_TRANSITION, APPROACH_LEG, FINAL_APPROACH_LEG,
        MISSED_APPROACH_LEG, DEPARTURE, ARRIVAL, RUNWAY_TRANSITION, ENROUTE_TRANSITION, TAXI_POINT, TAXI_PARKING,
        TAXI_PATH, TAXI_NAME, JETWAY, VOR, NDB, WAYPOINT, ROUTE, PAVEMENT, APPROACH_LIGHTS, VASI, VDGS,
        HOLDING_PATTERN, TAXI_PARKING_AIRLINE
    }
}
