/*
 * Serves as the base for track views drawn through a device-drawing layer over SharpDX Direct2D.
 * The constructor binds a SongIter to the song and view filter, then stores the note-position and
 * snap callbacks and the view options for subclasses. Draw paints the selection shade, a five-line
 * frame and a left panel holding an instrument bitmap and a label, then shrinks the ref drawArea
 * to the space left for notes, which an overriding Draw can use after calling this one. Coordinate
 * and scroll methods are virtual defaults that return false or neutral values until a subclass
 * replaces them.
 */
using RenroRel.MSong;
using System;
using System.Windows;
using System.Windows.Media;
using JalreLin;

namespace RenroRel.TrackDraw
{
    public abstract class BaseTrackDraw
    {
        /// <summary>
        /// Set only by LoadInstrumentBitmap and null until then; Draw passes it to DrawBitmap as it
        /// stands.
        /// </summary>
        String instrBitmapFileName;
        int iCurrentInstrumentShown = -2;// -2 is a value which is never used. Set it to this initially so it is not the default value for iMIDIProg

        /// <summary>
        /// Not assigned here; GetDefaultLyricYPos reads its Height, so a subclass must fill it
        /// before that call.
        /// </summary>
        protected JalreLin.DrawRect noteDrawArea;
        public SongIter songIter;
        protected String trackDisplayString;
        

        /// <summary>
        /// Pixel width of the left panel. At 0, Draw skips the dividers, icon and label, and insets
        /// drawArea by the border only.
        /// </summary>
        public int LeftAreaWidth = 80;

        public delegate void NotePosNotify(float Left, float Top, float Right, float Bottom, int iTimePos, int iTimePosInMeasure, int iMsgPos, int iNoteType);
        public delegate double GetSnapResolution();

        protected NotePosNotify NotePosNotifyFunc;
        protected GetSnapResolution GetSnapResolutionFunc;
        protected ViewOptions viewOptions;

        public MidiTime oLastVisibleTime = new MidiTime(0);
        public MidiTime oLastBarStartTime = new MidiTime(0);

        public MidiTime m_LeftEdgeTime = new MidiTime(0);
        /// <summary>
        /// Starts at tick -1; SetPlayBarTime replaces it with a new MidiTime.
        /// </summary>
        public MidiTime playbarTime = new MidiTime(-1);
        /// <summary>
        /// -1 until SetVertScrollPos runs; the base GetVertScrollPos hands this value back.
        /// </summary>
        protected double vertScrollPos = -1;

        public BaseTrackDraw(Song song, ViewFilter viewFilter, NotePosNotify notePosNotifFunc, GetSnapResolution getSnapRes, ViewOptions viewOpts)
        {
            // Draw's track-number label reads this same view filter back through
            // songIter.viewFilter.
            this.songIter = new SongIter(song, viewFilter, null, false);
            this.songIter.RegisterAutoUpdate();
            this.NotePosNotifyFunc = notePosNotifFunc;
            this.GetSnapResolutionFunc = getSnapRes;
            this.viewOptions = viewOpts;
        }


        /// <summary>
        /// rToTarget must be a SharpDX Direct2D RenderTarget; any other object makes the cast throw
        /// InvalidCastException. The whole target is cleared to white or black.
        /// </summary>
        public static void ClearAll(Object rToTarget, bool white)
        {
            SharpDX.Direct2D1.RenderTarget targ = (SharpDX.Direct2D1.RenderTarget)rToTarget;

            SharpDX.Color color;
            if (white) color = new SharpDX.Color(255, 255, 255);
            else color = new SharpDX.Color(0, 0, 0);

            targ.Clear(color);
        }

        public static void ClearRect(Object rToTarget, JalreLin.DrawRect rect)
        {
            SharpDX.Direct2D1.RenderTarget targ = (SharpDX.Direct2D1.RenderTarget)rToTarget;
            using SharpDX.Direct2D1.SolidColorBrush whiteBrush = new SharpDX.Direct2D1.SolidColorBrush(targ, SharpDX.Color.White);

            SharpDX.RectangleF displayRect = rect.SharpDXRectF();
            // The fill reaches 20 pixels past the right edge of rect, while its height stays that
            // of rect; the brush from the using declaration is disposed when the method returns.
            displayRect.Width += 20;
            targ.FillRectangle(displayRect, whiteBrush);

        }

        public virtual float GetInstrumentAreaHeight()
        {
            return 80;
        }

        public void SetPlayBarTime(int ticks)
        {
            this.playbarTime = new MidiTime(ticks);
        }

