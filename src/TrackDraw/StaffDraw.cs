using System;
using System.Collections.Generic;
using RenroRel.MSong;
using RenroRel.GenericDraw;
using JalreLin;
using static RenroRel.MSong.MEnums;

namespace RenroRel.TrackDraw
{
    /// <summary>
    /// Staff-notation track view. Layout walks the track's messages bar by bar into one
    /// MeasureDrawInfo (time groups of notes, rests, texts, slurs and tempo icons) and one
    /// MouseMeasure per bar; it needs no render target. Draw lays out, then paints staff, ledger,
    /// stem, flag, beam and bar lines as lines and rectangles, and clefs, note heads, rests and
    /// accidentals as glyphs of the Unicode musical symbols in a font Windows has.
    /// A draw position counts staff steps (half a line space) downwards from position 0 of a clef,
    /// which is the origin of that clef's row of MeasureDrawInfo.KeySigStaffLinePositions. A
    /// diatonic step counts letters upwards from MIDI pitch 0 (a C), so middle C is step 35, the
    /// default m_iTrebleClefCutoffPos: a grand staff puts steps below the cutoff on the bass staff.
    /// </summary>
    public class StaffDraw : BaseTrackDraw
    {
        const string sMusicFont = "Segoe UI Symbol";
        // Top of a DrawText line to its baseline, in font sizes. A glyph's staff point (note head
        // centre, the clef's line, a rest's centre line) is taken to lie on the baseline.
        const float fBaseline = 1.08f;
        // Length of each NoteDurationType in 384ths of a whole note. Lengths that are multiples of
        // 9 are the dotted types; those that are not multiples of 3 are the triplets.
        static int[] iaLength = { 6, 9, 12, 16, 18, 24, 32, 36, 48, 64, 72, 96, 128, 144, 192, 288, 384 };
        // Plain note each type is drawn as, as log2 of its denominator: 0 whole ... 6 sixty-fourth
        static int[] iaShape = { 6, 6, 5, 4, 5, 4, 3, 4, 3, 2, 3, 2, 1, 2, 1, 1, 0 };
        // Finest note (1/n) a bar is spaced for, per ViewOptions.MeasureWidth; 0 is no limit
        static int[] iaMeasureWidth = { 0, 4, 6, 8, 12, 16, 24, 32, 4, 6, 8, 12, 16, 24, 32, 64 };
        static int[] iaNaturalPc = { 0, 2, 4, 5, 7, 9, 11 };        // C D E F G A B
        static int[] iaSharpOrder = { 3, 0, 4, 1, 5, 2, 6 };        // F C G D A E B; flats run backwards
        // Per clef row: diatonic step at draw position 0, and of the top staff line
        static int[] iaClefOrigin = { 45, 45, 33, 34, 37, 45 };
        static int[] iaClefTopLine = { 45, 45, 33, 33, 39, 45 };
        static string[] saAccidental = { "\u266E", "\u266F", "\u266D" };   // StaffNoteType order
        static int[] iaOctaveColor = { 0x000080, 0x800080, 0x800000, 0xFF0000, 0xFF8000, 0xFBFB00,
            0x96FF87, 0x00A8A8, 0x0000FF, 0xFF00FF, 0x800080, 0x808080 };
        const int iMargin = 16;         // steps kept above the top and below the bottom staff line
        const int iGrandGap = 20;       // steps from the treble to the bass top line of a grand staff

        public List<MeasureDrawInfo> oMeasures = new List<MeasureDrawInfo>();
        List<MouseMeasure> oMouseMeasures = new List<MouseMeasure>();
        HashSet<NoteDrawItem> oShownAccidentals = new HashSet<NoteDrawItem>();
        List<Tuple<NoteDrawItem, int, int>> oTiedOver = new List<Tuple<NoteDrawItem, int, int>>();
        Dictionary<int, float[]> oOpenTies = new Dictionary<int, float[]>();

        ClefEnumType[] eaSubClef = { ClefEnumType.TREBLE_CLEF_UP_STEM, ClefEnumType.BASS_CLEF_UP_STEM };
        int iNumSubClefs = 1;
        TimeAndKeySignature oFirstSig, oClickSig;
        int iTPQ = 384;
        int iStep = 5;
        float fOriginY, fScrollRange, fHeadW;
        int iNumTies, iNumBeams;
        int[] iaBeamIndex = { -1, -1 }, iaBeamAttached = { 0, 0 };
        float[] faBeamX = { 0, 0 };
        float fLyricRight;
        bool bLyricLow;

        public StaffDraw(Song song, ViewFilter viewFilter, ViewOptions viewOpts, NotePosNotify npnf, GetSnapResolution gsr)
            : base(song, viewFilter, npnf, gsr, viewOpts)
        {
        }

        int Ticks(int iType) { return (int)Math.Round(iaLength[iType] * iTPQ / 96.0); }
        int TopLinePos(int c) { return iaClefOrigin[(int)eaSubClef[c]] - iaClefTopLine[(int)eaSubClef[c]]; }
        // Draw position on the first staff's scale: the bass staff of a grand staff lies iGrandGap below
        int AbsPos(int iPos, int c) { return iPos + c * iGrandGap; }
        // Y of an AbsPos, from the note area's top
        float Y(int iAbsPos) { return fOriginY + iAbsPos * iStep; }

        /// <summary>
        /// The longest duration type that fits in iTicks; the shortest if none does.
        /// </summary>
        NoteDurationType TypeOf(int iTicks)
        {
            int iBest = 0;
            for (int i = 1; i < iaLength.Length; i++)
                if (Ticks(i) <= iTicks)
                    iBest = i;
            return (NoteDurationType)iBest;
        }

        static int[] KeyAlterations(TimeAndKeySignature oSig)
        {
            int[] ia = new int[7];
            int n = (int)oSig.GetFlats();
            for (int i = 0; i < Math.Abs(n); i++)
                ia[n > 0 ? iaSharpOrder[i] : iaSharpOrder[6 - i]] = Math.Sign(n);
            return ia;
        }

