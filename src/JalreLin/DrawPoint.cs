/*
 * Holds a mutable 2D point as two public float fields, built from two values or copied from
 * another point.
 */
namespace JalreLin
{
    [System.Diagnostics.DebuggerDisplay("{X},{Y}")]
    public struct DrawPoint
    {
        /// <summary>
        /// The x-coordinate.
        /// </summary>
        public float X;
        /// <summary>
        /// The y-coordinate.
        /// </summary>
        public float Y;

        public DrawPoint(float theX, float theY)
        {
            X = theX;
            Y = theY;
        }
        /// <summary>
        /// Copies both fields, so later changes to either point leave the other unchanged.
        /// </summary>
        public DrawPoint(DrawPoint o)
        {
            X = o.X;
            Y = o.Y;
        }

    }
}