        /// <summary>
        /// Caches by program number: the same program as last time changes nothing. Programs 0 to
        /// 127 index MEnums.saMidiMapBitmap; anything else gets the question-mark image. Example:
        /// 200 picks QuestionMark80x80.png, and a second call with 200 is skipped.
        /// </summary>
        public void LoadInstrumentBitmap(Instrument placementInstrument)
        {
            int midiProg = placementInstrument.instrument;
            if (midiProg != iCurrentInstrumentShown)
            {
                iCurrentInstrumentShown = midiProg;

                if (midiProg >= 0 && midiProg < 128)
                {
                    instrBitmapFileName = MEnums.saMidiMapBitmap[midiProg];
                }
                else
                {
                    instrBitmapFileName = "QuestionMark80x80.png";
                }
            }
        }

        public int LastVisibleTime { get { return oLastVisibleTime.ticks; } }
        public int LastBarStartTime { get { return oLastBarStartTime.ticks; } }
        /// <summary>
        /// The setter builds the MidiTime through an explicit cast from the int tick count.
        /// </summary>
        public int LeftEdgeTime { get { return this.m_LeftEdgeTime.ticks; } set { this.m_LeftEdgeTime = (MidiTime)value; } }

        public void SetViewOptions(ViewOptions viewOpts)
        {
            viewOptions = viewOpts;
        }

        /// <summary>
        /// Places lyrics 40 pixels above the bottom of noteDrawArea.
        /// </summary>
        public virtual float GetDefaultLyricYPos() { return this.noteDrawArea.Height - 40f; }

        public abstract bool YToMIDIValue(int iY, ref int value);
        public abstract float MIDIValueToY(int value);
        public virtual void DrawSelectedNote(GenericDraw.DeviceDraw devDraw, bool bTimerFlash, JalreLin.DrawRect noteRect, int iNoteType)
        {
        }

        /// <summary>
        /// The base returns false while still writing out the stored value, -1 if never set;
        /// windowHeight is not used here.
        /// </summary>
        public virtual bool GetVertScrollPos(out double scrollVal, int windowHeight)
        {
            scrollVal = this.vertScrollPos;
            return (false);
        }

        public virtual void SetVertScrollPos(double d)
        {
            this.vertScrollPos = d;
        }

        public virtual bool EnsurePitchIsShown(Byte ucPitch, ref double dNewVertScrollPos)
        {
            return false;
        }

        /// <summary>
        /// Base mapping methods return false and leave their ref arguments untouched, so callers
        /// must check the result before using them.
        /// </summary>
        public virtual bool XToTime(int X, ref MidiTime oAtTime, bool bSnap, int iTicksPerQuarter)
        {

            return false;
        }

        public virtual bool TimeToX(MidiTime oTime, ref float X)
        {

            return false;
        }

        public int iBorderWidth = 5;

        public enum MasterSlave { NEITHER, MASTER, SLAVE};

        public virtual bool CalcNotePos(MidiMsgNote pNote, int lTimeFromBegin, ref float fNoteX, ref float fNoteY,
            ref float fNoteX2, ref float fNoteY2,
            ref char cDrawSymbol, DrawRect drawArea)
        {
            return false;
        }


        public virtual double XScale() { return 1.0; }
        public virtual double YScale() { return 1.0; }


        public virtual DrawRect GetSubWinPlayBarRect() // Won't be used unless the track override's this
        {
            // A default DrawRect has every field at its zero value.
            DrawRect rect = default(DrawRect);
            return rect;
        }

        public virtual void Draw(GenericDraw.DeviceDraw drawDevice, ref DrawRect drawArea, ref DrawRect noteArea,
            bool bTrackIsSelected, MasterSlave eMasterSlave,
            SelectionRange selRange, Instrument placementInstrument)