        /// <summary>
        /// Diatonic step of a pitch, and its alteration (-1, 0, 1). A sharp or flat spelling asked
        /// for by the note wins where the pitch has one; otherwise the key's spelling, else a white
        /// key, else a sharp (a flat in a flat key).
        /// </summary>
        static int Spell(int iPitch, MidiMsgNote.AccidentalType eAcc, TimeAndKeySignature oSig, out int iAlter)
        {
            int[] iaAlt = KeyAlterations(oSig);
            int iPc = iPitch % 12, iLetter = -1;
            iAlter = eAcc == MidiMsgNote.AccidentalType.AT_SHARP ? 1 : eAcc == MidiMsgNote.AccidentalType.AT_FLAT ? -1 : 0;
            for (int i = 0; i < 7 && iLetter < 0 && iAlter != 0; i++)
                if ((iaNaturalPc[i] + iAlter + 12) % 12 == iPc)
                    iLetter = i;
            for (int i = 0; i < 7 && iLetter < 0; i++)
                if ((iaNaturalPc[i] + iaAlt[i] + 12) % 12 == iPc)
                {
                    iLetter = i;
                    iAlter = iaAlt[i];
                }
            for (int i = 0; i < 7 && iLetter < 0; i++)
                if (iaNaturalPc[i] == iPc)
                {
                    iLetter = i;
                    iAlter = 0;
                }
            if (iLetter < 0)
                iAlter = oSig.GetFlats() < 0 ? -1 : 1;
            for (int i = 0; i < 7 && iLetter < 0; i++)
                if ((iaNaturalPc[i] + iAlter + 12) % 12 == iPc)
                    iLetter = i;
            return ((iPitch - iAlter) / 12) * 7 + iLetter;
        }

        int SubClefOf(int iDiatonic)
        {
            return (iNumSubClefs == 2 && iDiatonic < viewOptions.m_iTrebleClefCutoffPos) ? 1 : 0;
        }

        int PosOf(int iDiatonic, int c)
        {
            return iaClefOrigin[(int)eaSubClef[c]] - iDiatonic;
        }

        /// <summary>
        /// Lays out the bars that fit in noteArea's width, from the start of the bar holding the left
        /// edge time. The draw pass, the conversions and the tests read the result.
        /// </summary>
        public void Layout(DrawRect noteArea)
        {
            Song song = songIter.GetSong();
            iTPQ = song.GetTicksPerQuarter();
            noteDrawArea = noteArea;
            iStep = Math.Max(2, (int)(5 * viewOptions.GetDrawScale()));
            fHeadW = 2.4f * iStep;
            iNumSubClefs = viewOptions.m_eClefType == ClefEnumType.GRAND_CLEF ? 2 : 1;
            eaSubClef[0] = iNumSubClefs == 2 ? ClefEnumType.TREBLE_CLEF_UP_STEM : viewOptions.m_eClefType;

            // Staffs are centred when they fit; otherwise the vertical scroll position (0..1) picks
            // which part of them shows.
            float fExtra = noteArea.Height - (2 * iMargin + 8 + (iNumSubClefs - 1) * iGrandGap) * iStep;
            fScrollRange = Math.Max(0, -fExtra);
            fOriginY = iMargin * iStep - TopLinePos(0) * iStep +
                (fExtra >= 0 ? fExtra / 2 : fExtra * (float)(vertScrollPos < 0 ? 0.5 : vertScrollPos));

            oMeasures.Clear();
            oMouseMeasures.Clear();
            oShownAccidentals.Clear();
            oTiedOver.Clear();
            iNumTies = iNumBeams = 0;
            int iBar = 0, iBeat = 0, iTick = 0;
            MidiTime oIntoBar = new MidiTime();
            song.TicksToBarTime(m_LeftEdgeTime, ref iBar, ref iBeat, ref iTick, ref oIntoBar);
            int iStart = m_LeftEdgeTime.ticks - oIntoBar.ticks;
            int iSongEnd = song.GetSongLengthWithLastNote().ticks;
            SongIter it = new SongIter(songIter);
            it.GetViewFilter().SetShowAllTypes();
            // Notes held into the first bar shown come tied into it, as from a bar that ends at its start.
            for (it.GoToClosestTimeAfter(0); it.TimeNotEnd() && it.GetCurrentTime().ticks < iStart; it.TimeNextFiltered())
                for (it.MsgToTop(); it.MsgNotEnd(); it.MsgNext())
                    if (it.MsgX() is MidiMsgNote pHeld && it.GetCurrentTime().ticks + pHeld.GetDuration().ticks > iStart)
                    {
                        TimeAndKeySignature oHeldSig;
                        song.TimeKeyAt(it.GetCurrentTime(), out oHeldSig);
                        SpellNote(null, 0, it.MsgPos(), pHeld, it.GetCurrentTime().ticks + pHeld.GetDuration().ticks - iStart, 0, oHeldSig);
                    }

            TimeAndKeySignature oPrev = null;
            float fX = 0;
            while (fX < noteArea.Width)
            {
                TimeAndKeySignature oSig;
                song.GetTimeKeyAtBars(iBar, out oSig);
                MeasureDrawInfo m = new MeasureDrawInfo();
                int iTicks = (int)(iTPQ * 4 * oSig.GetFraction());
                m.SetMeasureNum(iBar);
                m.SetStartTime(iStart);
                m.SetTotalNumTicksInMeasure(iTicks);
                m.SetClefEnumType(eaSubClef[0]);
                m.SetTimeAndKeySig(oSig);
                m.SetTicksPerBeat(iTPQ * 4 / oSig.GetDenominator());
                // 6/8, 9/8 and 12/8 beam by the dotted quarter
                int iBeamBeat = (oSig.GetDenominator() == 8 && oSig.GetNumerator() % 3 == 0 && oSig.GetNumerator() > 3) ? 3 : 1;
                m.SetTicksPerBeamBeat(m.GetTicksPerBeat() * iBeamBeat);
                m.SetNumBeamBeats(oSig.GetNumerator() / iBeamBeat);
                m.SetFirstMeasureInSong(iBar == 0);
                m.SetFirstMeasureInArrangement(oPrev == null);
                if (oPrev == null ? oSig.GetFlats() != 0 : oSig.GetFlats() != oPrev.GetFlats())
                    m.SetDrawKeySig();
                if (iBar == 0 || (oPrev != null && (oSig.GetNumerator() != oPrev.GetNumerator() || oSig.GetDenominator() != oPrev.GetDenominator())))
                    m.SetDrawTimeSig();
                if (iStart < iSongEnd && iStart + iTicks >= iSongEnd)
                    m.SetLastMeasure();
                if (oPrev == null)
                    oFirstSig = oClickSig = m.GetTimeKeySig();
                oPrev = oSig;
                LayoutMeasure(m, it);

                // Bars are spaced for their shortest item, limited by m_eMeasureWidth, and unless
                // condensed at least per beat.
                int iSlot = Ticks((int)m.GetSmallestNote());
                int n = iaMeasureWidth[(int)viewOptions.m_eMeasureWidth];
                if (viewOptions.m_eMeasureWidth >= ViewOptions.MeasureWidth.MW_ALW_4)
                    iSlot = iTPQ * 4 / n;
                else if (n > 0)
                    iSlot = Math.Max(iSlot, iTPQ * 4 / n);
                if (!viewOptions.m_bCondenseMeasureWhenPossible)
                    iSlot = Math.Min(iSlot, m.GetTicksPerBeat());
                int iNoteWidth = Math.Max(2, (iTicks + iSlot - 1) / iSlot) * 5 * iStep;
                float fHeader = HeaderWidth(m);
                oMouseMeasures.Add(new MouseMeasure((int)(fX + fHeader), iStart, iTicks, iNoteWidth));
                m.SetMeasurePixelWidth((int)(fHeader + iNoteWidth + iStep));
                fX += m.GetMeasurePixelWidth();
                oMeasures.Add(m);
                oLastBarStartTime = iStart;
                iStart += iTicks;
                iBar++;
            }
            if (oMeasures.Count > 0)
                oMeasures[oMeasures.Count - 1].SetLastMeasureInRow();
            oLastVisibleTime = iStart;
        }

