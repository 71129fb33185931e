/*
 * Implements DeviceDraw with SharpDX Direct2D and DirectWrite. SetRenderDevice must be called
 * before any drawing, because every draw call uses the target and brush it sets up. Draw calls go
 * between the target's BeginDraw and EndDraw. The shared brush is recoloured on each call, so a
 * brush taken from ColorBrush is only good for the one draw that follows. TextDimensions reports
 * on the most recent DrawText, so it must be called after that DrawText.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JalreLin;
using SharpDX.Direct2D1;
using SharpDX.Mathematics.Interop;

namespace RenroRel.GenericDraw
{
    /// <summary>
    /// DeviceDraw on a Direct2D render target. One brush is recoloured for each call; text formats
    /// and bitmaps are kept by name, the bitmaps for this target only.
    /// </summary>
    public class DeviceDrawSDX : DeviceDraw
    {
        /// <summary>
        /// These factories are static, so every instance uses them; text formats and decoded files
        /// do not depend on any one render target.
        /// </summary>
        private static SharpDX.DirectWrite.Factory writeFactory = new SharpDX.DirectWrite.Factory();
        private static SharpDX.WIC.ImagingFactory imagingFactory = new SharpDX.WIC.ImagingFactory();

        /// <summary>
        /// Kept as passed so that GetRenderDevice can hand it back; renderTarget holds the same
        /// object after the cast.
        /// </summary>
        private object renderDevice = null;
        private RenderTarget renderTarget = null;
        private SolidColorBrush brush = null;
        /// <summary>
        /// Keyed by family and size joined with a space, for example "Arial 11". The cache is not
        /// cleared when the target changes, because formats come from the DirectWrite factory and
        /// not from a target.
        /// </summary>
        private Dictionary<string, SharpDX.DirectWrite.TextFormat> textFormats = new Dictionary<string, SharpDX.DirectWrite.TextFormat>();
        private Dictionary<string, SharpDX.Direct2D1.Bitmap> bitmaps = new Dictionary<string, SharpDX.Direct2D1.Bitmap>();
        private float fLastTextWidth = 0;
        private float fLastTextHeight = 0;

        public DeviceDrawSDX()
        {
        }

        /// <summary>
        /// The target must be a SharpDX Direct2D RenderTarget. Lines and rectangles are drawn
        /// aliased, so a one-pixel line on whole coordinates covers one pixel row or column.
        /// </summary>
        public override void SetRenderDevice(object renderToTarget)
        {
            renderDevice = renderToTarget;
            renderTarget = (RenderTarget)renderToTarget;
            renderTarget.AntialiasMode = AntialiasMode.Aliased;
            // Brushes belong to a target too, so each new target gets its own brush.
            brush = new SolidColorBrush(renderTarget, new RawColor4(0, 0, 0, 1));
            // Bitmaps made on the previous target cannot be drawn on this one, so each file is
            // read again when it is first used on the new target.
            bitmaps.Clear();
        }

        public override object GetRenderDevice()
        {
            return renderDevice;
        }

        private SolidColorBrush ColorBrush(byte r, byte g, byte b, byte a)
        {
            // Each byte is scaled to 0 to 1, so 255 gives 1.0 and 128 gives about 0.502.
            brush.Color = new RawColor4(r / 255.0f, g / 255.0f, b / 255.0f, a / 255.0f);
            return brush;
        }

        public override void DrawLine(float x1, float y1, float x2, float y2, byte r = 0, byte g = 0, byte b = 0, byte a = 255)
        {
            renderTarget.DrawLine(new RawVector2(x1, y1), new RawVector2(x2, y2), ColorBrush(r, g, b, a));
        }

        public override void DrawRectangle(DrawRect rect, byte r, byte g, byte b, byte a = 255)
        {
            renderTarget.DrawRectangle(rect.SharpDXRectF(), ColorBrush(r, g, b, a));
        }

        public override void DrawFilledRectangle(DrawRect rect, byte r, byte g, byte b, byte a,
            bool bBorder = false, byte borderR = 0, byte borderG = 0, byte borderB = 0, byte borderA = 255)
        {
            renderTarget.FillRectangle(rect.SharpDXRectF(), ColorBrush(r, g, b, a));
            // The outline is drawn after the fill so that it sits on top of it.
            if (bBorder)
                renderTarget.DrawRectangle(rect.SharpDXRectF(), ColorBrush(borderR, borderG, borderB, borderA));
        }

        public override void DrawText(string fontFamily, float fontSize, float x, float y, float width, float height,
            string text, byte r, byte g, byte b, bool bClip = false)
        {
            SharpDX.DirectWrite.TextFormat textFormat;
            string formatName = fontFamily + " " + fontSize;
            if (!textFormats.TryGetValue(formatName, out textFormat))
            {
                textFormat = new SharpDX.DirectWrite.TextFormat(writeFactory, fontFamily, fontSize);
                textFormats.Add(formatName, textFormat);
            }
            // A layout is built for each call and wrapped to the box; its metrics are read before
            // it is disposed.
            using (var textLayout = new SharpDX.DirectWrite.TextLayout(writeFactory, text, textFormat, width, height))
            {
                renderTarget.DrawTextLayout(new RawVector2(x, y), textLayout, ColorBrush(r, g, b, 255),
                    bClip ? DrawTextOptions.Clip : DrawTextOptions.None);
                // Kept for TextDimensions.
                fLastTextWidth = textLayout.Metrics.Width;
                fLastTextHeight = textLayout.Metrics.Height;
            }
        }

        public override void TextDimensions(out float width, out float height)
        {
            // Both values are zero until DrawText has run, and after that they describe the last
            // text drawn on any target.
            width = fLastTextWidth;
            height = fLastTextHeight;
        }

        /// <summary>
        /// The file is read once per target from the Images/instrument folder beside the program.
        /// </summary>
        public override void DrawBitmap(string fileName, DrawRect destRect)
        {
            if (fileName == null)
                return;
            SharpDX.Direct2D1.Bitmap bitmap;
            if (!bitmaps.TryGetValue(fileName, out bitmap))
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Images", "instrument", fileName);
                // Only frame 0 is read, so a file with several frames shows its first one.
                using (var decoder = new SharpDX.WIC.BitmapDecoder(imagingFactory, path, SharpDX.WIC.DecodeOptions.CacheOnDemand))
                using (var frame = decoder.GetFrame(0))
                using (var converter = new SharpDX.WIC.FormatConverter(imagingFactory))
                {
                    // The frame is converted to premultiplied BGRA, the same pixel format that
                    // DPFCanvas renders into.
                    converter.Initialize(frame, SharpDX.WIC.PixelFormat.Format32bppPBGRA);
                    bitmap = SharpDX.Direct2D1.Bitmap.FromWicBitmap(renderTarget, converter);
                }
                bitmaps.Add(fileName, bitmap);
            }
            // Linear interpolation smooths the image as it is scaled to destRect, drawn at full
            // opacity.
            renderTarget.DrawBitmap(bitmap, destRect.SharpDXRectF(), 1.0f, BitmapInterpolationMode.Linear);
        }

        public override void SetClippingRegion(DrawRect rect)
        {
            // Clips work as a stack, so each SetClippingRegion needs a matching
            // UnsetClippingRegion before EndDraw.
            renderTarget.PushAxisAlignedClip(rect.SharpDXRectF(), AntialiasMode.Aliased);
        }

        public override void UnsetClippingRegion()
        {
            renderTarget.PopAxisAlignedClip();
        }
    }
}
