/*
 * A position given as latitude and longitude plus an integer speed.
 */
namespace NorviLin
{
    public class GeoPoint
    {
        public double lat;
        public double lng;
        public int speed;
    }
}