        float HeaderWidth(MeasureDrawInfo m)
        {
            float f = 2 * iStep;
            if (m.IsFirstMeasureInArrangement() && eaSubClef[0] != ClefEnumType.NO_CLEF)
                f += 8 * iStep;
            if (m.GetDrawKeySig())
                f += Math.Abs((int)m.GetTimeKeySig().GetFlats()) * 2 * iStep;
            if (m.GetDrawTimeSig())
                f += 6 * iStep;
            return f;
        }

        static void AddItem(SortedDictionary<int, List<DrawItemInfo>> oTimes, int iKey, DrawItemInfo o)
        {
            if (!oTimes.ContainsKey(iKey))
                oTimes[iKey] = new List<DrawItemInfo>();
            oTimes[iKey].Add(o);
        }

        NoteDrawItem MakeNote(SortedDictionary<int, List<DrawItemInfo>> oTimes, int t, int iMsgPos, int iPos, int c, int iTicks, int iBarTicks, byte ucVel, StaffNoteType eAcc, int iColor)
        {
            int iShown = Math.Min(iTicks, iBarTicks - t), iTop = TopLinePos(c), iFit = Ticks((int)TypeOf(iShown));
            int iLedger = iPos < iTop - 1 ? (iTop - iPos) / 2 : (iPos > iTop + 9 ? (iPos - iTop - 8) / 2 : 0);
            NoteDrawItem o = new NoteDrawItem(t, iMsgPos, iPos, iLedger, iShown, TypeOf(iShown), ucVel, eAcc, iColor, c);
            // What the longest value that fits leaves of the bar's part comes tied after it; the
            // rest of a note that outlasts its bar comes back tied at the start of the next.
            if (iShown - iFit >= Ticks(0))
            {
                o.SetBeginTieIndex(iNumTies);
                TieOn(oTimes, o, t + iFit, iTicks - iFit, iBarTicks, iNumTies++);
            }
            else if (iTicks > iShown)
            {
                o.SetReallyLongNoteTicks(iTicks);
                o.SetBeginTieIndex(iNumTies);
                oTiedOver.Add(Tuple.Create(o, iTicks - iShown, iNumTies++));
            }
            return o;
        }

        void TieOn(SortedDictionary<int, List<DrawItemInfo>> oTimes, NoteDrawItem o, int t, int iTicks, int iBarTicks, int iTie)
        {
            NoteDrawItem n = MakeNote(oTimes, t, o.GetMsgPos(), o.GetNoteStaffDrawPos(), o.GetSubClef(), iTicks, iBarTicks,
                o.GetVelocity(), o.GetSharpFlatDisplayType(), o.GetRainbowColor());
            n.SetEndTieIndex(iTie);
            AddItem(oTimes, t, n);
        }

        NoteDrawItem SpellNote(SortedDictionary<int, List<DrawItemInfo>> oTimes, int t, int iMsgPos, MidiMsgNote pNote, int iTicks, int iBarTicks, TimeAndKeySignature oSig)
        {
            int iAlter, d = Spell(pNote.GetPitch(), pNote.GetAccidental(), oSig, out iAlter), c = SubClefOf(d);
            return MakeNote(oTimes, t, iMsgPos, PosOf(d, c), c, iTicks, iBarTicks, pNote.GetVelocity(), (StaffNoteType)((iAlter + 3) % 3), NoteColor(pNote));
        }

        int NoteColor(MidiMsgNote pNote)
        {
            switch (viewOptions.m_eNoteColor)
            {
                case ViewOptions.NoteColor.COLOR_WITH_VOLUME: return (pNote.GetVelocity() * 2) << 16;
                case ViewOptions.NoteColor.COLOR_WITH_CHANNEL: return (pNote.GetChannel() * 16) << 16;
                case ViewOptions.NoteColor.COLOR_WITH_TRACK: return ((pNote.GetTrack() % 16) * 16) << 16;
                case ViewOptions.NoteColor.COLOR_WITH_INSTRUMENT: return pNote.GetInstrument() << 16;
                case ViewOptions.NoteColor.COLOR_WITH_PITCH: return pNote.GetPitch() << 16;
                case ViewOptions.NoteColor.COLOR_WITH_OCTAVE: return iaOctaveColor[11 - pNote.GetPitch() / 12];
                case ViewOptions.NoteColor.COLOR_WITH_CONSONANCE: return (pNote.GetConsonance() / 12) << 16;
            }
            return 0;
        }

        /// <summary>
        /// Slur texts ("SLR:...") become slurs; lyrics, comments and other texts show as the view
        /// options say, audio cues never.
        /// </summary>
        DrawItemInfo MakeText(int t, int iMsgPos, MidiMsgText pText, TimeAndKeySignature oSig)
        {
            string s = pText.GetText();
            if (s.StartsWith("SLR:"))
            {
                byte ucStart = 0, ucEnd = 0;
                int iOffStart = 0, iOffEnd = 0, iAlter;
                bool bUp = false;
                MidiTime oDuration = new MidiTime();
                pText.ParseSlurText(ref ucStart, ref iOffStart, ref ucEnd, ref iOffEnd, ref bUp, ref oDuration);
                int d1 = Spell(ucStart, MidiMsgNote.AccidentalType.AT_DEFAULT, oSig, out iAlter);
                int d2 = Spell(ucEnd, MidiMsgNote.AccidentalType.AT_DEFAULT, oSig, out iAlter);
                return new SlurDrawItem(t, AbsPos(PosOf(d1, SubClefOf(d1)), SubClefOf(d1)), iOffStart,
                    AbsPos(PosOf(d2, SubClefOf(d2)), SubClefOf(d2)), iOffEnd, oDuration.ticks, t + oDuration.ticks, bUp);
            }
            MidiMsgText.TextType e = pText.GetTextType();
            bool bShow = e == MidiMsgText.TextType.TT_LYRIC ? viewOptions.m_bShowLyrics :
                (e == MidiMsgText.TextType.TT_COMMENT ? viewOptions.m_bShowComments :
                viewOptions.m_bShowOtherText && !s.StartsWith("Audio:") && !s.StartsWith("AudioLoop:"));
            if (!bShow)
                return null;
            return new TextDrawItem(t, iMsgPos, e == MidiMsgText.TextType.TT_LYRIC ? LyricPos() : TopLinePos(0) - 10, e, s);
        }

