/*
 * Draws one MIDI controller of a song as a line graph in a track sub-window, and converts between
 * screen positions and controller values. Horizontal placement comes entirely from the two
 * delegates passed to the constructor, so the graph lines up with another track's time axis.
 * Vertical placement is computed here from the controller's range table. Draw must run before
 * MIDIValueToY, YToMIDIValue or GetSubWinPlayBarRect give meaningful results, because it stores
 * the note area and graph height they read. The constructor restricts the view filter to
 * control-change messages, and AutoSelectFirstControllerNum relies on that when it casts the first
 * message it finds.
 */
using System.Windows;
using RenroRel.MSong;
using JalreLin;
namespace RenroRel.TrackDraw
{
    public class ControllerDraw: BaseTrackDraw
    {
        /// <summary>
        /// Signatures matching XToTime and TimeToX, used to take over another track's mapping
        /// between time and position.
        /// </summary>
        public delegate bool    OtherTrackXToTime(int X, ref MidiTime oAtTime, bool bSnap, int iTicksPerQuarter);
        public delegate bool    OtherTrackTimeToX(MidiTime oTime, ref float X);

        /// <summary>
        /// Index into the MEnums controller tables; selects which controller is drawn and edited.
        /// Starts at 64 unless AutoSelectFirstControllerNum finds an event.
        /// </summary>
        public byte ucControllerViewed = 64;

        private const int graphMargin = 5;
        /// <summary>
        /// Vertical span available for values: the note area's height less the margin above and
        /// below. Set in Draw.
        /// </summary>
        private float graphHeight;
        private DrawRect wholeSubWin;
        private OtherTrackXToTime otherTrackXToTime;
        private OtherTrackTimeToX otherTrackTimeToX;

        public ControllerDraw(Song song, ViewFilter viewFilter, ViewOptions viewOpts, NotePosNotify npnf, GetSnapResolution gsr, OtherTrackXToTime otherXToTime, OtherTrackTimeToX otherTimeToX) : base(song, viewFilter, npnf, gsr, viewOpts)
        {
            // The filter is set before AutoSelectFirstControllerNum runs, so its iterator lands
            // only on control-change messages.
            viewFilter.SetShowOnlyType(MidiMsg.MidiMsgType.MIDIMSG_CONTROLCHANGE);
            AutoSelectFirstControllerNum();
            otherTrackXToTime = otherXToTime;
            otherTrackTimeToX = otherTimeToX;
        }

        /// <summary>
        /// Takes the controller number of the first message after the view's left edge; if there is
        /// none, ucControllerViewed keeps its current value.
        /// </summary>
        public void AutoSelectFirstControllerNum()
        {
            SongIter    iter = new SongIter(songIter);

            iter.GoToClosestTimeAfter(m_LeftEdgeTime);
            if (iter.TimeNotEnd())
            {
                MidiMsgControlChange c = (MidiMsgControlChange)iter.MsgX();
                ucControllerViewed = c.GetControllerNumber();
            }
        }

        /// <summary>
        /// Controller values are not laid out by pitch, so nothing needs scrolling into view and
        /// the request always reports success.
        /// </summary>
        public override bool EnsurePitchIsShown(byte ucPitch, ref double dNewVertScrollPos)
        {
            return true;
        }

        public override void DrawSelectedNote(GenericDraw.DeviceDraw drawDevice, bool bTimerFlash, DrawRect noteRect, int iNoteType)
        {

        }

