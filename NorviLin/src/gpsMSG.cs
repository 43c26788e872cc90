/*
 * Wraps one raw byte payload; the array is null until assigned.
 */
namespace NorviLin
{
    public class gpsMSG
    {
        public byte[] data = null;
    }
}