        int LyricPos()
        {
            return AbsPos(TopLinePos(iNumSubClefs - 1) + 8, iNumSubClefs - 1) + 5;
        }

        void LayoutMeasure(MeasureDrawInfo m, SongIter it)
        {
            Song song = songIter.GetSong();
            int iStart = m.GetStartTime(), iTicks = m.GetTotalNumTicksInMeasure(), iKey = -1;
            TimeAndKeySignature oSig = m.GetTimeKeySig();
            SortedDictionary<int, List<DrawItemInfo>> oTimes = new SortedDictionary<int, List<DrawItemInfo>>();
            int iMerge = (int)(iTicks * viewOptions.m_dTimeGroupMerge);

            List<Tuple<NoteDrawItem, int, int>> oTied = new List<Tuple<NoteDrawItem, int, int>>(oTiedOver);
            oTiedOver.Clear();
            foreach (Tuple<NoteDrawItem, int, int> o in oTied)
            {
                TieOn(oTimes, o.Item1, 0, o.Item2, iTicks, o.Item3);
                iKey = 0;
            }
            // Messages closer than m_dTimeGroupMerge of a bar to a group's first join that group.
            while (it.TimeNotEnd() && it.GetCurrentTime().ticks < iStart + iTicks)
            {
                int t = it.GetCurrentTime().ticks - iStart;
                for (it.MsgToTop(); it.MsgNotEnd(); it.MsgNext())
                {
                    DrawItemInfo o = null;
                    if (it.MsgX() is MidiMsgNote pNote)
                        o = SpellNote(oTimes, t, it.MsgPos(), pNote, pNote.GetDuration().ticks, iTicks, oSig);
                    else if (it.MsgX() is MidiMsgText pText)
                        o = MakeText(t, it.MsgPos(), pText, oSig);
                    if (o != null)
                    {
                        if (iKey < 0 || t - iKey > iMerge)
                            iKey = t;
                        AddItem(oTimes, iKey, o);
                    }
                }
                it.TimeNextFiltered();
            }
            if (viewOptions.m_bDisplayTempo)
                foreach (SongTempo oTempo in song.GetTempoArray())
                    if (oTempo.GetAtTime().ticks >= iStart && oTempo.GetAtTime().ticks < iStart + iTicks)
                        AddItem(oTimes, oTempo.GetAtTime().ticks - iStart, new IconDrawItem(oTempo.GetAtTime().ticks - iStart, -1, TopLinePos(0) - 7, 0));

            // An accidental shows where a note's alteration differs from the key's or from the last
            // one shown on that step in this bar. Tied-over notes show none.
            int[] iaAlt = KeyAlterations(oSig);
            Dictionary<int, int> oStepAlter = new Dictionary<int, int>();
            int[] iaAlterOf = { 0, 1, -1 };
            foreach (List<DrawItemInfo> l in oTimes.Values)
                foreach (DrawItemInfo o in l)
                    if (o is NoteDrawItem n && n.GetEndTieIndex() < 0)
                    {
                        int d = iaClefOrigin[(int)eaSubClef[n.GetSubClef()]] - n.GetNoteStaffDrawPos(), a = iaAlterOf[(int)n.GetSharpFlatDisplayType()];
                        int iCurrent;
                        if (!oStepAlter.TryGetValue(d, out iCurrent))
                            iCurrent = iaAlt[d % 7];
                        if (a != iCurrent)
                        {
                            oShownAccidentals.Add(n);
                            oStepAlter[d] = a;
                        }
                    }

            for (int c = 0; c < iNumSubClefs; c++)
                LayoutStaff(m, oTimes, c);

            NoteDurationType eSmallest = NoteDurationType.NDT_1;
            foreach (KeyValuePair<int, List<DrawItemInfo>> kv in oTimes)
            {
                List<DrawItemInfo> l = m.AddTimeGroup();
                l.AddRange(kv.Value);
                foreach (DrawItemInfo o in l)
                {
                    if (o is NoteDrawItem n && n.GetDurationType() < eSmallest)
                        eSmallest = n.GetDurationType();
                    if (o is RestDrawItem r && r.GetDurationType() < eSmallest)
                        eSmallest = r.GetDurationType();
                }
            }
            m.SetSmallestNote(eSmallest);
        }

        /// <summary>
        /// For one staff: rests fill the time no note covers, chords get stems, and runs of eighths
        /// or shorter within one beam beat (m_dBeamPosTolerance of a bar early still counts) share
        /// a level beam.
        /// </summary>
        void LayoutStaff(MeasureDrawInfo m, SortedDictionary<int, List<DrawItemInfo>> oTimes, int c)
        {
            int iTicks = m.GetTotalNumTicksInMeasure(), iCover = 0, iBeamBeat = -1, iTriplets = 0;
            int iTolerance = (int)(iTicks * viewOptions.m_dBeamPosTolerance);
            List<List<NoteDrawItem>> oRun = new List<List<NoteDrawItem>>();
            foreach (int t in new List<int>(oTimes.Keys))
            {
                List<NoteDrawItem> oChord = new List<NoteDrawItem>();
                foreach (DrawItemInfo o in oTimes[t])
                    if (o is NoteDrawItem n && n.GetSubClef() == c)
                        oChord.Add(n);
                if (oChord.Count == 0)
                    continue;
                if (t > iCover)
                {
                    AddRests(oTimes, c, iCover, t, iTicks);
                    EndBeam(oRun, c);
                    iTriplets = 0;
                }
                foreach (NoteDrawItem n in oChord)
                    iCover = Math.Max(iCover, Math.Min(iTicks, t + Ticks((int)n.GetDurationType())));
                int iType = (int)oChord[0].GetDurationType();
                if (iaShape[iType] < 3 || (t + iTolerance) / m.GetTicksPerBeamBeat() != iBeamBeat)
                    EndBeam(oRun, c);
                if (iaShape[iType] >= 3)
                {
                    oRun.Add(oChord);
                    iBeamBeat = (t + iTolerance) / m.GetTicksPerBeamBeat();
                    continue;
                }
                // Quarter and half triplets: a 3 over the middle one of each three
                bool bTriplet = iaLength[iType] % 3 != 0;
                NoteDrawItem.Draw3Pos e3 = (bTriplet && iTriplets++ % 3 == 1 && viewOptions.displayTriplet3) ?
                    NoteDrawItem.Draw3Pos.DRAW_3 : NoteDrawItem.Draw3Pos.DO_NOT_DRAW_3;
                if (!bTriplet)
                    iTriplets = 0;
                bool bUp;
                int iStem = StemEnd(oChord, c, 0, out bUp);
                for (int k = 0; k < oChord.Count; k++)
                {
                    oChord[k].SetBeamInfo(-1, iStem, bUp, bTriplet ? NoteDrawItem.BeamCategory.QUARTER_OR_HALF_TRIPLET :
                        NoteDrawItem.BeamCategory.NON_TRIPLET, false, false, e3);
                    oChord[k].SetFirstInBeamTimeGroup(k == 0);
                    oChord[k].SetTimeGroupSeqNum(k);
                }
            }
            EndBeam(oRun, c);
            if (iCover < iTicks)
                AddRests(oTimes, c, iCover, iTicks, iTicks);
        }

