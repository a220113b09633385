namespace Microsoft.FlightSimulator.SimConnect { public class SimConnect {} }