        public override double XScale()
        {
            return 1;
        }
        public override double YScale()
        {
            return 1;
        }
        public override void RenderSizeChanged()
        {
            base.RenderSizeChanged();
        }
        public override void SetVertScrollPos(double dVerticalScrollValue)
        {

        }
        public override void Draw(GenericDraw.DeviceDraw drawDevice, ref DrawRect drawArea, ref DrawRect noteArea, bool bIsSelectedTrack, MasterSlave eMasterSlave, SelectionRange selRange, Instrument placementInstrument)
        {
            wholeSubWin = drawArea;
            trackDisplayString = MEnums.saControllerName[ucControllerViewed];

            // The base draw gets its own copy for the letters area. The note area's top and height
            // are then taken from drawArea, which is passed by ref and may have been changed by
            // the base call.
            DrawRect lettersArea = new DrawRect(drawArea.X, drawArea.Y, drawArea.Width, drawArea.Height);
            base.Draw(drawDevice, ref drawArea, ref lettersArea, bIsSelectedTrack, eMasterSlave, selRange, placementInstrument);
            noteArea.Top = drawArea.Top;
            noteArea.Height = drawArea.Height;

            noteDrawArea = noteArea;
            
            drawDevice.SetClippingRegion(drawArea);

            // Example: a note area 110 high gives graphHeight 100, leaving 5 pixels above and
            // below.
            graphHeight = noteArea.Height - graphMargin * 2;

            float X = noteArea.Left;
            // The line starts at the controller's default value, from the sub-window's left edge
            // to the note area's left edge; this point is also the start of the first segment.
            float Y = MIDIValueToY(MEnums.iaControllerDefaultVal[ucControllerViewed]);
            drawDevice.DrawLine(drawArea.Left, Y, X, Y, 34, 139, 34, 255);

            SongIter iter = new SongIter(songIter);

            // start at time just after the time at mouse position
            iter.GoToClosestTimeAfter(m_LeftEdgeTime);
            while (iter.TimeNotEnd() && iter.GetCurrentTime() < oLastVisibleTime)
            {
                MidiTime oTime;
                bool bIsSelected = selRange != null && iter.GetCurrentTime() >= selRange.oStartTime && iter.GetCurrentTime() <= selRange.oEndTime;
                oTime = iter.GetCurrentTime();

                iter.MsgToTop();
                while (iter.MsgNotEnd())
                {
                    if (iter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_CONTROLCHANGE)
                    {
                        MidiMsgControlChange c = (MidiMsgControlChange)iter.MsgX();
                        if (c.GetControllerNumber() == ucControllerViewed)
                        {
                            float pos = 0;
                            // An event with no X position is skipped, and the previous point stays
                            // as the start of the next segment.
                            if (TimeToX(iter.GetCurrentTime(), ref pos))

                            {
                                pos += noteArea.Left;
                                float nextY = MIDIValueToY(c.GetControlPos());
                                // Joins the previous point to this event, so successive values are
                                // connected by sloped segments rather than steps.
                                drawDevice.DrawLine(X, Y, pos, nextY, 34, 139, 34, 255);
                                X = pos;
                                Y = nextY;
                            }
                        }
                    }
                    iter.MsgNext();
                }
                iter.TimeNextFiltered();
            }


            // Carries the last value flat to the note area's right edge.
            drawDevice.DrawLine(X, Y, noteArea.Right, Y, 34, 139, 34, 255);
            drawDevice.UnsetClippingRegion();
        }

        public override float MIDIValueToY(int controllerValue)

        {

            // Integer division. A range top of 16383 gives a scale of 129, so the value 16383
            // reduces to 127 and sits at the top of the graph. A range top of 127 gives 1.
            int     valueScale = MEnums.iaControllerRangesHigh[ucControllerViewed] / 127;



            // Example: scale 1, value 63, graphHeight 100, bottom 200 gives 200 - 5 - 63 * 100 /
            // 127, about 145.4.
            return noteDrawArea.Bottom - graphMargin - controllerValue / valueScale * graphHeight / 127.0f;
        }

        public override DrawRect GetSubWinPlayBarRect()

        {

            DrawRect retRect = new DrawRect();

            float X = 0;



            if (TimeToX(playbarTime, ref X))
            {

                // The bar runs from 1 pixel left of the play time to 7 pixels right of it.
                // Example: note-area Left 100 and X 20.5 give Left 119 and Width 127 - 119 = 8.
                retRect.Left = (int)(noteDrawArea.Left + X - 1);

                retRect.Top = noteDrawArea.Top;

                retRect.Width = (int)(noteDrawArea.Left + X + 7) - retRect.Left;

                retRect.Height = noteDrawArea.Height;



                return retRect;

            }

            // Returns an empty rectangle when the play time has no X position.
            return new DrawRect();

        }
        /// <summary>
        /// Both conversions defer to the delegates. TimeToX returns X relative to the note area's
        /// left edge, which Draw and GetSubWinPlayBarRect add back.
        /// </summary>
        public override bool XToTime(int X, ref MidiTime oAtTime, bool bSnap, int iTicksPerQuarter)
        {

            return otherTrackXToTime(X, ref oAtTime, bSnap, iTicksPerQuarter);

        }

        public override bool TimeToX(MidiTime oTime, ref float X)

        {

            return otherTrackTimeToX(oTime, ref X);

        }

        /// <summary>
        /// Y in the top margin gives the range top, and Y in the bottom margin gives 0; between
        /// them the value falls linearly. Example: Top 0, graphHeight 100, range top 127, iY 55
        /// gives 127 - 50 / 100 * 127 = 63.5, truncated to 63. Always returns true.
        /// </summary>
        public override bool YToMIDIValue(int iY, ref int value)

        {

            if (iY < noteDrawArea.Top + graphMargin)

            {

                value = MEnums.iaControllerRangesHigh[ucControllerViewed];

            }

            else if (iY > noteDrawArea.Bottom - graphMargin)

            {

                value = 0;

            }

            else

            {

                value = (int)((MEnums.iaControllerRangesHigh[ucControllerViewed] - (double)(iY - noteDrawArea.Top - graphMargin) / graphHeight * MEnums.iaControllerRangesHigh[ucControllerViewed]));

            }

            return true;

        }

    }
}