        /// <summary>
        /// Stem end of a chord or beam run: 3.5 spaces past the note nearest it, and at least to the
        /// middle line. The note farthest from the middle line picks the side: below it, stems go up.
        /// </summary>
        int StemEnd(IEnumerable<NoteDrawItem> oNotes, int c, int iExtra, out bool bUp)
        {
            int iMid = TopLinePos(c) + 4, iMin = int.MaxValue, iMax = int.MinValue;
            foreach (NoteDrawItem n in oNotes)
            {
                iMin = Math.Min(iMin, n.GetNoteStaffDrawPos());
                iMax = Math.Max(iMax, n.GetNoteStaffDrawPos());
            }
            bUp = iMax - iMid > iMid - iMin;
            return bUp ? Math.Min(iMin - 7 - iExtra, iMid) : Math.Max(iMax + 7 + iExtra, iMid);
        }

        void EndBeam(List<List<NoteDrawItem>> oRun, int c)
        {
            if (oRun.Count == 0)
                return;
            List<NoteDrawItem> oAll = new List<NoteDrawItem>();
            int iMaxBeams = 0;
            foreach (List<NoteDrawItem> l in oRun)
            {
                oAll.AddRange(l);
                iMaxBeams = Math.Max(iMaxBeams, iaShape[(int)l[0].GetDurationType()] - 2);
            }
            bool bUp;
            int iStem = StemEnd(oAll, c, Math.Max(0, iMaxBeams - 2), out bUp);
            for (int i = 0; i < oRun.Count; i++)
            {
                int iType = (int)oRun[i][0].GetDurationType(), iBeams = iaShape[iType] - 2;
                int iNext = i + 1 < oRun.Count ? Math.Min(iBeams, iaShape[(int)oRun[i + 1][0].GetDurationType()] - 2) : 0;
                int iPrev = i > 0 ? Math.Min(iBeams, iaShape[(int)oRun[i - 1][0].GetDurationType()] - 2) : 0;
                bool bTriplet = iaLength[iType] % 3 != 0;
                NoteDrawItem.Draw3Pos e3 = (bTriplet && i % 3 == 1 && viewOptions.displayTriplet3) ?
                    NoteDrawItem.Draw3Pos.DRAW_3 : NoteDrawItem.Draw3Pos.DO_NOT_DRAW_3;
                for (int k = 0; k < oRun[i].Count; k++)
                {
                    NoteDrawItem n = oRun[i][k];
                    // A lone note keeps its flags; beamed ones draw only their stems.
                    n.SetBeamInfo(oRun.Count > 1 ? iNumBeams : -1, iStem, bUp, bTriplet ? NoteDrawItem.BeamCategory.EIGHTH_OR_LOWER_TRIPLET :
                        NoteDrawItem.BeamCategory.NON_TRIPLET, oRun.Count > 1, i == oRun.Count - 1, e3);
                    n.SetNumAttachedBeams(iNext, 1);
                    n.SetNumUnattachedBeams(iBeams - Math.Max(iNext, iPrev), i == oRun.Count - 1 ? -1 : 1);
                    n.SetFirstInBeamTimeGroup(k == 0);
                    n.SetTimeGroupSeqNum(k);
                }
            }
            if (oRun.Count > 1)
                iNumBeams++;
            oRun.Clear();
        }

        /// <summary>
        /// An empty bar gets a whole rest. Otherwise each rest is the longest undotted one that fits
        /// and starts on a multiple of its own length, if one does; triplet rests only where the time
        /// left is no sum of plain values, that is no multiple of a 1/64.
        /// </summary>
        void AddRests(SortedDictionary<int, List<DrawItemInfo>> oTimes, int c, int iFrom, int iTo, int iBarTicks)
        {
            int iMid = AbsPos(TopLinePos(c) + 4, c);
            if (iFrom == 0 && iTo == iBarTicks)
            {
                AddItem(oTimes, 0, new RestDrawItem(0, NoteDurationType.NDT_1, iMid - 2, iBarTicks));
                return;
            }
            while (iTo - iFrom >= Ticks(0))
            {
                int iType = -1;
                for (int iPass = 0; iPass < 2 && iType < 0; iPass++)
                    for (int i = iaLength.Length - 1; i >= 0 && iType < 0; i--)
                        if (iaLength[i] % 9 != 0 && (iaLength[i] % 3 == 0 || (iTo - iFrom) % Ticks(0) != 0) &&
                            Ticks(i) <= iTo - iFrom && (iPass == 1 || iFrom % Ticks(i) == 0))
                            iType = i;
                AddItem(oTimes, iFrom, new RestDrawItem(iFrom, (NoteDurationType)iType, iType == 16 ? iMid - 2 : iMid, Ticks(iType)));
                iFrom += Ticks(iType);
            }
        }

        public bool AccidentalShown(NoteDrawItem n)
        {
            return oShownAccidentals.Contains(n);
        }

