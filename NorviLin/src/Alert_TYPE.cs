/*
 * Alert categories with explicit values from 1 to 4.
 */
namespace NorviLin
{
    public enum Alert_TYPE
    {
        SPEED = 1,
        LANDMARK = 2,
        GEOFENCE = 3,
        DI = 4

    }

   
}
