using JalreLin;

namespace RenroRel.GenericDraw
{
    /// <summary>
    /// Immediate-mode drawing on one render target: lines, rectangles, text and bitmaps in the
    /// target's pixel coordinates. Colours are 8-bit red, green, blue and alpha.
    /// </summary>
    public abstract class DeviceDraw
    {
        /// <summary>
        /// Sets the target that every later call draws on.
        /// </summary>
        public abstract void SetRenderDevice(object renderTarget);

        /// <summary>
        /// Returns the object that SetRenderDevice received.
        /// </summary>
        public abstract object GetRenderDevice();

        public abstract void DrawLine(float x1, float y1, float x2, float y2, byte r = 0, byte g = 0, byte b = 0, byte a = 255);

        /// <summary>
        /// Draws the outline of rect only.
        /// </summary>
        public abstract void DrawRectangle(DrawRect rect, byte r, byte g, byte b, byte a = 255);

        /// <summary>
        /// Fills rect, then outlines it in the border colour when bBorder is true.
        /// </summary>
        public abstract void DrawFilledRectangle(DrawRect rect, byte r, byte g, byte b, byte a,
            bool bBorder = false, byte borderR = 0, byte borderG = 0, byte borderB = 0, byte borderA = 255);

        /// <summary>
        /// Draws text from (x, y) in a width by height layout box, wrapped at its width. Text past
        /// the box still shows unless bClip is true.
        /// </summary>
        public abstract void DrawText(string fontFamily, float fontSize, float x, float y, float width, float height,
            string text, byte r, byte g, byte b, bool bClip = false);

        /// <summary>
        /// Size of the text last drawn by DrawText.
        /// </summary>
        public abstract void TextDimensions(out float width, out float height);

        /// <summary>
        /// Draws the image file scaled into destRect. A null name draws nothing.
        /// </summary>
        public abstract void DrawBitmap(string fileName, DrawRect destRect);

        /// <summary>
        /// Drawing is limited to rect until UnsetClippingRegion.
        /// </summary>
        public abstract void SetClippingRegion(DrawRect rect);

        public abstract void UnsetClippingRegion();
    }
}
