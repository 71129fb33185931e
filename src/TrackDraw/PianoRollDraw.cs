/*
 * Draws a piano-roll track: a keyboard down the left side, bar and beat lines, horizontal pitch
 * guidelines, note rectangles, and lyric or text labels stacked so they do not overlap. It also
 * converts between screen positions and song positions (X to ticks and back, Y to pitch). Draw
 * must run before the conversion methods are meaningful, because it sets the shared fields they
 * read: key height, ticks-to-pixels ratio, the pixel Y of the top pitch and the lowest visible
 * pitch. Inside Draw the keyboard is drawn first and shrinks the area to the note region. The bar
 * guidelines come next because they set the last visible time, which the pitch guidelines and
 * notes then use. Vertical scrolling is held as the top visible pitch, iHighPitchShown, which is
 * kept on a white key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenroRel.MSong;
using RenroRel.GenericDraw;
using JalreLin;


namespace RenroRel.TrackDraw
{
    public class PianoRollDraw : BaseTrackDraw
    {
        /// <summary>
        /// Indexed by pitch % 12. Each entry is an offset in twelfths of a key height from the top
        /// of a 7-key-high octave, and NotePosToPixelY scales it by iKeyHeight / 12. Entries shrink
        /// as pitch rises, so higher notes sit higher on screen.
        /// </summary>
        private static int[] iaKeyYPos = { 73, 67, 61, 55, 49, 37, 31, 25, 19, 13, 7, 1 };
        /// <summary>
        /// Maps pitch % 12 to a white-key index within the octave (0 to 6). An entry equal to the
        /// one before it marks a black key: index 1 repeats index 0, so pitch 61 counts as black
        /// and is moved down to 60.
        /// </summary>
        private static int[] iaNoteToScroller = { 0, 0, 1, 1, 2, 3, 3, 4, 4, 5, 5, 6 };

        /// <summary>
        /// Both scales are read from viewOptions at the start of each Draw and multiply key height,
        /// key width and ticks-to-pixels.
        /// </summary>
        double m_dXScale = 1.0;
        double m_dYScale = 1.0;
        double lastDrawXScale = 1.0;
        double lastDrawYScale = 1.0;

        /// <summary>
        /// Reused by DrawNote for each note's screen rectangle; its final value is what
        /// NotePosNotifyFunc receives.
        /// </summary>
        DrawRect drwRect;
        /// <summary>
        /// The whole area passed to the last Draw, recorded before the panner and keyboard take
        /// space from it.
        /// </summary>
        DrawRect wholeSubWin;

        /// <summary>
        /// Bars visible in the last draw, including the fraction of the last bar cut off at the
        /// right edge; rebuilt by DrawBarGuidelines.
        /// </summary>
        float numBarsInView = 0;
        /// <summary>
        /// Pixels per tick, equal to pixels per quarter times scale divided by ticks per quarter.
        /// At 96 px, scale 1 and 480 ticks this is 0.2. Shared by every time/X conversion.
        /// </summary>
        double m_dTicksToPixels;
        int m_iLineWidth;
        /// <summary>
        /// Absolute pixel Y of iHighPitchShown in NotePosToPixelY's layout. CalcNotePos subtracts
        /// it so the top visible pitch lands at the top of the note area.
        /// </summary>
        int iHighNoteY;
        /// <summary>
        /// Lowest pitch that fits under iHighPitchShown, computed in Draw and used by
        /// EnsurePitchIsShown to keep the same span when scrolling down.
        /// </summary>
        int iLowPitchShown;
        int iHighPitchShown = 74; // C(5) is the highest guideline
        /// <summary>
        /// Height of one white-key row in pixels, 30 times the draw scale. Every vertical
        /// measurement is a multiple or fraction of it.
        /// </summary>
        int iKeyHeight = 30;
        /// <summary>
        /// Left at -1 until the first Draw sets it to 200 times the scale.
        /// </summary>
        public int iPianoKeysWidth = -1;

        /// <summary>
        /// Lyric stacking state, reset at each Draw. It holds the right edges of the last two
        /// labels and the row of the last one, so DrawLyric can move an overlapping label to
        /// another row.
        /// </summary>
        float fLastLyricX2Pos = 0;
        float f2ndToLastLyricX2Pos = 0;
        float fLastLyricYPos = -1;

        /// <summary>
        /// These colour tables are filled once, on the first Draw, and indexed by octave:
        /// guideLinePens for pitch lines, octaveColors for notes and octaveColorsLight for piano
        /// keys.
        /// </summary>
        List<Tuple<byte, byte, byte>> guideLinePens = new List<Tuple<byte, byte, byte>>();
        List<Tuple<byte, byte, byte, byte>> octaveColors = new List<Tuple<byte, byte, byte, byte>>();
        List<Tuple<byte, byte, byte>> octaveColorsLight = new List<Tuple<byte, byte, byte>>();



        public PianoRollDraw(Song song, ViewFilter viewFilter, ViewOptions viewOpts, NotePosNotify npnf, GetSnapResolution gsr)
            : base(song, viewFilter, npnf, gsr, viewOpts)
        {
        }

        public override float MIDIValueToY(int value)
        {
            return 0;
        }

        /// <summary>
        /// Moves the top visible pitch when ucPitch is off-screen and reports the matching scroll
        /// value through dNewVertScrollPos. It returns false and leaves both unchanged when the
        /// pitch is already in range. The scroll value 1 - (high - 24) / 96 is the inverse of
        /// SetVertScrollPos.
        /// </summary>
        public override bool EnsurePitchIsShown(byte ucPitch, ref double dNewVertScrollPos)
        {
            if (ucPitch > iHighPitchShown)
            {
                // Two pitches of headroom, capped at 120. Example: pitch 80 gives 82, which is
                // black and drops to 81. The scroll value is then 1 - 57 / 96 = 0.40625, and
                // SetVertScrollPos maps that back to 120 - 39 = 81.
                iHighPitchShown = Math.Min(ucPitch + 2, 120);
                if ((iHighPitchShown % 12 > 0) && (iaNoteToScroller[iHighPitchShown % 12] == iaNoteToScroller[(iHighPitchShown % 12) - 1]))
                    iHighPitchShown--;
                EnsureHighPitchNotBlackKey();
                dNewVertScrollPos = 1.0 - (iHighPitchShown - 24.0) / 96.0;
                return true;
            }
            else if (ucPitch < iLowPitchShown)
            {
                // Keeps the current span and puts the requested pitch two above the bottom, with
                // the top floored at 24. Example: top 74, low 40, pitch 30 gives 30 + 34 - 2 = 62,
                // a white key. iLowPitchShown is only recomputed on the next Draw.
                iHighPitchShown = Math.Max(ucPitch + (iHighPitchShown - iLowPitchShown) - 2, 24);
                if ((iHighPitchShown % 12 > 0) && (iaNoteToScroller[iHighPitchShown % 12] == iaNoteToScroller[(iHighPitchShown % 12) - 1]))
                    iHighPitchShown--;
                EnsureHighPitchNotBlackKey();
                dNewVertScrollPos = 1.0 - (iHighPitchShown - 24.0) / 96.0;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Outlines the note in red on flash ticks and in black otherwise; iNoteType does not
        /// affect the result.
        /// </summary>
        public override void DrawSelectedNote(DeviceDraw drawDevice, bool bTimerFlash, DrawRect noteRect, int iNoteType)
        {
            if (bTimerFlash)
                drawDevice.DrawRectangle(noteRect, 255, 0, 0, 255);
            else
                drawDevice.DrawRectangle(noteRect, 0, 0, 0, 255);
        }

        public override double XScale()
        {
            return m_dXScale;
        }

        public override double YScale()
        {
            return m_dYScale;
        }

        public override void RenderSizeChanged()
        {
            base.RenderSizeChanged();
        }

        /// <summary>
        /// Always returns true. With a saved position, it returns that value. Otherwise it picks
        /// one that puts the highest upcoming note at the top of the view, saves it and applies it.
        /// </summary>
        public override bool GetVertScrollPos(out double scrollPos, int height)
        {
            if (vertScrollPos == -1)	//-1 means no saved vert scroll pos
            {
                songIter.GoToClosestTimeAfter(m_LeftEdgeTime);
                if (!songIter.TimeNotEnd())    //no notes are after the m_LeftEdgeTime
                {

                    scrollPos = .4;
                }
                else
                {
                    byte iMinPitch, iMaxPitch;    //find out how to scroll so that both time and pitch are visible
                    // Looks ahead 48 quarter notes from the first note at or after the left edge.
                    // That is 23040 ticks at 480 ticks per quarter.
                    MidiTime tMaxTime = new MidiTime(songIter.GetCurrentTime().ticks + songIter.GetSong().GetTicksPerQuarter() * 4 * 12);
                    songIter.GetPitchRange(out iMinPitch, out iMaxPitch, tMaxTime);
                    if (iMaxPitch == 0)	//dummy pitch, wasn't no pitch with highest below
                    {
                        scrollPos = .4;
                    }
                    else
                    {
                        // Same mapping as EnsurePitchIsShown, so SetVertScrollPos turns it back
                        // into roughly iMaxPitch as the top pitch. The fallback 0.4 gives 120 - 38
                        // = 82, which becomes 81 after the black-key check.
                        scrollPos = 1 - ((iMaxPitch - 24.0) / 96.0);

                    }
                }
                // Saving here makes later calls return the stored value instead of rescanning the
                // song, and it also sets iHighPitchShown.
                SetVertScrollPos(scrollPos);    //save its value for later
            }
            else
            {
                scrollPos = vertScrollPos;
            }
            return true;
        }


        /// <summary>
        /// Steps the top pitch down one semitone when it is a black key. Black keys are never
        /// adjacent, so one step always reaches a white key.
        /// </summary>
        private void EnsureHighPitchNotBlackKey()
        {
            if ((iHighPitchShown % 12 > 0) && (iaNoteToScroller[iHighPitchShown % 12] == iaNoteToScroller[(iHighPitchShown % 12) - 1]))
                iHighPitchShown--;
        }

        public override void SetVertScrollPos(double dVerticalScrollValue)
        {
            base.SetVertScrollPos(dVerticalScrollValue);
            // Maps 0 to pitch 120 and 1 to pitch 24, in 96 semitones across the range. Example:
            // 0.5 gives 72.
            iHighPitchShown = 120 - (int)(96 * dVerticalScrollValue);
            EnsureHighPitchNotBlackKey();

        }

        /// <summary>
        /// Draws one frame. The panner comes first, then the keyboard, then bar lines (which set
        /// oLastVisibleTime), then pitch lines and notes that depend on it. noteArea and
        /// noteDrawArea end up as the region to the right of the keys.
        /// </summary>
        public override void Draw(DeviceDraw drawDevice, ref DrawRect drawArea, ref DrawRect noteArea, bool bIsSelectedTrack, MasterSlave eMasterSlave, SelectionRange selRange, Instrument placementInstrument)
        {
            wholeSubWin = drawArea; //for thin playbar, for GetSubWinPlayBarRect
            LoadInstrumentBitmap(placementInstrument);

            base.Draw(drawDevice, ref drawArea, ref noteArea, bIsSelectedTrack, eMasterSlave, selRange, placementInstrument);   //draw panner
            // Reset in case the base draw changed drawArea; it is overwritten again after the
            // keyboard takes its width.
            noteArea = drawArea;

            m_dXScale = viewOptions.GetDrawScale();
            m_dYScale = viewOptions.GetDrawScale();

            lastDrawXScale = m_dXScale;
            lastDrawYScale = m_dYScale;

            // The key height follows the X scale, which equals the Y scale because both come from
            // the same view option.
            iKeyHeight = (int)(30.0 * m_dXScale);
            drawDevice.SetClippingRegion(drawArea);
            m_iLineWidth = (int)((0.5 * m_dYScale >= 1.0) ? (0.5 * m_dYScale) : 1);//when it is less then 1, nothing is right.

            // Must follow the iKeyHeight update, because the Y position scales with key height.
            iHighNoteY = NotePosToPixelY(iHighPitchShown, iKeyHeight);

            // Filled only while empty, so later Draw calls reuse the same colour tuples.
            if (guideLinePens.Count == 0)
            {
                guideLinePens.Add(new Tuple<byte, byte, byte>(128, 0, 128));
                guideLinePens.Add(new Tuple<byte, byte, byte>(128, 0, 0));
                guideLinePens.Add(new Tuple<byte, byte, byte>(255, 0, 0));
                guideLinePens.Add(new Tuple<byte, byte, byte>(192, 128, 0));
                guideLinePens.Add(new Tuple<byte, byte, byte>(64, 128, 0));
                guideLinePens.Add(new Tuple<byte, byte, byte>(0, 0, 0));
                guideLinePens.Add(new Tuple<byte, byte, byte>(0, 255, 255));
                guideLinePens.Add(new Tuple<byte, byte, byte>(0, 0, 255));
                guideLinePens.Add(new Tuple<byte, byte, byte>(255, 0, 255));
                guideLinePens.Add(new Tuple<byte, byte, byte>(128, 0, 128));
                guideLinePens.Add(new Tuple<byte, byte, byte>(128, 128, 128));
            }
            // Converts ticks to pixels. Every X computed below depends on it, as do XToTime and
            // TimeToX between draws.
            m_dTicksToPixels = (viewOptions.m_iQuarterNumPixels * m_dXScale) / songIter.GetSong().GetTicksPerQuarter();

            // Clearing these makes the first lyric of each frame start at the default row rather
            // than stacking on labels from the previous frame.
            fLastLyricX2Pos = 0;
            f2ndToLastLyricX2Pos = 0;
            fLastLyricYPos = -1;

            if (octaveColors.Count == 0)
            {
                octaveColors.Add(new Tuple<byte, byte, byte, byte>(0, 0, 128, 128));
                octaveColors.Add(new Tuple<byte, byte, byte, byte>(128, 0, 128, 128));
                octaveColors.Add(new Tuple<byte, byte, byte, byte>(128, 0, 0, 128));
                octaveColors.Add(new Tuple<byte, byte, byte, byte>(255, 0, 0, 128));
                octaveColors.Add(new Tuple<byte, byte, byte, byte>(255, 128, 0, 128));
                octaveColors.Add(new Tuple<byte, byte, byte, byte>(251, 251, 0, 128));
                octaveColors.Add(new Tuple<byte, byte, byte, byte>(150, 255, 135, 128));
                octaveColors.Add(new Tuple<byte, byte, byte, byte>(0, 168, 168, 128));
                octaveColors.Add(new Tuple<byte, byte, byte, byte>(0, 0, 255, 128));
                octaveColors.Add(new Tuple<byte, byte, byte, byte>(255, 0, 255, 128));
                octaveColors.Add(new Tuple<byte, byte, byte, byte>(128, 0, 128, 128));
                octaveColors.Add(new Tuple<byte, byte, byte, byte>(128, 128, 128, 128));

                octaveColorsLight.Add(new Tuple<byte, byte, byte>(0, 0, 0));
                octaveColorsLight.Add(new Tuple<byte, byte, byte>(224, 192, 224));
                octaveColorsLight.Add(new Tuple<byte, byte, byte>(230, 200, 200));
                octaveColorsLight.Add(new Tuple<byte, byte, byte>(255, 230, 230));
                octaveColorsLight.Add(new Tuple<byte, byte, byte>(255, 224, 160));
                octaveColorsLight.Add(new Tuple<byte, byte, byte>(255, 255, 160));
                octaveColorsLight.Add(new Tuple<byte, byte, byte>(255, 255, 250));
                octaveColorsLight.Add(new Tuple<byte, byte, byte>(224, 255, 250));
                octaveColorsLight.Add(new Tuple<byte, byte, byte>(192, 224, 255));
                octaveColorsLight.Add(new Tuple<byte, byte, byte>(255, 224, 255));
                octaveColorsLight.Add(new Tuple<byte, byte, byte>(224, 192, 224));
                octaveColorsLight.Add(new Tuple<byte, byte, byte>(224, 224, 224));
            }

            iPianoKeysWidth = (int)(200.0 * m_dXScale);
            // White rows that fit, plus one for the partial row at the bottom. Example: height 599
            // and key 30 give 600 / 30 + 1 = 21.
            int iNumWhiteKeysInWin = (int)(drawArea.Height + 1) / iKeyHeight + 1;		//how many key heights fit in window, +1
            int iScrollPos = NotePosToScrollPos(iHighPitchShown);

            // Converts white keys to semitones (21 white keys × 12 / 7 = 36) and keeps two
            // semitones of margin. Top 74 gives 40. The loop below drops rows until the lowest
            // pitch is not negative.
            iLowPitchShown = iHighPitchShown - iNumWhiteKeysInWin * 12 / 7 + 2;
            //while we can't see the lowest white key (white key pitch margin), expand view
            while (iLowPitchShown < 0)
            {
                iNumWhiteKeysInWin--;
                iLowPitchShown = iHighPitchShown - iNumWhiteKeysInWin * 12 / 7 + 2;
            }

            // DrawPiano moves drawArea right by the key width, so everything after it draws in the
            // note region only.
            DrawPiano(drawDevice, ref drawArea, iScrollPos, iPianoKeysWidth, iNumWhiteKeysInWin);
            noteArea = drawArea;
            noteDrawArea = drawArea; //for playbar
            // Must run before DrawPitchGuidelines and DrawNotes, because it sets oLastVisibleTime,
            // which both use.
            DrawBarGuidelines(drawDevice, drawArea, iNumWhiteKeysInWin);
            DrawPitchGuidelines(drawDevice, drawArea, iScrollPos, iNumWhiteKeysInWin);

            DrawNotes(drawDevice, drawArea, selRange);
            drawDevice.UnsetClippingRegion();
        }

        /// <summary>
        /// An 8-pixel-wide strip from one pixel left of the playbar to seven pixels right of it,
        /// spanning the note area's full height. It returns an empty rect when TimeToX rejects the
        /// playbar time.
        /// </summary>
        public override DrawRect GetSubWinPlayBarRect()
        {
            float fPlayX = 0;
            if (TimeToX(playbarTime, ref fPlayX))
            {
                DrawRect noteRect = new DrawRect();
                noteRect.Left = noteDrawArea.Left + fPlayX - 1;
                noteRect.Top = noteDrawArea.Top;
                // Width = (Left + fPlayX + 7) - (Left + fPlayX - 1) = 8.
                noteRect.Width = noteDrawArea.Left + fPlayX + 7 - noteRect.Left;
                noteRect.Height = noteDrawArea.Height;
                return noteRect;
            }
            else
                return new DrawRect();
        }

        /// <summary>
        /// Walks every time step from the left edge up to oLastVisibleTime. Notes go to DrawNote
        /// and text messages to DrawLyric, each with its tick offset from the left edge.
        /// </summary>
        private void DrawNotes(DeviceDraw drawDevice, DrawRect drawArea, SelectionRange selRange)
        {
            //if nothing else is visible, or other setting is appropriate, show piano roll and percussion notes
            SongIter tempSongIter = new SongIter(songIter);
            if (tempSongIter.GetViewFilter() != null)
                tempSongIter.GetViewFilter().SetShowAllTypes();

            // Walks a separate iterator constructed from songIter, with its view filter set to
            // show all message types.
            tempSongIter.GoToClosestTimeAfter(m_LeftEdgeTime);
            while (tempSongIter.TimeNotEnd() && (tempSongIter.GetCurrentTime() < oLastVisibleTime))
            {
                // The selection includes both its start and end times.
                bool bInSelection = (selRange != null && (tempSongIter.GetCurrentTime() >= selRange.oStartTime && tempSongIter.GetCurrentTime() <= selRange.oEndTime));
                // Ticks from the left edge. DrawNote converts it with m_dTicksToPixels inside
                // CalcNotePos, and lyrics get it here already in pixels.
                int lTimeFromBegin = tempSongIter.GetCurrentTime().ticks - m_LeftEdgeTime.ticks;
                tempSongIter.MsgToTop();
                while (tempSongIter.MsgNotEnd())
                {
                    MidiMsg pMidiMsg = tempSongIter.MsgX();
                    switch (pMidiMsg.GetMIDIType())
                    {
                        case MidiMsg.MidiMsgType.MIDIMSG_NOTE:
                            DrawNote(drawDevice, (MidiMsgNote)pMidiMsg, lTimeFromBegin, tempSongIter.GetCurrentTime(), tempSongIter.MsgPos(), drawArea, bInSelection);
                            break;
                        case MidiMsg.MidiMsgType.MIDIMSG_TEXT:
                            DrawLyric(drawDevice, (int)(lTimeFromBegin * m_dTicksToPixels), (MidiMsgText)pMidiMsg, drawArea, bInSelection);
                            break;
                    }
                    tempSongIter.MsgNext();
                }
                // Advances to the next time that passes the iterator's filter; the inner loop has
                // already visited every message at the current time.
                tempSongIter.TimeNextFiltered();
            }
        }

        /// <summary>
        /// Always returns true. X is in pixels from the note area's left edge, and negative X
        /// clamps to the left edge time. Example: X = 100 at 0.2 pixels per tick gives the left
        /// edge plus 500 ticks.
        /// </summary>
        public override bool XToTime(int X, ref MidiTime oAtTime, bool bSnap, int iTicksPerQuarter)
        {
            int iTicks, iTimeOfSnapUnit;
            if (X < 0)
            {
                oAtTime = LeftEdgeTime;
                return true;
            }
            double dTempTime = X / m_dTicksToPixels;
            oAtTime = (int)(LeftEdgeTime + dTempTime);
            if (bSnap)
            {
                // The snap unit is the snap resolution of a whole note. At 480 ticks per quarter
                // and 0.25, that is 480 ticks, and never under 1. Integer division rounds the time
                // down to the previous grid line.
                iTimeOfSnapUnit = Math.Max(1, (int)(iTicksPerQuarter * 4.0 * GetSnapResolutionFunc()));
                iTicks = oAtTime.ticks;
                oAtTime = (iTicks / iTimeOfSnapUnit) * iTimeOfSnapUnit;
            }
            return true;
        }

        /// <summary>
        /// Returns false for times after oLastVisibleTime or before the left edge, leaving X
        /// unchanged. Otherwise X is the tick offset times m_dTicksToPixels, truncated to a whole
        /// pixel.
        /// </summary>
        public override bool TimeToX(MidiTime oTime, ref float X)
        {
            if (oTime > oLastVisibleTime)
            {
                return false;
            }
            oTime -= LeftEdgeTime;
            if (oTime < 0)
            {
                return false;
            }
            // Example: 480 ticks after the left edge at 0.2 pixels per tick gives X = 96.
            X = (int)(oTime.ticks * m_dTicksToPixels);
            return true;
        }

        public override bool YToMIDIValue(int iY, ref int value)
        {
            byte ucValue = 0;
            bool retVal = NoteYToPitch(iY, ref ucValue);
            value = ucValue;
            return retVal;
        }


        /// <summary>
        /// Turns a Y offset within the note area into a pitch, clamped to 127. Rows outside the
        /// area return false and leave ucPitch untouched.
        /// </summary>
        public bool NoteYToPitch(int iY, ref byte ucPitch)
        {
            int iKeyHeight7 = iKeyHeight * 7, iOctave;
            // Number of white-key rows from the bottom of the octave up to the top of each pitch
            // class's row; D (index 2) is 2 rows up.
            int[] iaNoteToY = { 1, 1, 2, 2, 3, 4, 4, 5, 5, 6, 6, 7 };
            if (iY < 0 || iY >= noteDrawArea.Height)
            {
                return false;
            }

            // Octave of the top pitch, counted in whole octaves of 12 from pitch 0.
            int iTopWhiteNote = iHighPitchShown / 12;
            // Distance from the top of the area down to the bottom of the top pitch's octave.
            // Example: top 74 (D) with key 30 gives 2 × 30 = 60.
            int iHighNoteYFrom0 = iaNoteToY[iHighPitchShown % 12] * iKeyHeight;
            // Height above the octave's bottom, wrapped into 0 to 7 key heights. Adding 20 octaves
            // keeps the value positive before %. Example: Y = 0 with top 74 gives 60.
            int iModOctave = (iHighNoteYFrom0 - iY + 20 * iKeyHeight7) % iKeyHeight7;
            iOctave = iTopWhiteNote;
            // Rows below that octave boundary fall into lower octaves, one per 7 key heights.
            // Example: Y = 61 moves from octave 6 to octave 5, and its modulo of 209 selects B,
            // giving 71.
            if (iY > iHighNoteYFrom0)
                iOctave -= ((iY - iHighNoteYFrom0 - 1) / iKeyHeight7) + 1;
            ucPitch = (byte)(iOctave * 12);
            // Thresholds sit at white-row boundaries, with a ±2 pixel band around each boundary
            // counted as the black key between. The E/F boundary at 3 key heights has no band.
            // Example: a modulo of 60 with key 30 falls in (32, 58]? No — it exceeds 58, so it
            // reads as 3; a modulo of 45 reads as D (+2).
            if (iModOctave > iKeyHeight * 6 + 2)
                ucPitch += 11;
            else if (iModOctave > iKeyHeight * 6 - 2)
                ucPitch += 10;
            else if (iModOctave > iKeyHeight * 5 + 2)
                ucPitch += 9;
            else if (iModOctave > iKeyHeight * 5 - 2)
                ucPitch += 8;
            else if (iModOctave > iKeyHeight * 4 + 2)
                ucPitch += 7;
            else if (iModOctave > iKeyHeight * 4 - 2)
                ucPitch += 6;
            else if (iModOctave > iKeyHeight * 3)
                ucPitch += 5;
            else if (iModOctave > iKeyHeight * 2 + 2)
                ucPitch += 4;
            else if (iModOctave > iKeyHeight * 2 - 2)
                ucPitch += 3;
            else if (iModOctave > iKeyHeight * 1 + 2)
                ucPitch += 2;
            else if (iModOctave > iKeyHeight * 1 - 2)
                ucPitch += 1;

            // The top octave group can produce pitches up to 131, which are clamped to 127.
            if (ucPitch > 127)
                ucPitch = 127;
            return true;
        }
        /// <summary>
        /// Colours the note by the active view option. It places the note through CalcNotePos,
        /// draws it with a red outline when selected and black otherwise, and reports the rectangle
        /// through NotePosNotifyFunc.
        /// </summary>
        private void DrawNote(DeviceDraw drawDevice, MidiMsgNote pNote, int lTimeFromBegin, MidiTime oCurrentTime, int iMsgPos, DrawRect drawArea, bool bInSelection)
        {
            Tuple<byte, byte, byte, byte> noteBrushColor = new Tuple<byte, byte, byte, byte>(0, 0, 0, 0);

            // An option with no case here leaves the fully transparent default. Example: velocity
            // 64 gives red 128, and channel 15 gives red 240.
            switch (viewOptions.m_eNoteColor)
            {
                case ViewOptions.NoteColor.COLOR_WITH_VOLUME:
                    noteBrushColor = new Tuple<byte, byte, byte, byte>((byte)(pNote.GetVelocity() * 2), 0, 0, 255);
                    break;
                case ViewOptions.NoteColor.COLOR_WITH_CHANNEL:
                    noteBrushColor = new Tuple<byte, byte, byte, byte>((byte)(pNote.GetChannel() * 16), 0, 0, 255);
                    break;
                case ViewOptions.NoteColor.COLOR_WITH_TRACK:
                    noteBrushColor = new Tuple<byte, byte, byte, byte>((byte)((pNote.GetTrack() % 16) * 16), 0, 0, 255);
                    break;
                case ViewOptions.NoteColor.COLOR_WITH_INSTRUMENT:
                    noteBrushColor = new Tuple<byte, byte, byte, byte>(pNote.GetInstrument(), 0, 0, 255);
                    break;
                case ViewOptions.NoteColor.COLOR_WITH_PITCH:
                    noteBrushColor = new Tuple<byte, byte, byte, byte>(pNote.GetPitch(), 0, 0, 255);
                    break;
                case ViewOptions.NoteColor.COLOR_WITH_OCTAVE:
                    // Pitch 60 reads index 11 - 5 = 6. Pitches 0 to 127 reach indexes 11 down to
                    // 1.
                    noteBrushColor = octaveColors[11 - (pNote.GetPitch() / 12)];
                    break;
                case ViewOptions.NoteColor.COLOR_WITH_CONSONANCE:
                    noteBrushColor = new Tuple<byte, byte, byte, byte>((byte)((pNote.GetConsonance()) / 12), 0, 0, 255);
                    break;
            }
            // Nothing is drawn or reported when CalcNotePos says the clamped note has no visible
            // area.
            float lNoteX = 0, lNoteY = 0, lNoteX2 = 0, lNoteY2 = 0;
            char cDrawSymbol = '\0';

            // CalcNotePos returns coordinates relative to drawArea, so the drawArea offset is
            // added here.
            if (CalcNotePos(pNote, lTimeFromBegin, ref lNoteX, ref lNoteY, ref lNoteX2, ref lNoteY2, ref cDrawSymbol, drawArea))
            {

                drwRect.Left = drawArea.Left + lNoteX;
                drwRect.Top = drawArea.Top + lNoteY;
                drwRect.Width = lNoteX2 - lNoteX;
                drwRect.Height = lNoteY2 - lNoteY;

                byte selR = 0;
                byte selG = 0;
                byte selB = 0;
                // Only the outline colour shows selection; the fill keeps the chosen note colour.
                if (bInSelection)
                    selR = 255;
                drawDevice.DrawFilledRectangle(drwRect, noteBrushColor.Item1, noteBrushColor.Item2,
                    noteBrushColor.Item3, noteBrushColor.Item4, true, selR, selG, selB, 255);

                // The callback receives screen coordinates, the note's start tick, its message
                // position at that time, and its duration in ticks.
                if (NotePosNotifyFunc != null)
                    NotePosNotifyFunc(drwRect.Left, drwRect.Top, drwRect.Right, drwRect.Bottom, oCurrentTime.ticks, 0, iMsgPos, pNote.GetDuration().ticks);
            }
        }

        /// <summary>
        /// Draws a text message when its type is enabled in the view options. It picks a row that
        /// avoids overlapping the previous label, then records the label's right edge for the next
        /// call.
        /// </summary>
        private void DrawLyric(DeviceDraw drawDevice, int iXDrawPos, MidiMsgText pTextMsg, DrawRect drawArea, bool bInSelection)
        {
            bool bProceed = true;
            if (pTextMsg.GetTextType() == MidiMsgText.TextType.TT_LYRIC)
            {
                if (!viewOptions.m_bShowLyrics)
                    bProceed = false;
            }
            else if (pTextMsg.GetTextType() == MidiMsgText.TextType.TT_COMMENT)
            {
                if (!viewOptions.m_bShowComments)
                    bProceed = false;
            }
            else
            {
                if (!viewOptions.m_bShowOtherText)
                    bProceed = false;
                // These prefixes are skipped even when other text is shown.
                if (pTextMsg.GetText().StartsWith("Audio:") || pTextMsg.GetText().StartsWith("AudioLoop:") || pTextMsg.GetText().StartsWith("SLR:"))
                    bProceed = false;
            }


            if (bProceed)
            {
                // Starts from the previous label's row, or from the default row two keys above the
                // bottom.
                float lTextY;
                if (fLastLyricYPos == -1)
                    lTextY = GetDefaultLyricYPos();
                else
                    lTextY = fLastLyricYPos;
                // When this label would overlap the last one, it goes up a row if the one before
                // also overlaps, and down a row otherwise. Moving down past the last full row
                // moves it up two instead. Example: height 600 and key 30: 540 becomes 570, which
                // is allowed because 570 is not above 570.
                if (fLastLyricX2Pos > iXDrawPos)
                {
                    if (f2ndToLastLyricX2Pos > iXDrawPos)
                        lTextY -= iKeyHeight;
                    else
                    {
                        lTextY += iKeyHeight;
                        if (lTextY > (drawArea.Height - iKeyHeight))
                            lTextY -= iKeyHeight * 2;
                    }
                }
                fLastLyricYPos = lTextY;
                // Text starts 5 pixels right of the event's X, in a box 6 keys wide and one key
                // tall.
                drawDevice.DrawText("Arial", 11, drawArea.Left + iXDrawPos + 5, drawArea.Top + lTextY, iKeyHeight * 6, iKeyHeight, pTextMsg.GetText(), 0, 0, 0, false);
                f2ndToLastLyricX2Pos = fLastLyricX2Pos;

                float width, height;
                // The right edge for overlap tests uses the width TextDimensions reports after
                // drawing, plus one pixel.
                drawDevice.TextDimensions(out width, out height);
                fLastLyricX2Pos = iXDrawPos + (int)(width + 1);
            }
        }

        /// <summary>
        /// Two key rows above the bottom of the note area, with the height capped at 10000.
        /// </summary>
        public override float GetDefaultLyricYPos()
        {
            return Math.Min(10000f, noteDrawArea.Height) - iKeyHeight * 2;
        }

        /// <summary>
        /// Draws bar lines across the keyboard's height, beat ticks and optional bar numbers,
        /// starting from the bar that contains the left edge. It stops at the first bar line at or
        /// past the right edge and stores that bar line's time as oLastVisibleTime.
        /// </summary>
        private void DrawBarGuidelines(DeviceDraw drawDevice, DrawRect drawArea, int iNumWhiteKeysInWin)
        {
            int lTimeToDraw, iBar, iBeat, iTick, lTickAtBarStart;
            int lXCoord = 0;
            int iKeysHeight = iNumWhiteKeysInWin * iKeyHeight;
            iBar = 0; iBeat = 0; iTick = 0;
            int iNumPixelsPerBeat;
            bool bTimeKeyChange = false;
            bool bExited = false;
            TimeAndKeySignature tempTimeKeySig = null;
            lTimeToDraw = m_LeftEdgeTime.ticks;
            songIter.GetSong().TimeKeyAt((MidiTime)lTimeToDraw, out tempTimeKeySig);
            // Bar length in ticks is ticks per quarter × 4 × GetFraction() of the signature at the
            // left edge.
            MidiTime oNumTicksPerBar = new MidiTime((int)((float)songIter.GetSong().GetTicksPerQuarter() * (tempTimeKeySig.GetFraction() * 4.0)));
            // In pixels: 1440 ticks * 0.2 px per tick / 3 = 96 px per beat.
            iNumPixelsPerBeat = (int)((oNumTicksPerBar.ticks * m_dTicksToPixels) / tempTimeKeySig.GetNumerator());
            MidiTime oTicksIntoBar;
            oTicksIntoBar = new MidiTime();
            // Rewinds to the start of the bar that contains the left edge, so lines stay aligned
            // to bars rather than to the window.
            songIter.GetSong().TicksToBarTime((MidiTime)lTimeToDraw, ref iBar, ref iBeat, ref iTick, ref oTicksIntoBar);
            lTimeToDraw -= oTicksIntoBar.ticks;

            // Starts X at where that bar began, left of the window, by subtracting whole beats and
            // leftover ticks in pixels.
            lXCoord -= (int)((float)iBeat * iNumPixelsPerBeat + iTick * m_dTicksToPixels);
            numBarsInView = 0;

            do
            {
                //bar number
                if (viewOptions.m_bShowBarNumbers && lXCoord >= 0)
                {
                    // Bar numbers whose bar starts left of the window are skipped; the number
                    // shown is one more than the bar index.
                    DrawBarNumber(iBar, drawDevice, (int)drawArea.Left + lXCoord, (int)drawArea.Top);
                }

                // Each pass advances to the end of the current bar and draws its closing line.
                iBar++;
                lXCoord += (int)(oNumTicksPerBar.ticks * m_dTicksToPixels);
                // The last bar adds only its visible fraction. Example: with 384 pixel bars in a
                // 1000 pixel area starting at 0, the lines fall at 384, 768 and 1152, totalling 2
                // + 1 - 152 / 384 ≈ 2.604.
                if (lXCoord >= drawArea.Width)
                {
                    bExited = true;
                    numBarsInView += 1.0f - ((lXCoord - drawArea.Width) / (float)(oNumTicksPerBar.ticks * m_dTicksToPixels));
                }
                else
                    numBarsInView += 1.0f;

                // Updated before lTimeToDraw advances, so it ends as the start of the bar that
                // crosses the right edge.
                oLastBarStartTime = (MidiTime)lTimeToDraw;

                // Bar lines reach one pixel below the keys' height, not the area's height.
                drawDevice.DrawLine(drawArea.Left + lXCoord, drawArea.Top, drawArea.Left + lXCoord, drawArea.Top + iKeysHeight + 1, 112, 128, 144, 255);

                {
                    int mark;

                    // Beat ticks are drawn backward from the bar line just drawn, numerator - 1 of
                    // them, 4 pixels tall, skipping any left of the window.
                    mark = lXCoord - iNumPixelsPerBeat;
                    for (int iBeatCount = 1; iBeatCount < tempTimeKeySig.GetNumerator(); iBeatCount++)
                    {
                        if (mark >= 0)
                            drawDevice.DrawLine(drawArea.Left + mark, drawArea.Top, drawArea.Left + mark,
                                        drawArea.Top + 4, 112, 128, 144, 255);
                        mark -= iNumPixelsPerBeat;
                    }
                }

                lTimeToDraw += oNumTicksPerBar.ticks;
                // Checked at each new bar start. A change recomputes bar length and beat spacing,
                // while the beat ticks already drawn used the previous bar's signature.
                songIter.GetSong().NextTimeKeyAt((MidiTime)lTimeToDraw, out tempTimeKeySig, out bTimeKeyChange);
                if (bTimeKeyChange == true)
                {
                    oNumTicksPerBar = (MidiTime)(int)(songIter.GetSong().GetTicksPerQuarter() * (tempTimeKeySig.GetFraction() * 4.0));
                    iNumPixelsPerBeat = (int)((oNumTicksPerBar.ticks * m_dTicksToPixels) / tempTimeKeySig.GetNumerator());
                }
            } while (bExited == false);

            // The time of the first bar line at or past the right edge. TimeToX, DrawNotes and
            // DrawPitchGuidelines all stop there.
            oLastVisibleTime = (MidiTime)lTimeToDraw;
        }

        /// <summary>
        /// Bar index 0 shows as 1, drawn 5 pixels right of the bar line at the top of the area.
        /// </summary>
        private void DrawBarNumber(int lAtBar, DeviceDraw drawDevice, int iStartX, int iStartY)
        {
            string strPosAsString = "";
            strPosAsString = strPosAsString + (lAtBar + 1);

            drawDevice.DrawText("Arial", 11, iStartX + 5, iStartY, iKeyHeight, iKeyHeight, strPosAsString, 0, 0, 0, false);
        }


        /// <summary>
        /// Draws one horizontal line at the bottom of each white-key row. i + iScrollPos identifies
        /// the key by NotePosToScrollPos's index. C rows and F rows get dashed lines spanning the
        /// visible quarters, coloured by octave when enabled, and the other rows get a short solid
        /// gray line.
        /// </summary>
        private void DrawPitchGuidelines(DeviceDraw drawDevice, DrawRect drawArea, int iScrollPos, int iNumWhiteKeysInWin)
        {
            // Row i's bottom edge is at i key heights below the top, and that row holds white key
            // iScrollPos + i - 1.
            for (int i = 1; i <= iNumWhiteKeysInWin; i++)
            {
                int gWidthFactor;
                float iWindowWidth = drawArea.Width;
                Tuple<byte,byte,byte> useColor = null;

                // Key index 41 is pitch 60 by NotePosToScrollPos. It gets dashes one quarter long,
                // while other C rows get half-quarter dashes.
                if (i + iScrollPos == 42)
                {
                    if (viewOptions.m_bColorOctavesAcross)
                        useColor = guideLinePens[((i + iScrollPos) / 7) - 1];
                    // Visible quarters rounded up to an even count, so the dash pattern ends on a
                    // gap. Example: 11 quarters becomes 12. The line length is that many quarters
                    // in pixels and can pass the right edge.
                    gWidthFactor = (oLastVisibleTime.ticks - LeftEdgeTime) / songIter.GetSong().GetTicksPerQuarter();
                    gWidthFactor += gWidthFactor % 2;
                    iWindowWidth = (int)(gWidthFactor * m_dTicksToPixels * songIter.GetSong().GetTicksPerQuarter());
                }
                else if ((i + iScrollPos) % 7 == 0) //C pitch shows as black line that goes all the way across the screen
                {
                    if (viewOptions.m_bColorOctavesAcross)
                        useColor = guideLinePens[((i + iScrollPos) / 7) - 1];	//set color based on which octave it is
                    gWidthFactor = (oLastVisibleTime.ticks - LeftEdgeTime) / songIter.GetSong().GetTicksPerQuarter();
                    gWidthFactor += gWidthFactor % 2;
                    iWindowWidth = (int)(gWidthFactor * m_dTicksToPixels * songIter.GetSong().GetTicksPerQuarter());
                    // Doubling the segment count halves each dash to half a quarter note.
                    gWidthFactor *= 2;
                }
                else if ((i + iScrollPos + 3) % 7 == 0)		//F pitch shows as dark gray line that goes to end of notes
                {
                    if (viewOptions.m_bColorOctavesAcross)
                        useColor = guideLinePens[((i + iScrollPos + 3) / 7) - 1];	//set color based on which octave it is
                    gWidthFactor = (oLastVisibleTime.ticks - LeftEdgeTime) / songIter.GetSong().GetTicksPerQuarter();
                    gWidthFactor += gWidthFactor % 2;
                    iWindowWidth = (int)(gWidthFactor * m_dTicksToPixels * songIter.GetSong().GetTicksPerQuarter());
                    // Eight segments per quarter give eighth-quarter dashes on F rows.
                    gWidthFactor *= 8;
                }
                else	//None of the white notes other than C and F extend very far
                {
                    // Count 1 makes DrawDashedHorizontalLine draw one solid line the width of the
                    // note area.
                    useColor = new Tuple<byte,byte,byte>(50,50,50);
                    gWidthFactor = 1;
                }

                if (useColor == null)
                    useColor = new Tuple<byte, byte, byte>(0, 0, 0);
                DrawDashedHorizontalLine(drawDevice, useColor, drawArea.Left, drawArea.Left + iWindowWidth, 
                    drawArea.Top + (i * iKeyHeight), gWidthFactor);
            }
        }

        /// <summary>
        /// All lines are drawn at alpha 64. A count of 1 draws one solid line. Otherwise the span
        /// is split into iNumSegments equal parts, and only even-indexed parts are drawn.
        /// </summary>
        private void DrawDashedHorizontalLine(DeviceDraw drawDevice, Tuple<byte,byte,byte> lineBrushColor, float fStartX,
                                                                                    float fEndX, float fYPos, int iNumSegments)
        {
            if (iNumSegments == 1)
            {
                drawDevice.DrawLine(fStartX, fYPos, fEndX, fYPos, lineBrushColor.Item1, lineBrushColor.Item2, lineBrushColor.Item3, 64);
                return;
            }
            // The step is kept in tenths of a pixel so rounding does not build up across segments.
            // Example: 960 pixels in 20 parts gives 480, so part i starts at 48 × i pixels.
            int gStep = (int)((((double)(fEndX - fStartX)) / iNumSegments) * 10);
            for (int i = 0; i < iNumSegments; i++)
            {
                if (i % 2 == 0)
                {
                    drawDevice.DrawLine(fStartX + (i * gStep) / 10, fYPos, fStartX + ((i + 1) * gStep) / 10, fYPos, 
                        lineBrushColor.Item1, lineBrushColor.Item2, lineBrushColor.Item3, 64);
                }
            }
        }

        /// <summary>
        /// Draws the keyboard in groups of up to seven white keys per octave, from iScrollPos (the
        /// top white key) down. It then moves drawArea right by the key width so callers get the
        /// note region.
        /// </summary>
        private void DrawPiano(DeviceDraw drawDevice, ref DrawRect drawArea, int iScrollPos, int iPianoKeysWidth, int iNumWhiteKeysInWin)
        {
            int iRow, iRows, iCol, iEndCol;
            // Column of the top key within its octave group, where 0 is B and 6 is C.
            int iRowInOct = iScrollPos % 7;
            // White keys in the bottom group, where 0 means a full group. Example: scroll position
            // 40 (pitch 62) and 21 keys give (21 - 2) % 7 = 5, so the groups hold 2, 7, 7 and 5
            // keys.
            int iNumWhitesInFirstExtraRow = (iNumWhiteKeysInWin - (7 - iRowInOct)) % 7;
            if (iNumWhitesInFirstExtraRow == 0)
                iNumWhitesInFirstExtraRow = 7;
            DrawRect whiteKeyRect = new DrawRect();
            DrawRect blackKeyRect = new DrawRect();
            int iTopNoteVisible = (int)drawArea.Top;

            // Group count for that example: (21 + 5 + 7 - 5) / 7 = 4.
            for (iRows = (iNumWhiteKeysInWin + iRowInOct + 7 - iNumWhitesInFirstExtraRow) / 7, iRow = 0; iRow < iRows; iRow++)
            {
                int iHoldTop;
                // One-based octave group, used to pick a light colour. Drawing stops at 12 because
                // octaveColorsLight has 12 entries.
                int iOctave = iScrollPos / 7 + iRow + 1;
                if (iOctave >= 12)
                    break;
                if (iRow > 0)	//second page goes page from top of note region
                    iCol = 0;
                else
                    iCol = iRowInOct;
                if (iRow == iRows - 1)
                    iEndCol = iNumWhitesInFirstExtraRow;
                else
                    iEndCol = 7;

                // White keys and black keys are drawn in two passes over the same rows. The top is
                // saved so the black pass starts where the white pass did.
                iHoldTop = iTopNoteVisible;
                for (; iCol < iEndCol; iCol++)
                {
                    whiteKeyRect.Top = iTopNoteVisible;
                    whiteKeyRect.Height = iKeyHeight;
                    whiteKeyRect.Left = drawArea.Left;
                    whiteKeyRect.Width = iPianoKeysWidth - 1;
                    Tuple<byte, byte, byte> fillColor = new Tuple<byte, byte, byte>(255, 255, 255);
                    if (viewOptions.m_bColorPianoKeys)
                        fillColor = octaveColorsLight[iOctave];
                    drawDevice.DrawFilledRectangle(whiteKeyRect, fillColor.Item1, fillColor.Item2, fillColor.Item3, 255, true, 0, 0, 0, 255);

                    iTopNoteVisible += iKeyHeight;
                }
                // Both passes advance the same number of rows, so after the black pass the top
                // sits where the next group begins.
                iTopNoteVisible = iHoldTop;

                if (iRow > 0)
                    iCol = 0;
                else
                    iCol = iRowInOct;
                for (; iCol < iEndCol; iCol++)
                {
                    // Columns 0, 1, 2, 4 and 5 (B, A, G, E, D) each get a black key across the
                    // boundary with the row below. F (3) and C (6) have none.
                    switch (iCol)
                    {
                        case 0:		//fallthrough
                        case 1:
                        case 2:
                        case 4:
                        case 5:
                            {
                                blackKeyRect.Top = iTopNoteVisible;
                                blackKeyRect.Height = iKeyHeight;
                                blackKeyRect.Left = drawArea.Left;
                                blackKeyRect.Width = iPianoKeysWidth; 
                                DrawRect blackDrawRect = new DrawRect(blackKeyRect);
                                // The black key starts 3/4 down its row and is half a key tall, so
                                // it straddles the row boundary. Example: key 30 gives top offset
                                // 21 and height 16.
                                blackDrawRect.Top += ((int) (iKeyHeight * 3.0 / 4.0)) - 1;
                                blackDrawRect.Height = iKeyHeight / 2 + 1;
                                // Black keys are about 40 percent narrower than white keys.
                                // Example: width 200 gives 119.
                                blackDrawRect.Width -= ((iPianoKeysWidth * 4) / 10) + 1;
                                // B and E rows shift their black key up by 1/24 key, and G and D
                                // rows shift theirs down by 1/12 key. Example: key 30 gives 1 and
                                // 2 pixels.
                                if (iCol == 0 || iCol == 4)
                                {
                                    blackDrawRect.Top -= (int)(iKeyHeight / 24.0);
                                    blackDrawRect.Height -= (int)(iKeyHeight / 24.0);
                                }
                                else if (iCol == 2 || iCol == 5)
                                {
                                    blackDrawRect.Top += iKeyHeight / 12;
                                    blackDrawRect.Height += iKeyHeight / 12;
                                }  
                                drawDevice.DrawFilledRectangle(blackDrawRect, 0, 0, 0, 255, false, 0, 0, 0, 255);

                                break;
                            }
                    }

                    iTopNoteVisible += iKeyHeight;
                }
            }


            // Callers rely on this shift: Draw takes the shifted area as the note area.
            drawArea.Left += iPianoKeysWidth;
            drawArea.Width -= iPianoKeysWidth;
        }


        /// <summary>
        /// White-key index counted down from pitch 131 (index 0), with 7 per octave; a black key
        /// takes the index of the white key below it. Examples: 120 gives 6, 74 gives 33, 60 gives
        /// 41.
        /// </summary>
        public int NotePosToScrollPos(int iPitch)
        {
            return ((131 - iPitch) / 12) * 7 + iaNoteToScroller[(131 - iPitch) % 12];
        }
        /// <summary>
        /// Absolute Y in a layout where pitch 120's octave starts at Y 0 and each lower octave is 7
        /// key heights further down. Example: pitch 74 with key 30 gives 4 × 210 + 61 × 30 / 12 =
        /// 840 + 152 = 992.
        /// </summary>
        public static int NotePosToPixelY(int iNotePitch, int iKeyHeight)
        {
            return (((10 - (iNotePitch / 12)) * iKeyHeight * 7)
                                                     + (iaKeyYPos[iNotePitch % 12] * iKeyHeight / 12));
        }

        /*******************************************************************************
        * Function:    CalcNotePos
        * Description: Calculates the screen position of the upper left and lower
        *              right of the note.
        *******************************************************************************/
        public override bool CalcNotePos(MidiMsgNote pNote, int lTimeFromBegin,
            ref float fNoteX, ref float fNoteY, ref float fNoteX2, ref float fNoteY2, ref char cDrawSymbol, DrawRect drawArea)
        {
            // Positions the note relative to drawArea, clamps it to the area, and returns false
            // when nothing remains visible. cDrawSymbol is always cleared.
            byte pitch = pNote.GetPitch();
            float wid = drawArea.Width, hi = drawArea.Height;
            // The one-pixel inset on the left and top separates adjacent notes.
            fNoteX = (int)(lTimeFromBegin * m_dTicksToPixels) + 1;
            fNoteY = NotePosToPixelY(pitch, iKeyHeight) - iHighNoteY + 1;
            // Length is the duration in pixels minus one, with a minimum of one pixel. Example:
            // 480 ticks at 0.2 pixels per tick gives X2 = X + 95.
            fNoteX2 = fNoteX + (int)((int)pNote.GetDuration() * m_dTicksToPixels) - 1.0f;	//offset by duration
            if (fNoteX2 < fNoteX + 1)
                fNoteX2 = fNoteX + 1;
            // Example: top pitch 74 (Y 992), pitch 72 at key 30: 840 + 182 - 992 + 1 = 31, so Y2 =
            // 59.
            fNoteY2 = fNoteY + (iKeyHeight - 2);

            if (fNoteY < 0)
                fNoteY = 0;
            if (fNoteX < 0)
                fNoteX = 0;
            if (fNoteX2 > wid)
                fNoteX2 = wid;
            if (fNoteY2 > hi)
                fNoteY2 = hi;

            cDrawSymbol = '\0';
            // Equal edges count as visible, so a note clamped to zero width or height is still
            // drawn.
            return (fNoteX2 >= fNoteX && fNoteY2 >= fNoteY);
        }


    }		//end class PianoRollDraw

}