        public override void Draw(DeviceDraw drawDevice, ref DrawRect drawArea, ref DrawRect noteArea, bool bIsSelectedTrack, MasterSlave eMasterSlave, SelectionRange selRange, Instrument placementInstrument)
        {
            LoadInstrumentBitmap(placementInstrument);
            base.Draw(drawDevice, ref drawArea, ref noteArea, bIsSelectedTrack, eMasterSlave, selRange, placementInstrument);
            noteArea = drawArea;
            Layout(drawArea);
            drawDevice.SetClippingRegion(drawArea);
            oOpenTies.Clear();
            iaBeamIndex[0] = iaBeamIndex[1] = -1;
            fLyricRight = 0;

            int iLast = iNumSubClefs - 1;
            float fTop = drawArea.Top, fX = drawArea.Left;
            float fStaffTop = fTop + Y(AbsPos(TopLinePos(0), 0)), fStaffBottom = fTop + Y(AbsPos(TopLinePos(iLast) + 8, iLast));
            drawDevice.DrawLine(fX, fStaffTop, fX, fStaffBottom);
            for (int i = 0; i < oMeasures.Count; i++)
            {
                MeasureDrawInfo m = oMeasures[i];
                MouseMeasure mm = oMouseMeasures[i];
                float fRight = fX + m.GetMeasurePixelWidth();
                for (int c = 0; c < iNumSubClefs; c++)
                    for (int l = 0; l < 10; l += 2)
                    {
                        float y = fTop + Y(AbsPos(TopLinePos(c) + l, c));
                        drawDevice.DrawLine(fX, y, fRight, y);
                    }
                DrawHeader(drawDevice, m, fX, fTop);
                if (viewOptions.m_bShowBarNumbers)
                    drawDevice.DrawText("Arial", 10, fX + 2, fStaffTop - 5 * iStep, 40, 20, (m.GetMeasureNum() + 1).ToString(), 0, 0, 0);

                float fPerTick = mm.GetMeasureLength() / (float)mm.GetMeasureDuration();
                for (int g = 0; g < m.NumTimeGroups(); g++)
                {
                    List<DrawItemInfo> l = m.GetTimeGroup(g);
                    float fGroupX = drawArea.Left + mm.GetXPos() + l[0].GetTicksIntoMeasure() * fPerTick;
                    foreach (DrawItemInfo o in l)
                        DrawItem(drawDevice, o, m, fGroupX, fTop, drawArea, selRange);
                }
                drawDevice.DrawLine(fRight, fStaffTop, fRight, fStaffBottom);
                if (m.IsLastMeasure())
                    drawDevice.DrawFilledRectangle(new DrawRect(fRight - iStep, fStaffTop, iStep, fStaffBottom - fStaffTop), 0, 0, 0, 255);
                fX = fRight;
            }
            drawDevice.UnsetClippingRegion();
        }

        void Glyph(DeviceDraw drawDevice, string s, float x, float y, byte r = 0, byte g = 0, byte b = 0)
        {
            float fSize = 8 * iStep;        // an em is four line spaces
            drawDevice.DrawText(sMusicFont, fSize, x, y - fBaseline * fSize, 2 * fSize, 2 * fSize, s, r, g, b);
        }

        void DrawHeader(DeviceDraw drawDevice, MeasureDrawInfo m, float fX, float fTop)
        {
            fX += iStep;
            TimeAndKeySignature oSig = m.GetTimeKeySig();
            if (m.IsFirstMeasureInArrangement() && eaSubClef[0] != ClefEnumType.NO_CLEF)
            {
                for (int c = 0; c < iNumSubClefs; c++)
                {
                    int iRow = (int)eaSubClef[c];
                    // G clef on the G line, F clef on the F line, C clef on the middle line
                    string s = iRow < 2 ? "\U0001D11E" : (iRow < 4 ? "\U0001D122" : "\U0001D121");
                    Glyph(drawDevice, s, fX, fTop + Y(AbsPos(TopLinePos(c) + (iRow < 2 ? 6 : (iRow < 4 ? 2 : 4)), c)));
                }
                fX += 8 * iStep;
            }
            if (m.GetDrawKeySig())
            {
                int n = (int)oSig.GetFlats();
                for (int c = 0; c < iNumSubClefs; c++)
                    for (int i = 1; i <= Math.Abs(n); i++)
                    {
                        TimeAndKeySignature.Flats e = (TimeAndKeySignature.Flats)(Math.Sign(n) * i);
                        int iPos = c == 1 ? m.GetGrandClefBassLinePos(e) : m.GetKeySigStaffLinePos(e);
                        Glyph(drawDevice, saAccidental[n > 0 ? 1 : 2], fX + (i - 1) * 2 * iStep, fTop + Y(AbsPos(iPos, c)));
                    }
                fX += Math.Abs(n) * 2 * iStep;
            }
            if (m.GetDrawTimeSig())
                for (int c = 0; c < iNumSubClefs; c++)
                {
                    float y = fTop + Y(AbsPos(TopLinePos(c), c));
                    drawDevice.DrawText("Arial", 5.5f * iStep, fX, y - 1.2f * iStep, 6 * iStep, 6 * iStep, oSig.GetNumerator().ToString(), 0, 0, 0);
                    drawDevice.DrawText("Arial", 5.5f * iStep, fX, y + 2.8f * iStep, 6 * iStep, 6 * iStep, oSig.GetDenominator().ToString(), 0, 0, 0);
                }
        }

        void DrawItem(DeviceDraw drawDevice, DrawItemInfo o, MeasureDrawInfo m, float fX, float fTop, DrawRect drawArea, SelectionRange selRange)
        {
            switch (o.GetDrawType())
            {
                case DrawItemInfo.DrawItemType.DI_NOTE:
                    DrawNote(drawDevice, (NoteDrawItem)o, m, fX, fTop, selRange);
                    break;
                case DrawItemInfo.DrawItemType.DI_REST:
                    RestDrawItem oRest = (RestDrawItem)o;
                    Glyph(drawDevice, char.ConvertFromUtf32(0x1D13B + iaShape[(int)oRest.GetDurationType()]), fX, fTop + Y(oRest.GetRestDrawPos()));
                    break;
                case DrawItemInfo.DrawItemType.DI_TEXT:
                    TextDrawItem oText = (TextDrawItem)o;
                    float y = fTop + Y(oText.GetStaffDrawPos());
                    // A lyric starting before the last one ends drops a line, alternately.
                    if (oText.GetTextType() == MidiMsgText.TextType.TT_LYRIC)
                    {
                        bLyricLow = fX < fLyricRight && !bLyricLow;
                        y += bLyricLow ? 3 * iStep : 0;
                    }
                    drawDevice.DrawText("Arial", 11, fX, y, 30 * iStep, 4 * iStep, oText.GetText(), 0, 0, 0);
                    float fWidth, fHeight;
                    drawDevice.TextDimensions(out fWidth, out fHeight);
                    if (oText.GetTextType() == MidiMsgText.TextType.TT_LYRIC)
                        fLyricRight = fX + fWidth + 2;
                    break;
                case DrawItemInfo.DrawItemType.DI_SLUR:
                    SlurDrawItem oSlur = (SlurDrawItem)o;
                    float fEndX = 0;
                    fEndX = TimeToX(m.GetStartTime() + oSlur.GetTicksEndPos(), ref fEndX) ? drawArea.Left + fEndX : drawArea.Right;
                    DrawArc(drawDevice, fX + fHeadW / 2, fTop + Y(oSlur.GetDrawPos() + oSlur.GetStaffLineOffset()),
                        fEndX + fHeadW / 2, fTop + Y(oSlur.GetEndDrawPos() + oSlur.GetEndStaffLineOffset()), oSlur.GetSlurBendsUp());
                    break;
                case DrawItemInfo.DrawItemType.DI_ICON:
                    // Icon 0, the only one, is a tempo mark
                    IconDrawItem oIcon = (IconDrawItem)o;
                    float yIcon = fTop + Y(oIcon.GetStaffDrawPos());
                    drawDevice.DrawText(sMusicFont, 4 * iStep, fX, yIcon - fBaseline * 4 * iStep, 4 * iStep, 8 * iStep, "\U0001D15F", 0, 0, 0);
                    drawDevice.DrawText("Arial", 10, fX + 2 * iStep, yIcon - 3 * iStep, 20 * iStep, 4 * iStep, "= " +
                        Math.Round(SongTempo.TempoToBeatsPerMinute(songIter.GetSong().GetTempoAt(m.GetStartTime() + o.GetTicksIntoMeasure()))), 0, 0, 0);
                    break;
            }
        }

