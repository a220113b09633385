/*
 * Defines the SimConnect ids and the structs that SimConnect replies are marshalled into. Every
 * struct is sequential with Pack = 1, so there is no padding: each member sits right after the one
 * before, and a ByValTStr string takes exactly its SizeConst bytes. A struct must list the same
 * fields, in the same order and sizes, as the definition that fills it; moving or retyping one
 * member shifts every field after it. RwyMore is plain class storage for one runway's children,
 * filled slot by slot as they arrive.
 */
using System.Runtime.InteropServices;

namespace DalvaNo
{
    // SimConnect ids. REQ values 1, 3 and 4 are what OnSimData tells the replies by; the SEVT values
    // are what the event handlers filter on. Object requests count up from REQ_OBJ_BASE.
    internal enum DEF : uint { Ac = 1, Teleport, InitPos, Probe, LightTest, Fac }
    internal enum REQ : uint { Ac = 1, Fac = 2, Trace = 3, LightTest = 4 }
    internal enum EVT : uint { FreezeLatLon = 1, FreezeAlt, FreezeAtt }
    internal enum SEVT : uint { SimState = 101, ObjRemoved = 102 }
    internal enum GRP : uint { }

    // Data definitions: every datum is FLOAT64, in AddToDataDefinition order.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    internal struct AcData
    {
        /// <summary>
        /// 72 bytes: nine doubles back to back.
        /// </summary>
        public double lat, lon, aglFt, mslFt, hdg, tod, camState, gs, onGround;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    internal struct TeleportData
    {
        public double lat, lon, alt, hdg;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    internal struct ProbeData
    {
        public double lat, lon, aglFt, mslFt, hdg;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    internal struct LightData
    {
        public double autoBright, ambient;
    }

    // Facility records: members in the order of their F_* field list, with the sim's field types.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    internal struct FacAirport
    {
        /// <summary>
        /// ByValTStr keeps these 8 bytes inline in the record, and reading stops at the first NUL.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)] public string icao;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)] public string region;
        /// <summary>
        /// With no padding, lat starts at byte 16, magvar at 40, towerLat at 44 and name at 68,
        /// making the record 100 bytes.
        /// </summary>
        public double lat, lon, alt;
        public float magvar;
        public double towerLat, towerLon, towerAlt;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string name;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    internal struct FacRunway
    {
        public double lat, lon, alt;
        /// <summary>
        /// The record adds up to 108 bytes: the doubles take 0..23 and the floats 24..47, and
        /// surface sits at 48. The primary strings sit at 52 and 60 and its ints at 68..79, and the
        /// secondary half repeats that from 80 to 107.
        /// </summary>
        public float heading, length, width, patternAlt, slope, trueSlope;
        public int surface;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)] public string primaryIlsIcao;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)] public string primaryIlsRegion;
        public int primaryIlsType, primaryNumber, primaryDesignator;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)] public string secondaryIlsIcao;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)] public string secondaryIlsRegion;
        public int secondaryIlsType, secondaryNumber, secondaryDesignator;
    }

    // 2024: the common runway fields, then the light, closure and use flags.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    internal struct FacRunway24
    {
        /// <summary>
        /// Common comes first, so the first 108 bytes of a FacRunway24 are exactly a FacRunway, and
        /// the eight one-byte flags follow at 108..115.
        /// </summary>
        public FacRunway Common;
        public byte edgeLights, centerLights, primaryClosed, secondaryClosed;
        public byte primaryTakeoff, primaryLanding, secondaryTakeoff, secondaryLanding;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    internal struct FacPavement
    {
        public float length, width;
        public int enable;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    internal struct FacApproachLights
    {
        public int system, strobeCount, hasEndLights, hasReilLights, hasTouchdownLights, onGround, enable;
        public float offset, spacing, slope;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    internal struct FacVasi
    {
        public int type;
        public float biasX, biasZ, spacing, angle;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    internal struct FacTaxiPoint
    {
        public int type, orientation;
        public float biasX, biasZ;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    internal struct FacTaxiParking
    {
        public int type, taxiPointType, name, suffix, number, orientation;
        public float heading, radius, biasX, biasZ;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    internal struct FacTaxiPath
    {
        public int type;
        public float width, leftHalfWidth, rightHalfWidth;
        public int weight, runwayNumber, runwayDesignator, leftEdge, leftEdgeLighted, rightEdge, rightEdgeLighted,
            centerLine, centerLineLighted, start, end, nameIndex;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    internal struct FacTaxiName
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string name;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    internal struct FacStart
    {
        public double lat, lon, alt;
        public float heading;
        public int number, designator, type;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    internal struct FacFrequency
    {
        public int type, frequency;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string name;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    internal struct FacHelipad
    {
        public double lat, lon, alt;
        public float heading, length, width;
        public int surface, type;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    internal struct FacJetway
    {
        public int parkingGate, parkingSuffix, parkingSpot;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    internal struct FacVdgs
    {
        public double lat, lon, alt;
        public int parkingNumber, parkingGate, parkingSuffix, parkingIndex;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    internal struct FacAirline
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)] public string name;
    }

    // Per-runway extras, index-aligned with the runway list: the 2024 flags and the child records
    // in arrival order (three pavements, one approach-light system and two VASI per end).
    internal sealed class RwyMore
    {
        public byte[] Flags;
        /// <summary>
        /// Six slots, three per end at Pav[3e+k]; for example, the secondary overrun is Pav[3·1+2]
        /// = Pav[5].
        /// </summary>
        public FacPavement[] Pav = new FacPavement[6];
        /// <summary>
        /// Counts the pavements received so far, which is also the next free slot; it runs from 0
        /// to 6.
        /// </summary>
        public int NPav;
        /// <summary>
        /// One slot per end: App[0] is the primary end and App[1] the secondary.
        /// </summary>
        public FacApproachLights[] App = new FacApproachLights[2];
        public int NApp;
        /// <summary>
        /// Two slots per end at Vasi[2e+side], so the secondary right VASI is Vasi[3].
        /// </summary>
        public FacVasi[] Vasi = new FacVasi[4];
        public int NVasi;
    }
}
