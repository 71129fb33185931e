/*
 * Draws a track as wave clips instead of notes. Each cue-point text message whose parsed file name
 * is in the shared wave cache becomes a waveform, drawn from the cue's time for the clip's length
 * over bar and beat guidelines. Draw must call DrawBarGuidelines first, because that call sets
 * oLastVisibleTime, where the tempo scan, TimeToX and the message loop all stop. For each cue,
 * CalcWaveStartStop finds the part of the file inside the view and OverlapWithLast gives it a row,
 * so overlapping clips stack. DrawWave then turns that span back into ticks across tempo changes,
 * and DrawWaveSection paints each channel. TimeToX and XToTime share m_dTicksToPixels, which Draw
 * sets each time it runs.
 */
using DrawWave;
using RenroRel.GenericDraw;
using JalreLin;
using RenroRel.MSong;
using SharpDX.Direct2D1;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenroRel.TrackDraw
{
    /// <summary>
    /// Visible part of one cue's wave clip, built by CalcWaveStartStop and read by DrawWave and
    /// DrawWaveSection.
    /// </summary>
    public class WavePlayInfo
    {
        public IWaveform wavef;
        public double waveStartTime;      //microseconds, inside wave file
        public double waveEndTime;        //microseconds, inside wave file
        public double viewStartTime;      //microseconds, from viewing window x=0
        /// <summary>
        /// Tick where drawing of the clip begins: the view's left edge when the clip is already
        /// playing there, otherwise the cue's own tick.
        /// </summary>
        public int drawStartTimeTicks;
        /// <summary>
        /// Position of the cue message within its time step, passed on through NotePosNotifyFunc
        /// for the first channel.
        /// </summary>
        public int drawStartMsgPos;
        /// <summary>
        /// Row set by OverlapWithLast; DrawWaveSection splits the height evenly among all rows and
        /// draws the clip in this one.
        /// </summary>
        public int verticalSlot;
    }

    /// <summary>
    /// Track view whose contents are wave clips started by cue points, with bar lines and bar
    /// numbers instead of a pitch or controller grid.
    /// </summary>
    public class WaveDraw : BaseTrackDraw
    {
        private const int graphMargin = 5;
        /// <summary>
        /// Index into MEnums.iaControllerRangesHigh used by MIDIValueToY to scale values.
        /// </summary>
        public byte ucControllerViewed = 64;
        private int graphHeight;
        private DrawRect wholeSubWin;
        private double m_dXScale = 1.0;
        private double m_dYScale = 1.0;
        /// <summary>
        /// Pixels per tick, e.g. 96 pixels per quarter at scale 1.0 with 480 ticks per quarter
        /// gives 0.2.
        /// </summary>
        private double m_dTicksToPixels;
        /// <summary>
        /// Shared cache keyed by the file name parsed from cue text; cues whose name has no entry
        /// are not drawn.
        /// </summary>
        private Dictionary<string, IWaveform> waveCache;

        public WaveDraw(Song song, ViewFilter viewFilter, ViewOptions viewOpts, NotePosNotify npnf, GetSnapResolution gsr, Dictionary<string, IWaveform> inWaveCache)
            : base(song, viewFilter, npnf, gsr, viewOpts)
        {
            this.waveCache = inWaveCache;
            // Limits the filter to text messages of the cue-point kind, the only messages Draw
            // turns into clips.
            viewFilter.SetShowOnlyType(MidiMsg.MidiMsgType.MIDIMSG_TEXT);
            viewFilter.SetShowOnlyDetail((int)MidiMsgText.TextType.TT_CUE_POINT);
        }

        public override bool EnsurePitchIsShown(byte ucPitch, ref double dNewVertScrollPos)
        {
            // No pitch axis exists here, so every pitch counts as shown.
            return true;
        }

        public override void DrawSelectedNote(DeviceDraw drawDevice, bool bTimerFlash, DrawRect noteRect, int iNoteType)
        {
            if (bTimerFlash)
            {
                drawDevice.DrawRectangle(noteRect, 255, 0, 0);
            }
            else
            {
                drawDevice.DrawRectangle(noteRect, 0, 0, 0);
            }
        }

        public override double XScale()
        {
            return 1.0f;
        }

        public override double YScale()
        {
            return 1.0f;
        }

        public override void RenderSizeChanged()
        {
            base.RenderSizeChanged();
        }

        public override void SetVertScrollPos(double dVerticalScrollValue)
        {
        }

        /// <summary>
        /// Greedy row assignment: the new clip takes the first row whose last clip has ended by its
        /// start (equal times count as free), else a new row is appended. Both lists hold one entry
        /// per row and are updated together. Example: A in row 0 ends at 3 s; B starting at 1 s
        /// opens row 1; C starting at 4 s reuses row 0.
        /// </summary>
        private void OverlapWithLast(List<double> startTimes, List<double> endTimes, double newStartTime, double newEndTime, out int verticalSlot)
        {
            for (int i = 0; i < startTimes.Count; i++)
            {
                if (newStartTime >= endTimes[i])
                {
                    startTimes[i] = newStartTime;
                    endTimes[i] = newEndTime;
                    verticalSlot = i;
                    return;
                }
            }

            verticalSlot = startTimes.Count;
            startTimes.Add(newStartTime);
            endTimes.Add(newEndTime);
        }

        public override void Draw(DeviceDraw drawDevice, ref DrawRect drawArea, ref DrawRect noteArea, bool bIsSelectedTrack, MasterSlave eMasterSlave, SelectionRange selRange, Instrument placementInstrument)
        {
            wholeSubWin = drawArea;
            // A copy is passed to the base draw, so changes it makes to that area never reach the
            // caller's noteArea.
            DrawRect viewArea = new DrawRect(drawArea.X, drawArea.Y, drawArea.Width, drawArea.Height);
            Instrument dummyInstrument = new Instrument((byte)124);
            this.LoadInstrumentBitmap(dummyInstrument);
            base.Draw(drawDevice, ref drawArea, ref viewArea, bIsSelectedTrack, eMasterSlave, selRange, dummyInstrument);

            noteArea.Top = drawArea.Top;
            noteArea.Height = drawArea.Height;
            this.noteDrawArea = noteArea;

            // Must be set before DrawBarGuidelines and TimeToX, which both read it.
            this.m_dTicksToPixels = viewOptions.m_iQuarterNumPixels * m_dXScale / songIter.GetSong().GetTicksPerQuarter();
            // Set before the bar lines, so the last one, past the right edge, is clipped.
            drawDevice.SetClippingRegion(drawArea);
            // Besides drawing, this sets oLastVisibleTime to the bar boundary at or past the right
            // edge; everything below stops there.
            this.DrawBarGuidelines(drawDevice, drawArea);

            // The note area handed back to the caller becomes the whole draw area.
            noteArea = drawArea;
            this.noteDrawArea = drawArea;

            SongIter drawIter = new SongIter(songIter);

            // Time
            uint ui32Tempo = drawIter.GetSong().GetTempoAt(m_LeftEdgeTime);
            // Tempo values are microseconds per quarter note, so tempo × ticks ÷ ticks-per-quarter
            // gives microseconds.
            MidiTime oPrevTempoTime = m_LeftEdgeTime;
            uint ui32LastTempo = ui32Tempo;
            MidiTime oNextTempoTime = new MidiTime(m_LeftEdgeTime.ticks);

            // assuming from previous tempo time, adjust as needed for next tempos (if any exist)
            double dDrawAreaMicroSec = 0; // assume 0 starting tempo time
            // Sums the view's length in microseconds segment by segment. NextTempo moves
            // oNextTempoTime to the next change and returns its tempo in ui32LastTempo, while
            // ui32Tempo still holds the tempo of the segment just ended. Example: 960 ticks at
            // 500000 with 480 per quarter adds 1,000,000.
            while (oNextTempoTime < oLastVisibleTime && drawIter.GetSong().NextTempo(ref oNextTempoTime, ref ui32LastTempo))
            {
                // protect against bad tempo times (extending passed last visible time
                //-----------------
                if (oNextTempoTime.ticks > oLastVisibleTime.ticks)
                {
                    oNextTempoTime = oLastVisibleTime;
                }

                // time this tempo is active
                //-----------------
                dDrawAreaMicroSec += (double)ui32Tempo * (oNextTempoTime.ticks - oPrevTempoTime.ticks) / drawIter.GetSong().GetTicksPerQuarter();

                ui32Tempo = ui32LastTempo;
                oPrevTempoTime = oNextTempoTime;
            }
            // Adds the stretch after the last tempo change up to the end of the view.
            if (oPrevTempoTime < oLastVisibleTime)
            {
                dDrawAreaMicroSec += (double)ui32Tempo * (oLastVisibleTime.ticks - oPrevTempoTime.ticks) / drawIter.GetSong().GetTicksPerQuarter();
            }

            double dTrackStartTimeMicroseconds = 0;
            drawIter.GetSong().TicksToSeconds(this.m_LeftEdgeTime, ref dTrackStartTimeMicroseconds);
            // TicksToSeconds gives seconds; converted here to microseconds, to match the wave
            // times.
            dTrackStartTimeMicroseconds *= 1000000.0;

            List<WavePlayInfo> currentWaves = new List<WavePlayInfo>();
            List<double> verticalStartTime = new List<double>();
            List<double> verticalEndTime = new List<double>();
            int vertCount = 0;
            // Scanning starts at the top of the song, not the left edge, because a clip cued
            // before the view may still be playing inside it; CalcWaveStartStop drops clips that
            // have already ended.
            drawIter.TimeToTop();
            while (drawIter.TimeNotEnd() && drawIter.GetCurrentTime() < oLastVisibleTime)
            {
                MidiMsg oIterMsg;
                drawIter.MsgToTop();
                while (drawIter.MsgNotEnd())
                {
                    oIterMsg = drawIter.MsgX();

                    if (oIterMsg.GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_TEXT)
                    {
                        MidiMsgText iterText = (MidiMsgText)oIterMsg;
                        if (iterText.GetTextType() == MidiMsgText.TextType.TT_CUE_POINT)
                        {
                            string waveFileName;
                            int cueNumber;
                            bool isParsedFormat = iterText.ParseWaveText(out waveFileName, out cueNumber);
                            if (isParsedFormat && waveCache.ContainsKey(waveFileName))
                            {
                                WavePlayInfo wavePlay = CalcWaveStartStop(drawIter, waveFileName, dTrackStartTimeMicroseconds, dDrawAreaMicroSec);
                                if (wavePlay != null)
                                {
                                    currentWaves.Add(wavePlay);

                                    // The row interval is in view-relative microseconds: from
                                    // where the clip appears to where its visible part ends.
                                    OverlapWithLast(verticalStartTime, verticalEndTime, wavePlay.viewStartTime, wavePlay.viewStartTime + wavePlay.waveEndTime - wavePlay.waveStartTime, out wavePlay.verticalSlot);
                                    vertCount = Math.Max(vertCount, verticalStartTime.Count);
                                }
                            }
                        }
                    }

                    drawIter.MsgNext();
                }

                drawIter.TimeNextFiltered();
            }

            // Drawing waits until every cue has a row, so vertCount is final and all clips share
            // the same row height.
            foreach (WavePlayInfo wave in currentWaves)
            {
                DrawWave(drawDevice, noteArea, wave, vertCount, drawIter.GetSong());
            }

            drawDevice.UnsetClippingRegion();
        }

        /// <summary>
        /// Offsets are measured from the cue. waveStartTime is how far into the file the left edge
        /// falls, floored at 0. waveEndTime is how far the right edge falls, capped at the file
        /// length. Example: view starting at 10 s and lasting 5 s, cue at 8 s, 4 s file gives 2 s
        /// to 4 s, drawn from the left edge. With the cue at 12 s it gives 0 to 3 s, drawn from 2 s
        /// into the view.
        /// </summary>
        private WavePlayInfo CalcWaveStartStop(SongIter drawIter, string waveFileName, double dViewStartMicrosecs, double viewTotalMicroseconds)
        {
            WavePlayInfo ret = new WavePlayInfo();

            double dCueStart = 0;
            drawIter.GetSong().TicksToSeconds(drawIter.GetCurrentTime(), ref dCueStart);
            dCueStart *= 1000000.0;

            ret.wavef = waveCache[waveFileName];
            ret.waveStartTime = dViewStartMicrosecs - dCueStart;
            ret.waveEndTime = dViewStartMicrosecs + viewTotalMicroseconds - dCueStart;

            ret.waveStartTime = Math.Max(0.0, ret.waveStartTime);
            if (ret.wavef.SecondsLength * 1000000.0 < ret.waveEndTime)
            {
                ret.waveEndTime = ret.wavef.SecondsLength * 1000000.0;
            }

            // Happens when the file has ended before the view starts; the caller then skips this
            // cue.
            if (ret.waveEndTime < ret.waveStartTime)
            {
                return null;
            }

            if (ret.waveStartTime > 0.0)
            {
                ret.viewStartTime = 0;
                ret.drawStartTimeTicks = m_LeftEdgeTime.ticks;
            }
            else
            {
                ret.viewStartTime = dCueStart - dViewStartMicrosecs;
                ret.drawStartTimeTicks = drawIter.GetCurrentTime().ticks;
            }

            // Uses the iterator's current message, which is the cue being handled.
            ret.drawStartMsgPos = drawIter.MsgPos();
            return ret;
        }

        private void DrawWaveSection(DeviceDraw drawDevice, DrawRect drawArea, WavePlayInfo wavePlay, int numYSections, Song song, int numTicksLen)
        {
            DrawWaveform dw = new DrawWaveform();

            // Each channel recomputes the same row and horizontal span, then takes its own share
            // of that height.
            for (int i = 0; i < wavePlay.wavef.NumChannels(); i++)
            {
                DrawRect drawRectWholeChannel = new DrawRect(drawArea.Left, drawArea.Top, drawArea.Width, drawArea.Height);

                if (numYSections > 1)
                {
                    int height = (int)drawRectWholeChannel.Height;
                    // Example: height 120 with 3 rows puts row 2 at top + 80, 40 pixels high.
                    drawRectWholeChannel.Top = drawRectWholeChannel.Top + (height * wavePlay.verticalSlot / numYSections);
                    drawRectWholeChannel.Height = height / numYSections;
                }

                float startX = 0;
                // TimeToX gives X relative to the area's left edge; if either end is out of view,
                // this channel and any later ones are not drawn.
                if (this.TimeToX(wavePlay.drawStartTimeTicks, ref startX))
                {
                    drawRectWholeChannel.Left += (int)startX;
                }
                else
                {
                    return;
                }

                float endX = 0;
                if (this.TimeToX(wavePlay.drawStartTimeTicks + numTicksLen, ref endX))
                {
                    // Left already includes drawArea.Left + startX, so the width comes to endX −
                    // startX.
                    drawRectWholeChannel.Width = drawArea.Left + (int)endX - drawRectWholeChannel.Left;
                }
                else
                {
                    return;
                }

                if (i == 0)
                {
                    NotePosNotifyFunc(drawRectWholeChannel.Left, drawRectWholeChannel.Top, drawRectWholeChannel.Right, drawRectWholeChannel.Bottom, wavePlay.drawStartTimeTicks, 0, wavePlay.drawStartMsgPos, 0);
                }

                // Integer share per channel, e.g. a 40-pixel row with 2 channels gives 20 each;
                // the 1-pixel shift below keeps clear of the row's top edge.
                int heightN = (int)(drawRectWholeChannel.Height) / wavePlay.wavef.NumChannels();
                DrawRect drawRectSingleChannel = new DrawRect(drawRectWholeChannel);
                drawRectSingleChannel.Top += (i * heightN) + 1;
                drawRectSingleChannel.Height = heightN;

                long bgColor = 0xffe6e6e6; // very light grey
                // The value is packed as alpha, red, green, blue from high byte to low, and the
                // bytes are passed as red, green, blue, alpha.
                drawDevice.DrawRectangle(drawRectSingleChannel, (byte)((bgColor >> 16) & 0x0ff), (byte)((bgColor >> 8) & 0x0ff), (byte)((bgColor >> 0) & 0x0ff), (byte)((bgColor >> 24) & 0x0ff));

                // DrawWaveform takes seconds, so the microsecond bounds are divided by one
                // million.
                dw.Draw((RenderTarget)drawDevice.GetRenderDevice(), drawRectSingleChannel, wavePlay.wavef, i, wavePlay.waveStartTime / 1000000.0, wavePlay.waveEndTime / 1000000.0, null);

                if (i > 0)
                {
                    // Separator between stacked channels.
                    drawDevice.DrawLine(drawRectSingleChannel.Left, drawRectSingleChannel.Top, drawRectSingleChannel.Right, drawRectSingleChannel.Top);
                }
            }
        }

        /// <summary>
        /// Converts the clip's visible span from microseconds to ticks across tempo changes, so its
        /// pixel width follows the song's timing. Whole tempo segments are added while the clip
        /// outlasts them. The rest is converted at the tempo in force: microseconds ×
        /// ticks-per-quarter ÷ tempo, e.g. 1,000,000 × 480 ÷ 500000 = 960 ticks.
        /// </summary>
        private void DrawWave(DeviceDraw drawDevice, DrawRect drawArea, WavePlayInfo wavePlay, int numYSections, Song song)
        {
            uint ui32Tempo = song.GetTempoAt(wavePlay.drawStartTimeTicks);
            MidiTime oPrevTempoTime = wavePlay.drawStartTimeTicks;
            uint ui32LastTempo = ui32Tempo;
            MidiTime oNextTempoTime = new MidiTime(0);
            int numTicksLen = 0;
            double waveMicrosReached = wavePlay.waveStartTime;
            while (oNextTempoTime < oLastVisibleTime && song.NextTempo(ref oNextTempoTime, ref ui32LastTempo))
            {
                double microsecondsInTempo = (ui32Tempo * (oNextTempoTime.ticks - oPrevTempoTime.ticks)) / (double)song.GetTicksPerQuarter();
                double microsLeft = wavePlay.waveEndTime - waveMicrosReached;

                // stop here.  we are finished.
                if (microsLeft < microsecondsInTempo)
                {
                    break;
                }

                // This tempo's whole span is used up; the rest of the clip starts at the change.
                numTicksLen += oNextTempoTime.ticks - oPrevTempoTime.ticks;
                waveMicrosReached += microsecondsInTempo;

                ui32Tempo = ui32LastTempo;
                oPrevTempoTime = oNextTempoTime;
            }
            numTicksLen += (int)(((wavePlay.waveEndTime - waveMicrosReached) * song.GetTicksPerQuarter()) / ui32Tempo);
            this.DrawWaveSection(drawDevice, drawArea, wavePlay, numYSections, song, numTicksLen);
        }

        /// <summary>
        /// Walks bar by bar from the bar holding the left edge. It draws each bar number at the
        /// bar's left, the bar line at its right, and short beat marks back from that line. It
        /// stops once a line reaches the area's width.
        /// </summary>
        private void DrawBarGuidelines(DeviceDraw drawDevice, DrawRect drawArea)
        {
            int i_BarAtTime_Ticks, i;
            int o_Measure = 0, o_Beat = 0, o_Pulse = 0;
            bool bNewTimeKeySignatureFound = false;
            bool bDone = false;
            TimeAndKeySignature oCurTimeKeySig = null;
            MidiTime oTicksPerBar;

            // Goto time to start drawing lines at
            i_BarAtTime_Ticks = m_LeftEdgeTime.ticks;
            songIter.GetSong().TimeKeyAt(new MidiTime(i_BarAtTime_Ticks), out oCurTimeKeySig);

            // Get the num ticks in ?bar intervals
            oTicksPerBar = new MidiTime((int)(songIter.GetSong().GetTicksPerQuarter() * oCurTimeKeySig.GetFraction() * 4));
            // Pixels per beat: one bar's width in pixels divided by the numerator.
            int iNumPixelsPerBeat = (int)(oTicksPerBar.ticks * m_dTicksToPixels / oCurTimeKeySig.GetNumerator());

            // Get left offset to start drawing the grid from
            int iBarX;
            MidiTime oTicksIntoBar = default(MidiTime);
            songIter.GetSong().TicksToBarTime(new MidiTime(i_BarAtTime_Ticks), ref o_Measure, ref o_Beat, ref o_Pulse, ref oTicksIntoBar);

            i_BarAtTime_Ticks = i_BarAtTime_Ticks - oTicksIntoBar.ticks;
            // Negative start: the left edge's offset into its bar, so the first bar line lands at
            // the right place.
            iBarX = -(int)((o_Beat * iNumPixelsPerBeat + o_Pulse * m_dTicksToPixels));

            float fXScaleFactor = (float)(4 * m_dYScale);
            do
            {
                // Draw bar number
                if (viewOptions.m_bShowBarNumbers && iBarX >= 0)
                {
                    DrawBarNumber(o_Measure, drawDevice, drawArea.Left + iBarX, drawArea.Top);
                }

                o_Measure++;
                iBarX += (int)(oTicksPerBar.ticks * m_dTicksToPixels);

                if (iBarX >= drawArea.Width)
                {
                    bDone = true;
                }

                // Records the start of the bar being finished, before the tick counter moves on.
                oLastBarStartTime = new MidiTime(i_BarAtTime_Ticks);
                drawDevice.DrawLine(drawArea.Left + iBarX,
                    drawArea.Top, drawArea.Left + iBarX, drawArea.Bottom,
                    112, 128, 144);

                // Beat marks run leftward from the new bar line, one per beat after the first,
                // skipping any left of the view.
                i = iBarX - iNumPixelsPerBeat;
                for (o_Beat = 1; o_Beat < oCurTimeKeySig.GetNumerator(); o_Beat++)
                {
                    if (i >= 0)
                        drawDevice.DrawLine(drawArea.Left + i, drawArea.Top, drawArea.Left + i, drawArea.Top + fXScaleFactor,
                            112, 128, 144);

                    i -= iNumPixelsPerBeat;
                }

                i_BarAtTime_Ticks += oTicksPerBar.ticks;
                songIter.GetSong().NextTimeKeyAt(new MidiTime(i_BarAtTime_Ticks), out oCurTimeKeySig, out bNewTimeKeySignatureFound);
                if (bNewTimeKeySignatureFound)
                {
                    oTicksPerBar = new MidiTime((int)(songIter.GetSong().GetTicksPerQuarter() * oCurTimeKeySig.GetFraction() * fXScaleFactor));
                    iNumPixelsPerBeat = (int)(oTicksPerBar.ticks * m_dTicksToPixels / oCurTimeKeySig.GetNumerator());
                }
            } while (!bDone);

            // The tick of the last line drawn, a bar boundary at or past the right edge; Draw and
            // TimeToX stop here.
            oLastVisibleTime = new MidiTime(i_BarAtTime_Ticks);
        }

        private void DrawBarNumber(int lAtBar, DeviceDraw drawDevice, float fStartX, float fStartY)
        {
            string szBarNum = "";
            // Measures count from zero internally and are shown starting at one.
            szBarNum += (lAtBar + 1);
            drawDevice.DrawText("Arial", 11, fStartX + 5, fStartY, 50, 10, szBarNum, 0, 0, 0);
        }

        public override float MIDIValueToY(int controllerValue)
        {
            // Integer division: ranges below 127 give 0 here.
            int valueScale = MEnums.iaControllerRangesHigh[ucControllerViewed] / 127;
            return this.noteDrawArea.Bottom - graphMargin - ((controllerValue + 1) / valueScale) * graphHeight / 127;
        }

        public override DrawRect GetSubWinPlayBarRect()
        {
            // Stays an empty rectangle when the play bar is outside the visible range.
            DrawRect drawWindowRect = new DrawRect();
            float iX = 0;
            if (this.TimeToX(playbarTime, ref iX))
            {
                // Eight pixels wide, starting one pixel left of the play bar's X.
                drawWindowRect.Left = (int)(noteDrawArea.Left + iX - 1);
                drawWindowRect.Top = noteDrawArea.Top;
                drawWindowRect.Width = 8;
                drawWindowRect.Height = noteDrawArea.Height;
            }

            return drawWindowRect;
        }

        public override bool XToTime(
            int X, ref MidiTime oAtTime,
            bool bSnap,
            int iTicksPerQuarter)
        {
            // Negative X lies left of the view and yields no time.
            if (X < 0)
            {
                return false;
            }

            double adjustedTicks = X / m_dTicksToPixels;
            oAtTime = new MidiTime((int)(LeftEdgeTime + adjustedTicks));

            if (bSnap)
            {
                // Snaps down to a multiple of four quarters times the snap fraction, never below
                // one tick. Example: 480 per quarter and 0.25 gives 480, so tick 1000 becomes 960.
                int iSnapResolution = Math.Max(1, (int)(iTicksPerQuarter * 4 * GetSnapResolutionFunc()));
                oAtTime = new MidiTime((oAtTime.ticks / iSnapResolution) * iSnapResolution);
            }

            return true; // Success
        }

        public override bool TimeToX(
            MidiTime oTime,
            ref float X)
        {
            // Don't draw passed last visible time
            if (oTime > this.oLastVisibleTime)
            {
                return false;
            }

            oTime = oTime - LeftEdgeTime;

            // Don't allow negative time
            if (oTime < 0)
            {
                return false;
            }

            // X is relative to the view's left edge and truncated to whole pixels; callers add the
            // area's Left themselves.
            X = (int)(oTime.ticks * m_dTicksToPixels);
            return true; // Success
        }

        public override bool YToMIDIValue(int iY, ref int value)
        {
            // Values cannot be read back from a Y position in this view.
            return false;
        }
    }
}
