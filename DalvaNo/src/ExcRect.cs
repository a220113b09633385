/*
 * Plain data record: text fields, a segment index, position, heading and size.
 */
namespace DalvaNo
{
    internal sealed class ExcRect
    {
        public string Kind;
        public string Id;
        public string Bar;
        public int Seg;
        public double Lat, Lon, Heading, Length, Width;
    }
}