        {

            // FIRST, draw a light blue background for the entire area that the border and left mark occupy (basically everything but the notes, which will be set as a subset of this area)
            // That entire section was called "outer area".... But when outside of the border, we don't want any of these adjustments.
            if (bTrackIsSelected)
                drawDevice.DrawFilledRectangle(new DrawRect(drawArea.Left + iBorderWidth, drawArea.Top + iBorderWidth, LeftAreaWidth, drawArea.Height - iBorderWidth * 2), 240, 240, 255, 255);


            // This complex border is designed to frame the Track Display area, AND include the (smaller) draw area of the track itself.
            // A solid border would suffice for one, but not for both areas.

            // Line 1: Bold solid width 1
            drawDevice.DrawRectangle(new DrawRect(drawArea.Left, drawArea.Top, drawArea.Width, drawArea.Height), 50, 50, 50, 255);
            // Line 2: Grey width 1
            drawDevice.DrawRectangle(new DrawRect(drawArea.Left + 1, drawArea.Top + 1, drawArea.Width - 2, drawArea.Height - 2), 147, 147, 147, 255);
            // Line 3: Light grey width 1
            drawDevice.DrawRectangle(new DrawRect(drawArea.Left + 2, drawArea.Top + 2, drawArea.Width - 4, drawArea.Height - 4), 189, 189, 189, 255);
            // Line 4: Light grey width 1
            drawDevice.DrawRectangle(new DrawRect(drawArea.Left + 3, drawArea.Top + 3, drawArea.Width - 6, drawArea.Height - 6), 194, 192, 193, 255);
            // Line 5: Dark grey width 1
            drawDevice.DrawRectangle(new DrawRect(drawArea.Left + 4, drawArea.Top + 4, drawArea.Width - 8, drawArea.Height - 8), 40, 40, 40, 255);

            // The divider lines sit at offsets +1 and +2 past the border plus LeftAreaWidth; the
            // icon is a LeftAreaWidth-sided square placed one border in from the top-left corner.
            if (LeftAreaWidth > 0)
            {
                // Left & Playbar Area: Inner Border #1
                drawDevice.DrawLine(drawArea.Left + LeftAreaWidth + iBorderWidth + 2, drawArea.Top + iBorderWidth,
                    drawArea.Left + LeftAreaWidth + iBorderWidth + 2, drawArea.Bottom - iBorderWidth,
                    147, 147, 147, 255);

                // Left & Playbar Area: Inner Border #2
                drawDevice.DrawLine(drawArea.Left + LeftAreaWidth + iBorderWidth + 1, drawArea.Top + iBorderWidth,
                    drawArea.Left + LeftAreaWidth + iBorderWidth + 1, drawArea.Bottom - iBorderWidth,
                    200, 200, 200, 255);

                // Left & Playbar Area: Inner Border #3
                drawDevice.DrawLine(drawArea.Left + LeftAreaWidth + iBorderWidth + 2, drawArea.Top + iBorderWidth,
                    drawArea.Left + LeftAreaWidth + iBorderWidth + 2, drawArea.Bottom - iBorderWidth,
                    147, 147, 147, 255);

                // Left area: Show the instrument icon
                drawDevice.DrawBitmap(instrBitmapFileName, new DrawRect(drawArea.Left + iBorderWidth, drawArea.Top + iBorderWidth, LeftAreaWidth, LeftAreaWidth));

                // Left area: Show the track display string
                if (trackDisplayString != null)
                {
                    // The label starts two borders in and is narrowed by four borders, so it ends
                    // short of the divider.
                    drawDevice.DrawText("Arial", 10, drawArea.Left + iBorderWidth * 2, drawArea.Top + iBorderWidth * 1.5f, LeftAreaWidth - iBorderWidth * 4, LeftAreaWidth,
                        trackDisplayString, 0, 0, 0, false);
                }

                // Left area: Show the track number
                if (trackDisplayString == null)
                {
                    // With no display string, the label is the first track the view filter shows,
                    // printed 1-based: track 0 prints "1".
                    String trackNum = "";
                    UInt16 usTrack = 0;
                    songIter.viewFilter.GetFirstTrackShown(ref usTrack);
                    // usTrack + 1 is computed as an int, so 65535 prints 65536 instead of wrapping
                    // to 0.
                    trackNum += usTrack + 1;
                    drawDevice.DrawText("Arial", 10, drawArea.Left + iBorderWidth * 2, drawArea.Top + iBorderWidth * 1.5f, LeftAreaWidth, LeftAreaWidth,
                        trackNum, 0, 0, 0, false);
                }

                
            }


            // Subtract out the spaces we've used, so the client track display knows how much space we have
            if (LeftAreaWidth == 0)
            {
                drawArea.Left += iBorderWidth;
                drawArea.Width -= iBorderWidth;
            }
            else
            {
                // The +3 steps past the two divider lines. Example with defaults, Left 0, Width
                // 500: Left becomes 5 + 80 + 3 = 88 and Width 412, then the right-border step
                // below leaves 407.
                drawArea.Left += iBorderWidth + LeftAreaWidth + 3;
                drawArea.Width -= (iBorderWidth + LeftAreaWidth + 3);
            }

            // Reserves the right-hand border in every case.
            drawArea.Width -= iBorderWidth;

            // The vertical inset depends on the master/slave role. Example Top 0, Height 200:
            // MASTER gives Top 5, Height 194, a 1-pixel bottom gap; SLAVE gives Top 1, Height 194,
            // a 5-pixel bottom gap; NEITHER gives Top 5, Height 190.
            if (eMasterSlave == MasterSlave.MASTER)
            {
                drawArea.Top += iBorderWidth;
                drawArea.Height -= (1 + iBorderWidth);
            }
            else if (eMasterSlave == MasterSlave.SLAVE)
            {
                drawArea.Top += 1;
                drawArea.Height -= (iBorderWidth + 1);
            }
            else
            {
                drawArea.Top += iBorderWidth;
                drawArea.Height -= (iBorderWidth * 2);
            }
        }

        /// <summary>
        /// Empty hook; subclasses override it to react when the render size changes.
        /// </summary>
        public virtual void RenderSizeChanged()
        {

        }
    }
}