        void DrawArc(DeviceDraw drawDevice, float x1, float y1, float x2, float y2, bool bUp)
        {
            float fHeight = Math.Min(3 * iStep, (x2 - x1) / 4) * (bUp ? -1 : 1);
            DrawPoint oLast = new DrawPoint(x1, y1);
            for (int i = 1; i <= 12; i++)
            {
                double d = i / 12.0;
                DrawPoint oNext = new DrawPoint((float)(x1 + (x2 - x1) * d), (float)(y1 + (y2 - y1) * d + fHeight * Math.Sin(Math.PI * d)));
                drawDevice.DrawLine(oLast.X, oLast.Y, oNext.X, oNext.Y);
                oLast = oNext;
            }
        }

        void DrawNote(DeviceDraw drawDevice, NoteDrawItem n, MeasureDrawInfo m, float fX, float fTop, SelectionRange selRange)
        {
            int c = n.GetSubClef(), iPos = n.GetNoteStaffDrawPos(), iTop = TopLinePos(c), iType = (int)n.GetDurationType();
            int iTime = m.GetStartTime() + n.GetTicksIntoMeasure();
            float fY = fTop + Y(AbsPos(iPos, c));
            bool bSelected = selRange != null && iTime >= selRange.oStartTime.ticks && iTime <= selRange.oEndTime.ticks;
            int iColor = bSelected ? 0xFF0000 : n.GetRainbowColor();
            byte r = (byte)(iColor >> 16), g = (byte)(iColor >> 8), b = (byte)iColor;

            for (int l = 1; l <= n.GetAddedStaffLines(); l++)
            {
                float y = fTop + Y(AbsPos(iPos < iTop ? iTop - 2 * l : iTop + 8 + 2 * l, c));
                drawDevice.DrawLine(fX - iStep, y, fX + fHeadW + iStep, y);
            }
            if (AccidentalShown(n))
                Glyph(drawDevice, saAccidental[(int)n.GetSharpFlatDisplayType()], fX - 2.5f * iStep, fY, r, g, b);
            Glyph(drawDevice, iaShape[iType] == 0 ? "\U0001D15D" : (iaShape[iType] == 1 ? "\U0001D157" : "\U0001D158"), fX, fY, r, g, b);
            if (iaLength[iType] % 9 == 0)       // dotted
                drawDevice.DrawFilledRectangle(new DrawRect(fX + fHeadW + iStep, fY - ((iPos - iTop) % 2 == 0 ? iStep : 0) - 1, 3, 3), r, g, b, 255);

            if (n.GetEndTieIndex() >= 0 && oOpenTies.ContainsKey(n.GetEndTieIndex()))
            {
                float[] fa = oOpenTies[n.GetEndTieIndex()];
                DrawArc(drawDevice, fa[0], fa[1], fX, fY + fa[2], fa[2] < 0);
            }
            if (n.GetBeginTieIndex() >= 0)
                oOpenTies[n.GetBeginTieIndex()] = new float[] { fX + fHeadW, fY + (n.GetStemUp() ? iStep : -iStep), n.GetStemUp() ? iStep : -iStep };

            if (iaShape[iType] > 0)
            {
                float fStemX = n.GetStemUp() ? fX + fHeadW - 1 : fX + 1, fEndY = fTop + Y(AbsPos(n.GetStemDrawPos(), c));
                float fDir = n.GetStemUp() ? 1 : -1;     // from the stem end towards the head
                drawDevice.DrawLine(fStemX, fY, fStemX, fEndY, r, g, b);
                int iBeamIndex = -1, iStemPos = 0, iBeams = iaShape[iType] - 2;
                NoteDrawItem.BeamCategory eCategory = NoteDrawItem.BeamCategory.NON_TRIPLET;
                bool bOnlyStem = false, bLast = false;
                NoteDrawItem.Draw3Pos e3 = NoteDrawItem.Draw3Pos.DO_NOT_DRAW_3;
                n.GetBeamInfo(ref iBeamIndex, ref iStemPos, ref eCategory, ref bOnlyStem, ref bLast, ref e3);
                if (n.GetFirstInBeamTimeGroup())
                {
                    float fBeamY = n.GetStemUp() ? fEndY : fEndY - iStep;
                    if (!bOnlyStem)
                        for (int k = 0; k < iBeams; k++)     // flags
                        {
                            float y = fEndY + fDir * k * 1.5f * iStep;
                            drawDevice.DrawLine(fStemX, y, fStemX + 2 * iStep, y + fDir * 3 * iStep, r, g, b);
                            drawDevice.DrawLine(fStemX, y + fDir, fStemX + 2 * iStep, y + fDir * (3 * iStep + 1), r, g, b);
                        }
                    else
                    {
                        if (iaBeamIndex[c] == iBeamIndex)
                            for (int k = 0; k < iaBeamAttached[c]; k++)
                                drawDevice.DrawFilledRectangle(new DrawRect(faBeamX[c], fBeamY + fDir * k * 1.5f * iStep, fStemX - faBeamX[c] + 1, iStep), r, g, b, 255);
                        int iStubs = 0, iStubDir = 0;
                        n.GetNumUnattachedBeams(ref iStubs, ref iStubDir);
                        for (int k = iBeams - iStubs; k < iBeams; k++)
                            drawDevice.DrawFilledRectangle(new DrawRect(iStubDir < 0 ? fStemX - 2 * iStep : fStemX, fBeamY + fDir * k * 1.5f * iStep, 2 * iStep, iStep), r, g, b, 255);
                        iaBeamIndex[c] = iBeamIndex;
                        faBeamX[c] = fStemX;
                        iaBeamAttached[c] = n.GetNumAttachedBeams();
                    }
                    if (e3 == NoteDrawItem.Draw3Pos.DRAW_3)
                        drawDevice.DrawText("Arial", 3 * iStep, fStemX - iStep, n.GetStemUp() ? fEndY - 4 * iStep : fEndY + iStep, 3 * iStep, 4 * iStep, "3", 0, 0, 0);
                }
            }
            if (NotePosNotifyFunc != null && n.GetEndTieIndex() < 0)
                NotePosNotifyFunc(fX, fY - iStep, fX + fHeadW, fY + iStep, iTime, n.GetTicksIntoMeasure(), n.GetMsgPos(), iType);
        }

