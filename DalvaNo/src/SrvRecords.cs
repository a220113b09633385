/*
 * Defines five sealed classes of public fields, SrvBar, SrvThl, SrvRel, SrvLead and SrvAnchor,
 * each identified by a string Id. The light lists of SrvRel and SrvLead carry a heading with a
 * hasHdg flag beside it. The list and array fields have no initializer, so they stay null until
 * whoever builds the record assigns them.
 */
using System.Collections.Generic;

namespace DalvaNo
{
    /// <summary>
    /// The server's records as ParseHolds and ApplyServerJson build them: plain data, set once.
    /// </summary>
    internal sealed class SrvBar
    {
        public string Id;
        public string Name;
        public string Rwy;
        public string Type;
        public double Clat, Clon, Brg, Len, Face;
        public double[] Faces;
        public List<(double, double)> Nodes;
        public int LightCount;
        public List<(double, double)> IhpLights;
        public double? IhpCentre;
        public bool IhpNonLvp;
    }

    internal sealed class SrvThl
    {
        public string Id;
        public double Lat, Lon, Hdg;
    }

    internal sealed class SrvRel
    {
        public string Id;
        public string Rwy;
        public bool Right;
        public double Face;
        public int RwyIdx;
        public List<(double lat, double lon, double hdg, bool hasHdg)> Lights;
    }

    internal sealed class SrvLead
    {
        public string Id;
        public string Bar;
        public List<(double lat, double lon, double hdg, bool hasHdg)> Lights;
        public bool Out;
        public bool AmberAlt;
        public double Face;
        public bool Uni;
    }

    internal sealed class SrvAnchor
    {
        public string Id;
        public List<(double, double)> Nodes;
    }
}
