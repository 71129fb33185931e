namespace JalreLin
{
    [System.Diagnostics.DebuggerDisplay("{Left},{Top} {Width}x{Height}")]
    public struct DrawRect
    {
        /// <summary>
        /// The x-coordinate of the left edge.
        /// </summary>
        public float Left;
        /// <summary>
        /// The y-coordinate of the top edge.
        /// </summary>
        public float Top;
        public float Width;
        public float Height;

        public DrawRect(float theLeft, float theTop, float theWidth, float theHeight)
        {
            Left = theLeft;
            Top = theTop;
            Width = theWidth;
            Height = theHeight;
        }
        /// <summary>
        /// Plain assignment already copies a struct; this constructor makes the same field-by-field
        /// copy.
        /// </summary>
        public DrawRect(DrawRect o)
        {
            Left = o.Left;
            Top = o.Top;
            Width = o.Width;
            Height = o.Height;
        }

        public float Right
        {
            get { return Left + Width; }
        }

        public float Bottom
        {
            get { return Top + Height; }
        }

        /// <summary>
        /// Same as Left.
        /// </summary>
        public float X
        {
            get { return Left; }
        }

        /// <summary>
        /// Same as Top.
        /// </summary>
        public float Y
        {
            get { return Top; }
        }

        /// <summary>
        /// True when the point lies inside the rectangle or on its edges.
        /// </summary>
        public bool Contains(float x, float y)
        {
            return x >= Left && x <= Right && y >= Top && y <= Bottom;
        }

        public SharpDX.RectangleF SharpDXRectF()
        {
            return new SharpDX.RectangleF(Left, Top, Width, Height);
        }
    }
}
