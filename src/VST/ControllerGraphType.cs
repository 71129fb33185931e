using System;

namespace RenroRel.VST
{
    /// <summary>
    /// A value curve over a range, given as points spread evenly from the start (position 0) to the
    /// end (position 1) of the range, on the 0 to 127 scale until AdjustForHighVal rescales it.
    /// </summary>
    public class ControllerGraphType
    {
        private double[] daPoints;

        public ControllerGraphType(double[] points)
        {
            daPoints = points;
        }

        // Rescales the points from 0..127 to 0..high, for controllers whose top is not 127.
        public void AdjustForHighVal(int high)
        {
            for (int i = 0; i < daPoints.Length; i++)
                daPoints[i] = daPoints[i] * high / 127.0;
        }

        /// <summary>
        /// The value at pos (0 to 1) in the range, on the straight line between the two nearest
        /// points. A pos past 1 gives the last point.
        /// </summary>
        public double GetGraphPoint(double pos)
        {
            double dAt = Math.Min(Math.Max(pos, 0.0), 1.0) * (daPoints.Length - 1);
            int i = Math.Min((int)dAt, daPoints.Length - 2);
            return Math.Round(daPoints[i] + (daPoints[i + 1] - daPoints[i]) * (dAt - i));
        }
    }
}
