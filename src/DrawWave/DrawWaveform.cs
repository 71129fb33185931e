/*
 * Renders one channel of a waveform into a Direct2D render target over a time range, one vertical
 * line per pixel column. For each column it turns the column's time span into sample indices
 * through TimeToIndex, asks SectionMinMaxAvg for the peaks and averages of those samples, and
 * draws the peak range in a dark brush with the average range over it in a lighter one. All
 * drawing is clipped to the draw rectangle, and the clip is pushed and popped within the one call.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;

using JalreLin;

using NAudio.Wave;
using NAudio.Dsp;

using SharpDX;
using SharpDX.Direct2D1;

using System.Runtime;
using System.Windows.Threading;


namespace DrawWave
{
  public class DrawWaveform
  {
    public DrawWaveform()
    {
    }

    public void Draw(RenderTarget renderT, JalreLin.DrawRect drawArea, 
      IWaveform wavef, int channel, double timeStart, double timeEnd, Color4? backgroundColor)
    {
      renderT.PushAxisAlignedClip(drawArea.SharpDXRectF(), AntialiasMode.PerPrimitive);
      if (backgroundColor != null)
      {
        renderT.Clear(backgroundColor);
      }
      using var brush = new SharpDX.Direct2D1.SolidColorBrush(renderT, SharpDX.Color.CornflowerBlue);
      using var brushT = new SharpDX.Direct2D1.SolidColorBrush(renderT, SharpDX.Color.MediumBlue);

      double iIterTime = timeStart;
      // Seconds covered by one pixel column. For example, 2 s over 400 pixels gives 0.005 s per
      // column.
      double dTimePixel = (timeEnd - timeStart) / drawArea.Width;
      int iIterIndex = 0;
      int iPixelEndIndex = 0;
      for (int pixelIter = (int) drawArea.Left; pixelIter <= drawArea.Right; pixelIter++)
      {
        iIterIndex = wavef.TimeToIndex(iIterTime);
        iPixelEndIndex = wavef.TimeToIndex(iIterTime + dTimePixel);
        short sMin, sMax, sMinAvg, sMaxAvg;
        wavef.SectionMinMaxAvg(channel, iIterIndex, iPixelEndIndex, out sMin, out sMax, out sMinAvg, out sMaxAvg);
        // Maps a 16-bit value to y, with screen y growing downward. A value of -32767 lands on
        // Bottom and 0 lands about halfway up, so iMin sits below iMax on screen.
        float iMin = drawArea.Bottom - (sMin + 32767.0f) / 65536.0f * drawArea.Height;
        float iMax = drawArea.Bottom - (sMax + 32767.0f) / 65536.0f * drawArea.Height;
        // Widens a flat section to at least one pixel, so quiet audio still leaves a visible line.
        if (iMin - iMax < 1.0f)
        {
          iMin += 0.5f;
          iMax -= 0.5f;
        }
        Vector2 p0 = new Vector2();
        Vector2 p1 = new Vector2();
        p0.X = pixelIter;
        p0.Y = iMin;
        p1.X = pixelIter;
        p1.Y = iMax;
        renderT.DrawLine(p0, p1, brushT);

        float iMinAvg = drawArea.Bottom - (sMinAvg + 32767.0f) / 65536.0f * drawArea.Height;
        float iMaxAvg = drawArea.Bottom - (sMaxAvg + 32767.0f) / 65536.0f * drawArea.Height;
        // Keeps the average band at least one pixel inside the peak line at each end. The band is
        // drawn only when at least a pixel of height is left.
        if (iMinAvg >= iMin - 1.0f)
        {
          iMinAvg = iMin - 1.0f;
        }
        if (iMaxAvg <= iMax + 1.0f)
        {
          iMaxAvg = iMax + 1.0f;
        }
        if (iMinAvg - iMaxAvg >= 1.0f)
        {
          p0.X = pixelIter;
          p0.Y = iMinAvg;
          p1.X = pixelIter;
          p1.Y = iMaxAvg;
          renderT.DrawLine(p0, p1, brush);
        }

        iIterTime += dTimePixel;
      }
      renderT.PopAxisAlignedClip();
    }
  }
}
