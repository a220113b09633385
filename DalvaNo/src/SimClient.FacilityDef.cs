using Microsoft.FlightSimulator.SimConnect;

namespace DalvaNo
{
    public partial class SimClient
    {
        // ── Facility definition ─────────────────────────────────────────────
        // One definition for the whole airport: its own fields, the runways with their pavement,
        // approach-light and VASI children, starts, frequencies, helipads and the taxi network.
        // Each record's fields are the F_* list of its struct, in member order.
        private void BuildFacilityDef(bool is2024)
        {
            void add(string field) => _sc.AddToFacilityDefinition(DEF.Fac, field);
            void block(string name, string[] fields)
            {
                add("OPEN " + name);
                foreach (string f in fields) add(f);
                add("CLOSE " + name);
            }
            add("OPEN AIRPORT");
            foreach (string f in F_AIRPORT) add(f);
            add("OPEN RUNWAY");
            foreach (string f in is2024 ? F_RUNWAY_2024 : F_RUNWAY) add(f);
            // Children arrive in the order opened here and OnFacilityData fills the runway's slots
            // in arrival order: Pav[3e..3e+2] = threshold, blastpad, overrun of end e, App[e], and
            // Vasi[2e..2e+1] = left, right (e = 0 primary, 1 secondary).
            foreach (string end in new[] { "PRIMARY", "SECONDARY" })
            {
                block(end + "_THRESHOLD", F_PAVEMENT);
                block(end + "_BLASTPAD", F_PAVEMENT);
                block(end + "_OVERRUN", F_PAVEMENT);
            }
            block("PRIMARY_APPROACH_LIGHTS", F_APPROACH_LIGHTS);
            block("SECONDARY_APPROACH_LIGHTS", F_APPROACH_LIGHTS);
            foreach (string end in new[] { "PRIMARY", "SECONDARY" })
            {
                block(end + "_LEFT_VASI", F_VASI);
                block(end + "_RIGHT_VASI", F_VASI);
            }
            add("CLOSE RUNWAY");
            block("START", F_START);
            block("FREQUENCY", F_FREQUENCY);
            block("HELIPAD", F_HELIPAD);
            block("TAXI_POINT", F_TAXI_POINT);
            add("OPEN TAXI_PARKING");
            foreach (string f in F_TAXI_PARKING) add(f);
            // 2024 only: the airlines assigned to each parking, as children of it
            if (is2024) block("TAXI_PARKING_AIRLINE", F_AIRLINE);
            add("CLOSE TAXI_PARKING");
            block("TAXI_PATH", F_TAXI_PATH);
            block("TAXI_NAME", F_TAXI_NAME);
            block("JETWAY", F_JETWAY);
            if (is2024) block("VDGS", F_VDGS);
            add("CLOSE AIRPORT");
        }
    }
}