        /// <summary>
        /// iNoteType is the NoteDurationType the note reported; its head flashes red.
        /// </summary>
        public override void DrawSelectedNote(DeviceDraw drawDevice, bool bTimerFlash, DrawRect noteRect, int iNoteType)
        {
            int iShape = iaShape[iNoteType];
            Glyph(drawDevice, iShape == 0 ? "\U0001D15D" : (iShape == 1 ? "\U0001D157" : "\U0001D158"), noteRect.Left,
                noteRect.Top + iStep, (byte)(bTimerFlash ? 255 : 0));
        }

        int MeasureAt(int iTicks)
        {
            for (int i = 0; i < oMouseMeasures.Count; i++)
                if (iTicks >= oMouseMeasures[i].GetAtTime() && iTicks < oMouseMeasures[i].GetAtTime() + oMouseMeasures[i].GetMeasureDuration())
                    return i;
            return -1;
        }

        /// <summary>
        /// Times run evenly across the notes part of each bar; a bar's clef, key and time signature
        /// sit before it.
        /// </summary>
        public override bool TimeToX(MidiTime oTime, ref float X)
        {
            int i = MeasureAt(oTime.ticks);
            if (i < 0)
                return false;
            MouseMeasure mm = oMouseMeasures[i];
            X = mm.GetXPos() + (oTime.ticks - mm.GetAtTime()) * (float)mm.GetMeasureLength() / mm.GetMeasureDuration();
            return true;
        }

        /// <summary>
        /// X left of a bar's notes part gives the bar's start. Snapping rounds down to the snap
        /// resolution counted from the bar start.
        /// </summary>
        public override bool XToTime(int X, ref MidiTime oAtTime, bool bSnap, int iTicksPerQuarter)
        {
            float fLeft = 0;
            for (int i = 0; i < oMeasures.Count; i++)
            {
                fLeft += oMeasures[i].GetMeasurePixelWidth();
                if (X < fLeft)
                {
                    MouseMeasure mm = oMouseMeasures[i];
                    int t = (int)Math.Max(0, Math.Min(mm.GetMeasureDuration() - 1, (long)(X - mm.GetXPos()) * mm.GetMeasureDuration() / mm.GetMeasureLength()));
                    if (bSnap)
                    {
                        int iSnap = (int)(iTicksPerQuarter * 4.0 * GetSnapResolutionFunc());
                        if (iSnap > 0)
                            t = t / iSnap * iSnap;
                    }
                    oAtTime = mm.GetAtTime() + t;
                    oClickSig = oMeasures[i].GetTimeKeySig();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The staff position under Y, as a pitch in the key of the bar XToTime last found (of the
        /// first bar shown until it finds one).
        /// </summary>
        public override bool YToMIDIValue(int iY, ref int value)
        {
            if (iY < 0 || iY >= noteDrawArea.Height)
                return false;
            int c = 0;
            if (iNumSubClefs == 2)
            {
                int iCut = viewOptions.m_iTrebleClefCutoffPos;
                c = iY > (Y(AbsPos(PosOf(iCut, 0), 0)) + Y(AbsPos(PosOf(iCut - 1, 1), 1))) / 2 ? 1 : 0;
            }
            int d = Math.Max(0, iaClefOrigin[(int)eaSubClef[c]] - (int)Math.Round((iY - Y(AbsPos(0, c))) / iStep));
            value = Math.Max(0, Math.Min(127, (d / 7) * 12 + iaNaturalPc[d % 7] + KeyAlterations(oClickSig)[d % 7]));
            return true;
        }

        public override float MIDIValueToY(int value)
        {
            int iAlter, d = Spell(value, MidiMsgNote.AccidentalType.AT_DEFAULT, oFirstSig, out iAlter), c = SubClefOf(d);
            return Y(AbsPos(PosOf(d, c), c));
        }

        /// <summary>
        /// lTimeFromBegin is the note's time from the left edge. X is from the note area's left, Y
        /// from drawArea's top; the symbol is the note's character for the drag preview.
        /// </summary>
        public override bool CalcNotePos(MidiMsgNote pNote, int lTimeFromBegin, ref float fNoteX, ref float fNoteY,
            ref float fNoteX2, ref float fNoteY2, ref char cDrawSymbol, DrawRect drawArea)
        {
            int iTime = m_LeftEdgeTime.ticks + lTimeFromBegin, i = MeasureAt(iTime), iAlter;
            if (i < 0 || !TimeToX(iTime, ref fNoteX))
                return false;
            int d = Spell(pNote.GetPitch(), pNote.GetAccidental(), oMeasures[i].GetTimeKeySig(), out iAlter), c = SubClefOf(d);
            float fY = Y(AbsPos(PosOf(d, c), c)) + noteDrawArea.Top - drawArea.Top;
            fNoteX2 = fNoteX + fHeadW;
            fNoteY = fY - iStep;
            fNoteY2 = fY + iStep;
            int iShape = iaShape[(int)TypeOf(pNote.GetDuration().ticks)];
            cDrawSymbol = iShape <= 2 ? '\u2669' : (iShape == 3 ? '\u266A' : '\u266C');
            return true;
        }

        /// <summary>
        /// The staffs start centred.
        /// </summary>
        public override bool GetVertScrollPos(out double scrollVal, int windowHeight)
        {
            if (vertScrollPos == -1)
                SetVertScrollPos(0.5);
            scrollVal = vertScrollPos;
            return true;
        }

        public override bool EnsurePitchIsShown(byte ucPitch, ref double dNewVertScrollPos)
        {
            if (fScrollRange <= 0)
                return false;
            float fY = MIDIValueToY(ucPitch);
            if (fY >= 2 * iStep && fY < noteDrawArea.Height - 2 * iStep)
                return false;
            // Centre the pitch: its Y with the staffs unscrolled is fY plus the current scroll.
            double dScroll = vertScrollPos < 0 ? 0.5 : vertScrollPos;
            dNewVertScrollPos = Math.Max(0, Math.Min(1, (fY + fScrollRange * dScroll - noteDrawArea.Height / 2) / fScrollRange));
            return true;
        }

        public override float GetDefaultLyricYPos()
        {
            return Y(LyricPos());
        }

        public override DrawRect GetSubWinPlayBarRect()
        {
            float fPlayX = 0;
            if (TimeToX(playbarTime, ref fPlayX))
                return new DrawRect(noteDrawArea.Left + fPlayX - 1, noteDrawArea.Top, 8, noteDrawArea.Height);
            return new DrawRect();
        }
    }
}
