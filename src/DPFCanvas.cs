using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RenroRel
{
    /// <summary>
    /// A WPF element that hosts a Direct2D render target. Direct2D draws into a WIC bitmap in
    /// memory, and EndDraw copies that bitmap into the WriteableBitmap the element shows. The
    /// pixels stay between passes, so a pass may redraw only part of the picture.
    /// </summary>
    public class DPFCanvas : FrameworkElement
    {
        private static SharpDX.Direct2D1.Factory d2dFactory = new SharpDX.Direct2D1.Factory();
        private static SharpDX.WIC.ImagingFactory imagingFactory = new SharpDX.WIC.ImagingFactory();

        private SharpDX.WIC.Bitmap wicBitmap = null;
        private WriteableBitmap shownBitmap = null;

        /// <summary>
        /// The target to draw on between BeginDraw and EndDraw, one unit per pixel. It is null
        /// until the element has a size, and a new one replaces it when the size changes.
        /// </summary>
        public SharpDX.Direct2D1.RenderTarget TwoDRenderTarget { get; private set; }

        public DPFCanvas()
        {
        }

        public void BeginDraw()
        {
            TwoDRenderTarget.BeginDraw();
        }

        /// <summary>
        /// Ends the Direct2D pass and shows its result.
        /// </summary>
        public void EndDraw()
        {
            TwoDRenderTarget.EndDraw();
            CopyToShownBitmap();
        }

        private void CopyToShownBitmap()
        {
            shownBitmap.Lock();
            wicBitmap.CopyPixels(shownBitmap.BackBufferStride, shownBitmap.BackBuffer, shownBitmap.BackBufferStride * shownBitmap.PixelHeight);
            shownBitmap.AddDirtyRect(new Int32Rect(0, 0, shownBitmap.PixelWidth, shownBitmap.PixelHeight));
            shownBitmap.Unlock();
        }

        /// <summary>
        /// Builds a target of the new size. The old picture is copied to its top left corner.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            int iWidth = (int)Math.Ceiling(sizeInfo.NewSize.Width);
            int iHeight = (int)Math.Ceiling(sizeInfo.NewSize.Height);
            if (iWidth <= 0 || iHeight <= 0)
            {
                base.OnRenderSizeChanged(sizeInfo);
                return;
            }

            var newBitmap = new SharpDX.WIC.Bitmap(imagingFactory, iWidth, iHeight,
                SharpDX.WIC.PixelFormat.Format32bppPBGRA, SharpDX.WIC.BitmapCreateCacheOption.CacheOnLoad);
            var newTarget = new SharpDX.Direct2D1.WicRenderTarget(d2dFactory, newBitmap, new SharpDX.Direct2D1.RenderTargetProperties());
            if (wicBitmap != null)
            {
                newTarget.BeginDraw();
                using (var oldPicture = SharpDX.Direct2D1.Bitmap.FromWicBitmap(newTarget, wicBitmap))
                {
                    newTarget.DrawBitmap(oldPicture, 1.0f, SharpDX.Direct2D1.BitmapInterpolationMode.NearestNeighbor);
                }
                newTarget.EndDraw();
                TwoDRenderTarget.Dispose();
                wicBitmap.Dispose();
            }
            wicBitmap = newBitmap;
            TwoDRenderTarget = newTarget;
            shownBitmap = new WriteableBitmap(iWidth, iHeight, 96, 96, PixelFormats.Pbgra32, null);
            CopyToShownBitmap();
            InvalidateVisual();
            // Raises SizeChanged, whose handlers draw on the new target.
            base.OnRenderSizeChanged(sizeInfo);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (shownBitmap != null)
                drawingContext.DrawImage(shownBitmap, new Rect(0, 0, shownBitmap.PixelWidth, shownBitmap.PixelHeight));
        }
    }
}
