/*
 * Immutable three-float position, set once through the constructor; this code gives no unit or
 * axis rule.
 */
namespace ZalraRia.Cylefen.Beds
{
    public readonly struct BedPoint
    {
        public readonly float X;
        public readonly float Y;
        public readonly float Z;

        public BedPoint(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }
}
