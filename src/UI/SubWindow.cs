/*
 * An abstract editing pane for one view of a song. It turns pointer gestures and key commands into
 * commands run through cmmdProcessor. It keeps the selected message in oSelectIter and an optional
 * time range in pSelectionRange, and it leaves drawing and the conversion between x and time to
 * drawTrack. A gesture runs PointerDown, then PointerDrag calls, then PointerUp: PointerDown finds
 * notes through hot spots that NotePosNotify records while drawing, and PointerUp relies on the
 * MouseEvent fields that PointerDown filled in. Subclasses supply placement, pitch, duration and
 * click handling through the abstract members, and most edits end with EnsureSelectIsShown, which
 * may scroll through the ChangeTimePosForAll callback.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using RenroRel.MCommand;
using RenroRel.MSong;
using RenroRel.TrackDraw;

namespace RenroRel.UI
{
   public abstract class SubWindow
   {
        /// <summary>
        /// Note-area rectangle in window coordinates. Pointer x and y are made relative to its Left
        /// and Top before any time conversion. A slave window overwrites it with its master's
        /// rectangle in Draw, and drawTrack.Draw receives it by ref.
        /// </summary>
        public JalreLin.DrawRect subWinRectNoteArea = new JalreLin.DrawRect(0, 0, 0, 0);

        /// <summary>
        /// Renderer and x/time converter for this window. The constructor does not set it, so it
        /// must be assigned before Draw, any pointer method or any method that reads its visible
        /// times.
        /// </summary>
        public RenroRel.TrackDraw.BaseTrackDraw drawTrack;

        /// <summary>
        /// subWinRect is the whole area given to SetWindowRect. subWinRectWithBorder is that area
        /// inset by 5 pixels on every side, and the pointer tests use it for the left-area bounds
        /// and the instrument-area height.
        /// </summary>
        public JalreLin.DrawRect subWinRect, subWinRectWithBorder;

        /// <summary>
        /// Left-edge time as last stored by SetLeftEdgeTime. ChangeTimeToShowSelect compares the
        /// selection against it to decide whether to scroll back.
        /// </summary>
        public MidiTime leftEdgeTime = new MidiTime(0);
        public double heightPercentOfTotal;

        protected RenroRel.MSong.ViewFilter viewFilter;
        protected bool bIsSelectedTrack;
        protected MCommand.CommandProcessor cmmdProcessor;

        /// <summary>
        /// Track that new messages, pastes and lyrics go to. It holds ushort.MaxValue until
        /// SetPlacementVars picks a shown track, and song.oTracks is indexed with it in Draw,
        /// PasteBlock and GetDefaultPlacementVars.
        /// </summary>
        protected ushort uPlacementTrack = ushort.MaxValue;
        protected MSong.Song song;
        /// <summary>
        /// Iterator on the selected time and message. Every editing command here is built on it,
        /// and most edits move it. The constructor does not set it, so it must be assigned before
        /// pointer or key handling.
        /// </summary>
        public SongIter oSelectIter;

        /// <summary>
        /// Screen rectangles of drawn items, each with its time, time in measure, message position
        /// and type, added by NotePosNotify. IsInMouseHotSpot searches it in list order.
        /// </summary>
        protected List<ItemSpot> oMouseHotSpots = new List<ItemSpot>();
        /// <summary>
        /// Rectangle and type of the drawn item that matches oSelectIter, found in NotePosNotify. A
        /// type of -1 means no match, and DrawSelectedNote then draws nothing.
        /// </summary>
        protected JalreLin.DrawRect selectedItemRect = new JalreLin.DrawRect(0, 0, 0, 0);
        protected int iSelectedItemType = -1;
        /// <summary>
        /// Optional time range, with null meaning no range. The ends are treated as inclusive:
        /// SelectTimeRange subtracts one tick from the end and PlayCurrentSection adds it back.
        /// </summary>
        protected SelectionRange pSelectionRange;

        /// <summary>
        /// Eleven ascending fractions from 0.015625 to 1, protected so subclasses can read them.
        /// </summary>
        protected float[] faNoteDurations = new float[] { 0.015625f, 0.03125f, 0.041666668f, 0.0625f,
            0.083333336f, 0.125f, 0.16666667f, 0.25f, 0.33333334f, 0.5f, 1f };

        protected GlobalEdit oGlobalEdit;
        /// <summary>
        /// When set, this window is a slave: Draw copies the master's last visible time and
        /// note-area rectangle so both share the same time axis.
        /// </summary>
        public SubWindow masterSubWindow;

        /// <summary>
        /// Offsets last passed to Draw. The lyric dialogs add them to note-area coordinates so that
        /// the dialog opens where the item is on screen.
        /// </summary>
        protected double xTranslation;
        protected double yTranslation;

        /// <summary>
        /// The delegates below are callbacks from the owner, all given to the constructor. Methods
        /// call them without a null check, so any callback that a used method reaches must be
        /// supplied.
        /// </summary>
        public delegate void NewNoteDuration(int iNoteDurationIndex, bool bDotted, bool bTriplet);
        protected NewNoteDuration NewNoteDurationFunc = null;

        public delegate int GetNoteDuration();
        protected GetNoteDuration GetNoteDurationFunc = null;

        public delegate void UpdateVerticalScroll(SubWindow caller, double dPosition);
        protected UpdateVerticalScroll UpdateVerticalScrollFunc = null;

        /// <summary>
        /// Called with a new left-edge time whenever this window needs to scroll. Every call in
        /// this class passes false for resetSelection.
        /// </summary>
        public delegate void ChgTimePosForAll(MidiTime newStartingTime, 
            bool resetSelection);
        protected ChgTimePosForAll ChangeTimePosForAll = null;

        public delegate void SetPitchGuideText(string pitchGuideText);
        protected SetPitchGuideText SetPitchGuideTextFunc = null;

        public delegate double GetSnapResolution();
        protected GetSnapResolution GetSnapResolutionFunc = null;

        public delegate void SetSnapResolution(double d);
        protected SetSnapResolution SetSnapResolutionFunc = null;

        public delegate void PlayRange(MidiTime startTime, MidiTime endTime);
        protected PlayRange PlayRangeFunc = null;

        /// <summary>
        /// Chord collection handed to MC_ChordIter when cycling chords forward or backward.
        /// </summary>
        private Chords iterChords;

        /// <summary>
        /// Time at which the ...AtRClick methods act. It starts at 0.
        /// </summary>
        public MidiTime rightClickTime = new MidiTime(0);

        public delegate void PopupMenu(string menuName, List<string> disableItems);
        protected PopupMenu PopupMenuFunc = null;

        public delegate bool AddWaveToCache(string origWaveFileName,
                                      bool useOrigNameCacheKey,
                                      MSong.Song song,
                                      out string wavFileName, out int numRep);
        protected AddWaveToCache AddWaveToCacheFunc = null;

        /// <summary>
        /// Draw casts this by value to TrackDraw.BaseTrackDraw.MasterSlave, so its members must
        /// stay in the same order as that enum's members.
        /// </summary>
        public enum MasterSlave
        {
            NEITHER,
            MASTER,
            SLAVE
        }

        /// <summary>
        /// Selects which text messages HasLyricNearby counts. NORMAL_LYRIC skips texts that begin
        /// with "Audio:", "AudioLoop:" or "SLR:". AUDIO_CUE_LYRIC takes only the first two
        /// prefixes, and SLUR_LYRIC takes only "SLR:".
        /// </summary>
        public enum HasLyricType
        {
            NORMAL_LYRIC,
            AUDIO_CUE_LYRIC,
            SLUR_LYRIC
        }

        public abstract void OpenViewSettings();
        public abstract bool MouseChangeItemInY(MouseEvent me);
        public abstract void ResetViewFilter();
        public abstract void ResetDrawVars();

        public abstract void ShowDraggedItemPos(float X, float Y, int iNoteDuration,
           ref JalreLin.DrawRect selectRect, ref Char cDrawSymbol);

        /// <summary>
        /// Tells EnsureSelectIsShown whether it should also scroll vertically to the selection
        /// through EnsureSelectIsInYRange before checking time.
        /// </summary>
        public enum SelShownEnum
        {
            CHECK_PITCH,
            IGNORE_PITCH
        }

        /// <summary>
        /// Only stores its arguments. drawTrack, oSelectIter and the placement track are left for
        /// later setup, and heightPercentOfTotal defaults to 0.
        /// </summary>
        public SubWindow(MSong.Song    theSong, 
                         MSong.ViewFilter    viewFilt, 
                         MCommand.CommandProcessor     theCmmdProcessor,
                         Chords                 chrds,
                         NewNoteDuration        newNoteDurFunc,
                         GetNoteDuration        getNDur,
                         UpdateVerticalScroll   updateVertScrollFunc,
                         ChgTimePosForAll       chgTimePosForAll,
                         SetPitchGuideText      setPitchGuideText,
                         GetSnapResolution      getSnapRes,
                         SetSnapResolution      setSnapRes,
                         PlayRange              plyRange,
                         PopupMenu              popupMenu,
                         AddWaveToCache         addWavTC,
                         GlobalEdit             glEdit,
                         double                 dHeightPercentOfTotal = 0,
                         SubWindow             masterSubWin = null)
        {
            song = theSong;
            viewFilter = viewFilt;
            iterChords = chrds;
            NewNoteDurationFunc = newNoteDurFunc;
            GetNoteDurationFunc = getNDur;
            oGlobalEdit = glEdit;
            cmmdProcessor = theCmmdProcessor;
            UpdateVerticalScrollFunc = updateVertScrollFunc;
            ChangeTimePosForAll = chgTimePosForAll;
            SetPitchGuideTextFunc = setPitchGuideText;
            GetSnapResolutionFunc = getSnapRes;
            SetSnapResolutionFunc = setSnapRes;
            PlayRangeFunc = plyRange;
            PopupMenuFunc = popupMenu;
            AddWaveToCacheFunc = addWavTC;
            heightPercentOfTotal = dHeightPercentOfTotal;
            masterSubWindow = masterSubWin;
        }

        // used by master
        public virtual void MouseSelectRange(MidiTime start, MidiTime end)
        {
            // Replaces any existing range. The caller must order the ends; PointerUp swaps them
            // before it calls here.
            pSelectionRange = new SelectionRange();
            pSelectionRange.SetStartTime(start);
            pSelectionRange.SetEndTime(end);
        }

        /// <summary>
        /// Empty hook that runs after the selection moves or the selected track changes, so that an
        /// override can refresh duration state.
        /// </summary>
        public virtual void NoteDurationChanged()
        {

        }

        /// <summary>
        /// Empty hook that runs on each EnsureSelectIsShown call and after a note is picked in
        /// PointerDown.
        /// </summary>
        public virtual void PitchChanged()
        {

        }

        /// <summary>
        /// Wraps the tick count from drawTrack in a new MidiTime. The result is only meaningful
        /// after drawTrack has drawn.
        /// </summary>
        public MidiTime LastVisibleTime()
        {
            return new MidiTime(drawTrack.LastVisibleTime);
        }

        public MidiTime LastBarStartTime()
        {
            return new MidiTime(drawTrack.LastBarStartTime);
        }

        public void SetPlayBarTime(int ticks)
        {
            drawTrack.SetPlayBarTime(ticks);
        }

        public ViewFilter GetViewFilter()
        {
            return viewFilter;
        }

        /// <summary>
        /// Replaces the filter and then calls ResetViewFilter so the subclass can react to the new
        /// filter.
        /// </summary>
        public void SetViewFilter(ViewFilter viewFilt)
        {
            viewFilter = viewFilt;
            ResetViewFilter();
        }

        /// <summary>
        /// Switches a single-track view to another track. A track index at or beyond
        /// NumActiveTracks is ignored. If the filter shows several tracks, or already shows only
        /// uTrack, the filter is left unchanged.
        /// </summary>
        public void SetViewedTrack(ushort uTrack)
        {
            if (uTrack >= song.NumActiveTracks())
            {
                return;
            }

            ushort uShowingTrack = 0;
            if (viewFilter.HasOnlyOneTrack(ref uShowingTrack) &&
                uShowingTrack != uTrack)
            {
                viewFilter.SetAllTracks(false);
                viewFilter.SetTrackShown(uTrack, true);
                ResetViewFilter();
            }
        }

        private SelectionRange GetSelectionRange()
        {
            return pSelectionRange;
        }

        /// <summary>
        /// Records the rectangle of a drawn item as a hot spot. When the item is at oSelectIter's
        /// time and message position, its rectangle and type are also kept for DrawSelectedNote.
        /// </summary>
        protected void NotePosNotify(float Left, float Top, float Right, float Bottom,
            Int32 iNoteTimePos, Int32 iTimePosInMeasure, Int32 iMsgPos, Int32 iNoteType)
        {
            oMouseHotSpots.Add(new ItemSpot(Left, Top, Right, Bottom,
                (MidiTime)iNoteTimePos, (MidiTime)iTimePosInMeasure, iMsgPos, iNoteType));
            // TimeNotEnd is checked first, so GetCurrentTime is never read while the iterator is
            // past the end.
            if (oSelectIter.TimeNotEnd() && oSelectIter.GetCurrentTime() == (MidiTime)iNoteTimePos
                && iMsgPos == oSelectIter.MsgPos())
            {
                selectedItemRect = new JalreLin.DrawRect(Left, Top, (Right - Left), (Bottom - Top));
                iSelectedItemType = iNoteType;
            }
        }

        private void EraseDraggedNote(MouseEvent mEvent)
        {
        }

        public void MouseClear(MouseEvent mEvent)
        {
            EraseDraggedNote(mEvent);
        }

        /// <summary>
        /// Classifies a press and prepares the MouseEvent for PointerDrag and PointerUp. A press in
        /// the left strip returns the instrument or blank area. Otherwise the note-area offsets and
        /// the press time are stored, and a hit on a hot spot moves the selection to that item.
        /// </summary>
        public MEnums.MouseDownArea PointerDown(MouseEvent mEvent)
        {
            // Every press clears the range selection, so a new drag or click starts without one.
            RemoveRangeSelection();
            // The left strip spans LeftAreaWidth pixels from the bordered left edge. Presses above
            // GetInstrumentAreaHeight in that strip are instrument selection.
            if ((mEvent.downX >= subWinRectWithBorder.Left) && (mEvent.downX <= (subWinRectWithBorder.Left + drawTrack.LeftAreaWidth)))
            {
                MouseClear(mEvent);
                if (mEvent.downY - subWinRectWithBorder.Top < drawTrack.GetInstrumentAreaHeight())
                {
                    return MEnums.MouseDownArea.INSTRUMENT_SELECT_AREA;
                }
                return MEnums.MouseDownArea.BLANK_AREA;
            }
            // Offsets relative to the note area. PointerUp compares them with its own offsets to
            // tell a horizontal move from a vertical one.
            mEvent.downNoteAreaX = (int)mEvent.downX - subWinRectNoteArea.Left;
            mEvent.downNoteAreaY = (int)mEvent.downY - subWinRectNoteArea.Top;

            drawTrack.XToTime((int)mEvent.downNoteAreaX, ref mEvent.oMouseDownTime, true, song.GetTicksPerQuarter());

            // Hot spots are tested with window coordinates, not note-area offsets.
            int i = IsInMouseHotSpot(mEvent.downX, mEvent.downY);
            if (i >= 0)
            {
                mEvent.bMouseDownOnNote = true;
                // The iterator moves to the hot spot's time and then to its message position,
                // which picks the exact message when several share one time.
                oSelectIter.GoToClosestTimeBefore(oMouseHotSpots[i].GetAtTime());
                oSelectIter.GoMsgPos(oMouseHotSpots[i].GetMsgPos());
                PitchChanged();
                NoteDurationChanged();
                // A copy of the message and its time are stored so that PointerUp can find the
                // same message again with IsMsgAtTime.
                mEvent.selectedMidiMsg = oSelectIter.MsgX().MakeCopy();
                mEvent.msgTime = oMouseHotSpots[i].GetAtTime();
                return MEnums.MouseDownArea.ON_NOTE;
            }

            
            return MEnums.MouseDownArea.UNDEFINED_AREA;
        }

        /// <summary>
        /// Returns the index of the first hot spot containing the point, with coordinates truncated
        /// to int, or -1 when none does. When spots overlap, the earlier one in the list wins.
        /// </summary>
        public int IsInMouseHotSpot(double X, double Y)
        {
            for (int i = 0; i < oMouseHotSpots.Count; i++)
            {
                if (oMouseHotSpots[i].Contains((int)X, (int)Y))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Finishes a gesture. A release in the left strip is classified like a press. A gesture
        /// that began on a note becomes a slur, the note's properties, or a move in time and/or in
        /// Y. Any other drag of more than one pixel with the left button selects a range. A still
        /// release inside the note area is passed to PointerClickOnPoint or
        /// RightPointerClickOnPoint.
        /// </summary>
        public virtual MEnums.MouseDownArea PointerUp(MouseEvent me)
        {
            MidiTime tUpTime = new MidiTime(0);
            bool bTimeValid;
            MidiTime startTime = new MidiTime(0);
            MidiTime endTime = new MidiTime(0);

            if ((me.upX >= subWinRectWithBorder.Left) && (me.upX <= (subWinRectWithBorder.Left + drawTrack.LeftAreaWidth)))
            {
                if ((me.upY - subWinRectWithBorder.Top) < drawTrack.GetInstrumentAreaHeight())
                {
                    return MEnums.MouseDownArea.INSTRUMENT_SELECT_AREA;
                }
                return MEnums.MouseDownArea.BLANK_AREA;
            }

            me.upNoteAreaX = (int)me.upX - subWinRectNoteArea.Left;
            me.upNoteAreaY = (int)me.upY - subWinRectNoteArea.Top;

            if (me.bMouseDownOnNote)
            {
                EraseDraggedNote(me);
                int iHotSpot = IsInMouseHotSpot(me.upX, me.upY);
                if (iHotSpot >= 0)
                {
                    // A left release on a different hot spot at another time joins the two notes
                    // with CreateSlur. A release at the same time, or with another button, falls
                    // through to NoteProperties.
                    if (me.leftMouseButton && me.bMouseDownOnNote && oSelectIter.TimeNotEnd())
                    {
                        if (oSelectIter.GetCurrentTime() != oMouseHotSpots[iHotSpot].GetAtTime())
                        {
                            // The search runs on a copy so that oSelectIter stays on the first
                            // note. The slur is made only when the copy lands exactly on the hot
                            // spot's time.
                            SongIter tempIter = new SongIter(oSelectIter);
                            tempIter.GoToClosestTimeBefore(oMouseHotSpots[iHotSpot].GetAtTime());
                            if (tempIter.GetCurrentTime() == oMouseHotSpots[iHotSpot].GetAtTime())
                            {
                                tempIter.GoMsgPos(oMouseHotSpots[iHotSpot].GetMsgPos());
                                CreateSlur(oSelectIter, tempIter);
                            }
                            MouseClear(me);
                            return MEnums.MouseDownArea.ON_NOTE;
                        }
                    }
                    NoteProperties(me);
                    return MEnums.MouseDownArea.ON_NOTE;
                }
                if (me.leftMouseButton)
                {
                    // bTimeValid gates both the time move and the Y change below, so a release
                    // outside convertible x changes nothing.
                    bTimeValid = drawTrack.XToTime((int)me.upNoteAreaX, ref tUpTime, true, song.GetTicksPerQuarter());
                    if ((me.upNoteAreaX != me.downNoteAreaX) && bTimeValid)
                    {
                        if (tUpTime != me.msgTime)
                        {
                            // The selection is found again by time and checked against the copied
                            // message, because redraws or other edits may have moved it since the
                            // press.
                            oSelectIter.GoToClosestTime(me.msgTime);

                            if (oSelectIter.TimeNotEnd() && oSelectIter.IsMsgAtTime(me.selectedMidiMsg))
                            {
                                // Example: a note pressed at 960 and released at time 1440 moves
                                // by 480 ticks.
                                var timeChange = tUpTime - me.msgTime;

                                cmmdProcessor.Execute(new MC_MoveMsg(oSelectIter, timeChange, false));

                                // msgTime follows the move so that the Y step below looks for the
                                // message at its new time.
                                me.msgTime += timeChange;

                                EnsureSelectIsShown(SelShownEnum.CHECK_PITCH);
                            }
                        }
                    }
                    // The vertical step is decided by the subclass; only a reported change
                    // triggers a scroll check.
                    if (me.upNoteAreaY != me.downNoteAreaY)
                    {
                        if (bTimeValid)
                        {
                            // select is already set from MouseDown()
                            oSelectIter.GoToClosestTime(me.msgTime);

                            if (oSelectIter.TimeNotEnd() && oSelectIter.IsMsgAtTime(me.selectedMidiMsg))
                            {
                                if (MouseChangeItemInY(me))
                                {
                                    EnsureSelectIsShown(SelShownEnum.CHECK_PITCH);
                                }
                            }
                        }
                    }
                }
                MouseClear(me);
                return MEnums.MouseDownArea.NOTE_AREA;
            }
            // More than one pixel of movement on either axis counts as a drag. A smaller move is
            // treated as a click below.
            if ((Math.Abs(me.upX - me.downX) > 1) || (Math.Abs(me.upY - me.downY) > 1))
            {
                if (me.leftMouseButton)
                {
                    startTime = me.oMouseDownTime;
                    bTimeValid = drawTrack.XToTime((int)me.upNoteAreaX, ref endTime, true, song.GetTicksPerQuarter());
                    if (bTimeValid)
                    {
                        // A right-to-left drag gives an end before the start, so the two are
                        // swapped before the range is set.
                        if (startTime > endTime)
                        {
                            MidiTime swapTime = startTime;
                            startTime = endTime;
                            endTime = swapTime;
                        }
                        MouseSelectRange(startTime, endTime);
                        MouseClear(me);
                        return MEnums.MouseDownArea.NOTE_AREA;
                    }
                }
            }

            // The click must land within the note-area width and within the bordered height, and
            // its x must convert to a time.
            if ((me.upNoteAreaX >= 0) && (me.upNoteAreaX <= subWinRectNoteArea.Width) &&
               (me.upNoteAreaY >= 0) && (me.upNoteAreaY <= subWinRectWithBorder.Height))
            {
                if (drawTrack.XToTime((int)me.upNoteAreaX, ref tUpTime, true, song.GetTicksPerQuarter()))
                {
                    if (me.leftMouseButton)
                    {
                        if (PointerClickOnPoint(me, tUpTime))
                        {
                            return MEnums.MouseDownArea.NOTE_AREA;
                        }
                    }
                    else
                    {
                        if (RightPointerClickOnPoint(me, tUpTime))
                        {
                            return MEnums.MouseDownArea.NOTE_AREA;
                        }
                    }
                }
            }
            MouseClear(me);
            return MEnums.MouseDownArea.UNDEFINED_AREA;
        }

        public abstract bool SelectionProperties();
        public abstract bool EnsureSelectIsInYRange();
        public abstract bool PointerClickOnPoint(MouseEvent me, MidiTime oAtTime);
        public abstract bool RightPointerClickOnPoint(MouseEvent me, MidiTime oAtTime);

        public abstract void AddNoteAtEnd();
        public abstract void AddNoteAfterSelect();
        public abstract void AddNoteAtCurrent();
        public abstract bool NoteProperties(MouseEvent me);
        public abstract void ChangeNoteDuration(float fNewDuration);
        public abstract void IncreaseNoteDuration();
        public abstract void DecreaseNoteDuration();
        public abstract void IncreaseNoteVelocity();
        public abstract void DecreaseNoteVelocity();
        public enum PitchChangeOption
        {
            USE_MOVE_TO_PITCH_OPTION,
            ONE_HALF_STEP,
            MOVE_TO_PITCH
        }
        public abstract void DecrementPitch(PitchChangeOption ePCO);
        public abstract void IncrementPitch(PitchChangeOption ePCO);

        public abstract void DotNoteButton(bool bIsChecked);
        public abstract void DotNote();
        public abstract void UnDotNote();

        public abstract void TripletNoteButton(bool bIsChecked);
        public abstract void TripletNote();
        public abstract void UnTripletNote();

        public abstract void MoveCurrentNoteDownOctave();
        public abstract void MoveCurrentNoteUpOctave();
        public abstract void SetCurrentNoteToPitch(int iLetterPitch);
        public abstract void InsertNoteBeforeCurrentTime();
        public abstract void PointerMove(double X, double Y,
           ref JalreLin.DrawRect selectRect, ref Char cDrawSymbol);

        /// <summary>
        /// Pastes the clipboard through a dialog. The dialog is prefilled with the paste time, one
        /// copy, no gap, insert mode, and the clipboard's length, including its last note, as bars,
        /// beats and ticks. Nothing happens when the clipboard is null or the dialog is not
        /// confirmed.
        /// </summary>
        public void PasteBlock(MidiTime oPasteAtTime)
        {
            int bars = 0, beats = 0, ticks = 0;
            if (oGlobalEdit.GetClipboard() != null)
            {
                MidiTime remainderTime = default(MidiTime);
                song.TicksToBarTime(oGlobalEdit.GetClipboard().GetSongLengthWithLastNote(),
                    ref bars, ref beats, ref ticks, ref remainderTime);
                // A negative paste time means none was given: the selection's time is used, or 0
                // when the selection is past the end.
                if (oPasteAtTime.ticks < 0)
                {
                    if (oSelectIter.TimeNotEnd())
                    {
                        oPasteAtTime = oSelectIter.GetCurrentTime();
                    }
                    else
                    {
                        oPasteAtTime = (MidiTime)0;
                    }
                }
                PasteDialog pasteDlg = new PasteDialog(song, oPasteAtTime, 1, 0, bars, beats, ticks,
                    MC_PasteBlock.PasteMethod.INSERT, false);
                pasteDlg.ShowInTaskbar = false;
                pasteDlg.Owner = Application.Current.MainWindow;

                bool? b = pasteDlg.ShowDialog();
                if (b == true)
                {
                    // The dialog's checkbox chooses whether pasted messages are assigned by
                    // channel and instrument or forced onto the placement track's channel and
                    // instrument.
                    MC_PasteBlock.TrackAssignMethod assignMethod = pasteDlg.bAssignByChannelAndInstrument
                        ? MC_PasteBlock.TrackAssignMethod.ASSIGN_TRACK_BY_CHANNEL_AND_INSTRUMENT
                        : MC_PasteBlock.TrackAssignMethod.FORCE_TRACK_CHANNEL_INSTRUMENT;
                    // The placement track supplies the target track, default channel and default
                    // instrument, so uPlacementTrack must already be set by SetPlacementVars.
                    cmmdProcessor.Execute(new MC_PasteBlock(oSelectIter, pasteDlg.pasteAt, pasteDlg.pasteMethod,
                        uPlacementTrack, song.oTracks[uPlacementTrack].GetDefaultChannel(),
                        song.oTracks[uPlacementTrack].GetDefaultInstrument(), pasteDlg.numCopies,
                        pasteDlg.ticksBetweenCopies, assignMethod, oGlobalEdit, null));
                    EnsureSelectIsShown();
                }
            }
        }

        /// <summary>
        /// Opens a dialog prefilled with atTime as bars, beats and ticks, then shifts the song from
        /// the chosen position by the chosen amount.
        /// </summary>
        public void InsertSpace(MidiTime atTime)
        {
            int atBars = 0, atBeats = 0, atTicks = 0;
            MidiTime remainderTime = default(MidiTime);
            song.TicksToBarTime(atTime, ref atBars, ref atBeats, ref atTicks, ref remainderTime);

            int amountBars = 0, amountBeats = 0, amountTicks = 0;
            InsertSpaceDialog insertDlg = new InsertSpaceDialog(atBars, atBeats, atTicks,
                amountBars, amountBeats, amountTicks, song);
            insertDlg.ShowInTaskbar = false;
            insertDlg.Owner = Application.Current.MainWindow;

            MidiTime startTime = default(MidiTime);
            MidiTime amountTime = default(MidiTime);
            bool? b = insertDlg.ShowDialog();
            if (b == true)
            {
                // An invalid bar position stops here after the message box from
                // DialogPositionToTicks.
                if (!DialogPositionToTicks(insertDlg.atBars, insertDlg.atBeats, insertDlg.atTicks, ref startTime))
                    return;
                // The amount is converted from startTime, so its tick count depends on the meter
                // from that position onward.
                song.AmountBarTimeToTicks(startTime, insertDlg.amountBars, insertDlg.amountBeats,
                    insertDlg.amountTicks, ref amountTime);
                // A copy of the filter that shows every type is used with a fresh iterator, so the
                // shift moves every message type rather than only the ones in view. oSelectIter
                // and this window's filter are not changed.
                ViewFilter allTypesFilter = new ViewFilter(viewFilter);
                allTypesFilter.SetShowAllTypes();
                SongIter allTypesIter = new SongIter(song, allTypesFilter, oGlobalEdit, false);
                cmmdProcessor.Execute(new MC_InsertSpace(allTypesIter, startTime, amountTime));
                EnsureSelectIsShown();
            }
        }

        /// <summary>
        /// Mirror of InsertSpace: the same dialog flow and the same all-types iterator, but the
        /// command removes the chosen amount of time.
        /// </summary>
        public void DeleteSpace(MidiTime atTime)
        {
            int atBars = 0, atBeats = 0, atTicks = 0;
            MidiTime remainderTime = default(MidiTime);
            song.TicksToBarTime(atTime, ref atBars, ref atBeats, ref atTicks, ref remainderTime);

            int amountBars = 0, amountBeats = 0, amountTicks = 0;
            DeleteSpaceDialog deleteDlg = new DeleteSpaceDialog(atBars, atBeats, atTicks,
                amountBars, amountBeats, amountTicks, song);
            deleteDlg.ShowInTaskbar = false;
            deleteDlg.Owner = Application.Current.MainWindow;

            MidiTime startTime = default(MidiTime);
            MidiTime amountTime = default(MidiTime);
            bool? b = deleteDlg.ShowDialog();
            if (b == true)
            {
                if (!DialogPositionToTicks(deleteDlg.atBars, deleteDlg.atBeats, deleteDlg.atTicks, ref startTime))
                    return;
                song.AmountBarTimeToTicks(startTime, deleteDlg.amountBars, deleteDlg.amountBeats,
                    deleteDlg.amountTicks, ref amountTime);
                ViewFilter allTypesFilter = new ViewFilter(viewFilter);
                allTypesFilter.SetShowAllTypes();
                SongIter allTypesIter = new SongIter(song, allTypesFilter, oGlobalEdit, false);
                cmmdProcessor.Execute(new MC_DeleteSpace(allTypesIter, startTime, amountTime));
                EnsureSelectIsShown();
            }
        }

        /// <summary>
        /// Sets a range from a dialog. The dialog starts at the selection's time, or 0 when the
        /// selection is past the end, with an amount of zero.
        /// </summary>
        public void SelectTimeRange()
        {
            MidiTime atTime = new MidiTime(0);
            if (oSelectIter.TimeNotEnd())
            {
                atTime = oSelectIter.GetCurrentTime();
            }
            int atBars = 0, atBeats = 0, atTicks = 0;
            MidiTime remainderTime = default(MidiTime);
            song.TicksToBarTime(atTime, ref atBars, ref atBeats, ref atTicks, ref remainderTime);

            int amountBars = 0, amountBeats = 0, amountTicks = 0;
            TimeRangeSelectDialog rangeDlg = new TimeRangeSelectDialog(atBars, atBeats, atTicks,
                amountBars, amountBeats, amountTicks, song.GetTicksPerQuarter());
            rangeDlg.ShowInTaskbar = false;
            rangeDlg.Owner = Application.Current.MainWindow;

            MidiTime startTime = default(MidiTime);
            MidiTime amountTime = default(MidiTime);
            bool? b = rangeDlg.ShowDialog();
            if (b == true)
            {
                if (!DialogPositionToTicks(rangeDlg.atBars, rangeDlg.atBeats, rangeDlg.atTicks, ref startTime))
                    return;
                song.AmountBarTimeToTicks(startTime, rangeDlg.amountBars, rangeDlg.amountBeats,
                    rangeDlg.amountTicks, ref amountTime);
                pSelectionRange = new SelectionRange();
                pSelectionRange.SetStartTime(startTime);
                // The end is one tick before start plus amount. Example: a start of 1920 and an
                // amount of 1920 ticks give the range 1920 to 3839.
                pSelectionRange.SetEndTime((MidiTime)(startTime.ticks + amountTime.ticks - 1));
                // The selection moves to the first time at or after the range start.
                oSelectIter.GoToClosestTimeAfter(startTime);
            }
        }

        /// <summary>
        /// Returns false only when there is no range. It returns true even when the dialog is
        /// cancelled, and the range stays set afterwards.
        /// </summary>
        public bool Transpose()
        {
            if (pSelectionRange == null)
            {
                return false;
            }

            TransposeDialog transposeDlg = new TransposeDialog();
            transposeDlg.ShowInTaskbar = false;
            transposeDlg.Owner = Application.Current.MainWindow;

            bool? b = transposeDlg.ShowDialog();
            if (b == true)
            {
                cmmdProcessor.Execute(new MC_Transpose(oSelectIter, pSelectionRange.GetStartTime(),
                    pSelectionRange.GetEndTime(), transposeDlg.halfSteps));
                EnsureSelectIsShown();
            }
            return true;
        }

        /// <summary>
        /// Fits and/or aligns the range through a dialog. It returns false only when there is no
        /// range. The dialog's default length is the range length, extended by the longest message
        /// at the first time after the range end.
        /// </summary>
        public bool Quantize()
        {
            if (pSelectionRange == null)
            {
                return false;
            }

            MidiTime rangeLength = pSelectionRange.GetEndTime() - pSelectionRange.GetStartTime();
            // This moves the selection even when the dialog is later cancelled.
            oSelectIter.GoToClosestTimeAfter(pSelectionRange.GetEndTime());
            if (oSelectIter.OnMsg())
            {
                rangeLength += oSelectIter.GetLongestMessageInFilter();
            }
            int bars = 0, beats = 0, ticks = 0;
            MidiTime remainderTime = default(MidiTime);
            song.TicksToBarTime(rangeLength, ref bars, ref beats, ref ticks, ref remainderTime);

            QuantizeDialog quantizeDlg = new QuantizeDialog(bars, beats, ticks, song.GetTicksPerQuarter());
            quantizeDlg.ShowInTaskbar = false;
            quantizeDlg.Owner = Application.Current.MainWindow;

            bool? b = quantizeDlg.ShowDialog();
            if (b == true)
            {
                if (quantizeDlg.fitToTime)
                {
                    MidiTime fitTime = default(MidiTime);
                    // An invalid fit length shows a message and returns before any alignment,
                    // leaving the range set.
                    if (!DialogPositionToTicks(quantizeDlg.amountBars, quantizeDlg.amountBeats, quantizeDlg.amountTicks, ref fitTime))
                        return true;
                    cmmdProcessor.Execute(new MC_FitToTime(oSelectIter, pSelectionRange.GetStartTime(),
                        pSelectionRange.GetEndTime(), fitTime, quantizeDlg.fitToTimeExpand));
                }
                if (quantizeDlg.alignTo > 0)
                {
                    // quarter note divisors for each align choice
                    int[] alignDivisors = new int[] { 1, 3, 4, 6, 8, 12, 16, 24, 32, 64 };
                    // Example: with 480 ticks per quarter and alignTo 2, the divisor is 4 and
                    // notes align to 120 ticks. An alignTo of 0 skips alignment, and an alignTo of
                    // 10 or more keeps 480.
                    int alignTicks = song.GetTicksPerQuarter();
                    if (quantizeDlg.alignTo < alignDivisors.Length)
                    {
                        alignTicks /= alignDivisors[quantizeDlg.alignTo];
                    }
                    cmmdProcessor.Execute(new MC_Quantize(oSelectIter, pSelectionRange.GetStartTime(),
                        pSelectionRange.GetEndTime(), alignTicks, quantizeDlg.alignNoteBeginnings,
                        quantizeDlg.alignNoteDurations));
                }
                // The range is dropped after a confirmed dialog, whether or not any command ran.
                RemoveRangeSelection();
                EnsureSelectIsShown();
            }
            return true;
        }

        public virtual void CreateSlur(SongIter firstNoteIter, SongIter nextNoteIter)
        {

        }

        /// <summary>
        /// Builds the rubber-band rectangle in window coordinates from two note-area x values in
        /// either order. Example: a note area at Left 100, with fX 50 and fX2 20, gives Left 120
        /// and Width 30. It always covers the full bordered height.
        /// </summary>
        public void ShowDraggedSelection(float fX, float fX2, ref JalreLin.DrawRect selectRect)
        {
            if (fX2 < fX)
            {
                selectRect.Left = fX2 + subWinRectNoteArea.Left;
                selectRect.Width = (fX + subWinRectNoteArea.Left) - selectRect.Left;
            }
            else
            {
                selectRect.Left = fX + subWinRectNoteArea.Left;
                selectRect.Width = (fX2 + subWinRectNoteArea.Left) - selectRect.Left;
            }
            selectRect.Top = subWinRectWithBorder.Top;
            selectRect.Height = subWinRectWithBorder.Height;
        }


        /// <summary>
        /// Handles pointer movement with the left button down. A drag that began on a note is shown
        /// by the subclass. Otherwise the view scrolls a quarter note when the pointer is near
        /// either edge and has moved since the last call, or the range band is drawn from the press
        /// time to the pointer.
        /// </summary>
        public void PointerDrag(MouseEvent me, double X, double Y, 
            ref JalreLin.DrawRect selectRect, ref Char cDrawSymbol)
        {
            if (me.leftMouseButton)
            {
                if (me.bMouseDownOnNote)
                {
                    ShowDraggedItemPos((float)X, (float)Y, me.selectedMidiMsg.GetDuration().ticks, ref selectRect, ref cDrawSymbol);
                }
                else
                {
                    // Without this check the view would keep scrolling on repeated calls while the
                    // pointer stays still near an edge.
                    bool bMouseDidntMove = (me.iLastPosX == X) && (me.iLastPosY == Y);
                    int xInNoteArea = (int)(X - subWinRectNoteArea.Left);
                    MidiTime atTime = new MidiTime(0);
                    MidiTime startTime = new MidiTime(0);
                    drawTrack.XToTime(xInNoteArea, ref atTime, true, song.GetTicksPerQuarter());

                    // Example: with 480 ticks per quarter and a left edge at 1920, a pointer time
                    // of 2100 is within 480 of the edge, so the left edge becomes 1440. From a
                    // left edge of 240, the new left edge is clamped to 0.
                    if (!bMouseDidntMove && drawTrack.LeftEdgeTime > 0 && 
                        ((atTime.ticks - drawTrack.LeftEdgeTime) < song.GetTicksPerQuarter()))
                    {
                        startTime = (MidiTime)(drawTrack.LeftEdgeTime - song.GetTicksPerQuarter());
                        if (startTime < (MidiTime)0)
                        {
                            startTime = (MidiTime)0;
                        }
                        ChangeTimePosForAll(startTime, false);
                    }
                    else if (!bMouseDidntMove &&
                        ((drawTrack.LastVisibleTime - atTime.ticks) < song.GetTicksPerQuarter()))
                    {
                        // Scrolling forward moves the left edge by one quarter with no upper
                        // clamp.
                        startTime = (MidiTime)(drawTrack.LeftEdgeTime + song.GetTicksPerQuarter());
                        ChangeTimePosForAll(startTime, false);
                    }
                    else
                    {
                        float fX = 0;
                        // When the press time is off screen, the band starts at the note-area edge
                        // on that side: 0 if it is before the left edge, else the full width.
                        if (! drawTrack.TimeToX(me.oMouseDownTime, ref fX))
                        {
                            if (me.oMouseDownTime < (MidiTime)drawTrack.LeftEdgeTime)
                            {
                                fX = 0;
                            }
                            else
                            {
                                fX = subWinRectNoteArea.Width;
                            }
                        }

                        ShowDraggedSelection(fX, (int)X - subWinRectNoteArea.Left, ref selectRect);
                    }
                }
                // The stored position lets the next call detect a pointer that has not moved.
                me.iLastPosX = (int)X;
                me.iLastPosY = (int)Y;
            }
        }

        /// <summary>
        /// Example: a rectangle at 0,0 of size 200 by 100 gives a bordered rectangle at 5,5 of size
        /// 190 by 90. A rectangle under 10 pixels wide or high gives a negative size.
        /// </summary>
        public void SetWindowRect(JalreLin.DrawRect winRect)
        {
            subWinRect = winRect;
            subWinRectWithBorder = new JalreLin.DrawRect(subWinRect.Left + 5, subWinRect.Top + 5,
               subWinRect.Width - 10, subWinRect.Height - 10);
        }

        /// <summary>
        /// Converts a dialog's bar, beat and tick. One that does not fit the meter there gives no
        /// position, and the user is told.
        /// </summary>
        private bool DialogPositionToTicks(int iBars, int iBeats, int iTicks, ref MidiTime oTime)
        {
            if (song.BarTimeToTicks(iBars, iBeats, iTicks, ref oTime))
                return true;
            MessageBox.Show("Invalid position.", "Music MasterWorks", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            return false;
        }

        /// <summary>
        /// Stores the flag, scrolls to the selection with a pitch check, and runs the
        /// NoteDurationChanged hook.
        /// </summary>
        public void SetSelectedTrack(bool b)
        {
            bIsSelectedTrack = b;
            EnsureSelectIsShown();
            NoteDurationChanged();
        }

        /// <summary>
        /// Draws this window. A slave first takes its master's last visible time and note-area
        /// rectangle, so the master must have been drawn first in the same pass. The track is drawn
        /// with the range selection and the placement track's default instrument.
        /// </summary>
        public void Draw(GenericDraw.DeviceDraw drawDevice, bool bTrackIsSelected, MasterSlave eMasterSlave,
            double xTranslate, double yTranslate)
        {
            xTranslation = xTranslate;
            yTranslation = yTranslate;
            
            if (masterSubWindow != null)
            {
                drawTrack.oLastVisibleTime = new MidiTime(masterSubWindow.drawTrack.LastVisibleTime);
            }

            bIsSelectedTrack = bTrackIsSelected;
        
            // ResetDrawVars runs before drawTrack.Draw, so a subclass can clear per-draw state
            // before the renderer reports items again.
            ResetDrawVars();
            JalreLin.DrawRect subWinRectNoBorder = new JalreLin.DrawRect(
                    subWinRect.Left, subWinRect.Top, subWinRect.Width, subWinRect.Height);
            if (masterSubWindow != null)
            {
                subWinRectNoteArea = masterSubWindow.subWinRectNoteArea;
            }

            // The enum is converted by its underlying value; see MasterSlave above.
            drawTrack.Draw(drawDevice, ref subWinRectNoBorder, ref subWinRectNoteArea,
                bTrackIsSelected, (TrackDraw.BaseTrackDraw.MasterSlave)eMasterSlave, pSelectionRange,
                new MSong.Instrument(song.oTracks[uPlacementTrack].GetDefaultInstrument()));
        }

        /// <summary>
        /// Highlights the item that NotePosNotify matched to the selection, and does nothing while
        /// no item matched.
        /// </summary>
        public void DrawSelectedNote(GenericDraw.DeviceDraw drawDevice, bool bTimerFlash)
        {
            if (iSelectedItemType >= 0)
            {
                drawTrack.DrawSelectedNote(drawDevice, bTimerFlash, selectedItemRect, iSelectedItemType);
            }
        }

        public JalreLin.DrawRect GetSubWinPlayBarRect()
        {
            return drawTrack.GetSubWinPlayBarRect();
        }

        /// <summary>
        /// Stores the left edge here and in drawTrack. The selection moves to the first time at or
        /// after the new edge only when the edge changes and resetSelection is true.
        /// </summary>
        public void SetLeftEdgeTime(MidiTime theLeftEdgeTime, bool resetSelection)
        {
            if (theLeftEdgeTime != leftEdgeTime & resetSelection)
            {
                // reset oSelectIter
                oSelectIter.GoToClosestTimeAfter(theLeftEdgeTime);
            }
            leftEdgeTime = theLeftEdgeTime;
            drawTrack.LeftEdgeTime = leftEdgeTime.ticks;
        }

        public virtual bool GetVertScrollPos(out double scrollVal, int height)
        {
            return drawTrack.GetVertScrollPos(out scrollVal, height);
        }

        public void SetVertScrollPos(double dVertScrollPos)
        {
            drawTrack.SetVertScrollPos(dVertScrollPos);
        }

        public void RenderSizeChanged()
        {
            drawTrack.RenderSizeChanged();
        }

        /// <summary>
        /// With CHECK_PITCH the view first scrolls vertically to the selection. The PitchChanged
        /// hook always runs. The result is true only when ChangeTimeToShowSelect scrolled in time.
        /// </summary>
        public bool EnsureSelectIsShown(SelShownEnum e = SelShownEnum.CHECK_PITCH)
        {
            if (e == SelShownEnum.CHECK_PITCH)
            {
                EnsureSelectIsInYRange();
            }
            PitchChanged();
            return ChangeTimeToShowSelect();
        }

        /// <summary>
        /// Scrolls so that the selection is visible in time and returns true if it scrolled. It
        /// returns false when the selection is past the end or nothing has been drawn yet, which
        /// leaves LastVisibleTime at 0 or less.
        /// </summary>
        public bool ChangeTimeToShowSelect()
        {
            if (! (oSelectIter.TimeNotEnd() && drawTrack.LastVisibleTime > 0))
            {
                return false;
            }

            // A selection before the left edge becomes the new left edge.
            if (oSelectIter.GetCurrentTime() < leftEdgeTime)
            {
                ChangeTimePosForAll(oSelectIter.GetCurrentTime(), false);
                return true;
            }
            int bars = 0, beats = 0, ticks = 0;
            MidiTime remainderTime = default(MidiTime);
            // restoreTime becomes the start of the bar that holds LastVisibleTime. When
            // TicksToBarTime reports beat 0, the bar before is used instead, never below bar 0. A
            // selection after this time counts as off screen on the right.
            MidiTime restoreTime = new MidiTime(drawTrack.LastVisibleTime);
            song.TicksToBarTime(restoreTime, ref bars, ref beats, ref ticks, ref remainderTime);
            if (beats == 0) bars--;
            song.BarTimeToTicks(Math.Max(bars, 0), 0, 0, ref restoreTime);
            if (oSelectIter.GetCurrentTime() > restoreTime)
            {
                // The loop advances the left edge one bar at a time and shifts restoreTime by the
                // same ticks, until the selection is no later than restoreTime. Example: with
                // 1920-tick bars, a left edge on a bar start and a selection 2500 ticks past
                // restoreTime, it runs twice and scrolls two bars.
                song.TicksToBarTime(leftEdgeTime, ref bars, ref beats, ref ticks, ref remainderTime);
                MidiTime prevTime = new MidiTime(drawTrack.LeftEdgeTime);
                MidiTime newTime = new MidiTime(drawTrack.LeftEdgeTime);
                do
                {
                    bars++;
                    song.BarTimeToTicks(bars, 0, 0, ref newTime);
                    restoreTime += (newTime.ticks - prevTime.ticks);
                    prevTime = newTime;
                }
                while (oSelectIter.GetCurrentTime() > restoreTime);

                ChangeTimePosForAll(newTime, false);
                return true;
            }
            return false;
        }

        public void RemoveRangeSelection()
        {
            pSelectionRange = null;
        }

        /// <summary>
        /// Acts only when a note message is selected. The new duration is read from
        /// GetNoteDurationFunc, not from this method's arguments.
        /// </summary>
        public void NoteButtonChange(float fNoteFraction, bool bDotted, bool bTriplet)
        {
            if (oSelectIter.OnMsg() && oSelectIter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
            {
                ChangeNoteDuration(GetNoteDurationFunc());
            }
        }

        /// <summary>
        /// Runs the action for one key command. Commands with no case do nothing, and the result is
        /// true in every case.
        /// </summary>
        public bool ExecuteKeyCommand(KeyCommand keyCommand)
        {
            bool bRetVal = true;
            switch (keyCommand)
            {
                case KeyCommand.KC_ADD_NOTE_AFTER_CURRENT:
                    AddNoteAfterSelect();
                    break;
                case KeyCommand.KC_ADD_NOTE_ONTO_END:
                    AddNoteAtEnd();
                    break;
                case KeyCommand.KC_ADD_NOTE_AT_CURRENT_TIME:
                    AddNoteAtCurrent();
                    break;
                case KeyCommand.KC_INSERT_NOTE_BEFORE_CURRENT_TIME:
                    InsertNoteBeforeCurrentTime();
                    break;
                case KeyCommand.KC_CHORD_CYCLE:
                    ChordForward();
                    break;
                case KeyCommand.KC_CHORD_CYCLE_BACKWARD:
                    ChordBackward();
                    break;
                case KeyCommand.KC_INVERT_CHORD_UP:
                    ChordInvertUp();
                    break;
                case KeyCommand.KC_INVERT_CHORD_DOWN:
                    ChordInvertDown();
                    break;
                case KeyCommand.KC_ANCHOR_CHORD_DOWN:
                    ChordAnchor(-12);
                    break;
                case KeyCommand.KC_ANCHOR_CHORD_UP:
                    ChordAnchor(12);
                    break;
                case KeyCommand.KC_PLAY_CURRENT_SECTION:
                    PlayCurrentSection();
                    break;
                case KeyCommand.KC_DECREASE_NOTE_DURATION:
                    DecreaseNoteDuration();
                    break;
                case KeyCommand.KC_INCREASE_NOTE_DURATION:
                    IncreaseNoteDuration();
                    break;
                case KeyCommand.KC_DECREASE_NOTE_VELOCITY:
                    DecreaseNoteVelocity();
                    break;
                case KeyCommand.KC_INCREASE_NOTE_VELOCITY:
                    IncreaseNoteVelocity();
                    break;
                case KeyCommand.KC_DOWN_IN_PITCH:
                    DecrementPitch(PitchChangeOption.USE_MOVE_TO_PITCH_OPTION);
                    break;
                case KeyCommand.KC_UP_IN_PITCH:
                    IncrementPitch(PitchChangeOption.USE_MOVE_TO_PITCH_OPTION);
                    break;
                case KeyCommand.KC_BACKWARD_IN_TIME:
                    MoveBackwardInTime();
                    break;
                case KeyCommand.KC_FORWARD_IN_TIME:
                    MoveForwardInTime();
                    break;
                case KeyCommand.KC_PASTE_SELECTION:
                    PasteAtSelect();
                    break;
                case KeyCommand.KC_COPY_SELECTION:
                    CopyBlock();
                    break;
                case KeyCommand.KC_CLEAR_SELECTION:
                    ClearBlock();
                    break;
                case KeyCommand.KC_CUT_SELECTION:
                    CutBlock();
                    break;
                case KeyCommand.KC_MOVE_PREVIOUS_NOTE_AT_CURRENT_TIME:
                    MovePreviousMultipleNote();
                    break;
                case KeyCommand.KC_MOVE_NEXT_NOTE_AT_CURRENT_TIME:
                    MoveNextMultipleNote();
                    break;
                case KeyCommand.KC_SELECT_NOTES_BACKWARD:
                    SelectNotesBack();
                    break;
                case KeyCommand.KC_SELECT_NOTES_FORWARD:
                    SelectNotesForward();
                    break;
                case KeyCommand.KC_MOVE_NOTE_BACKWARD:
                    MoveNoteBack();
                    break;
                case KeyCommand.KC_MOVE_NOTE_FORWARD:
                    MoveNoteForward();
                    break;
                case KeyCommand.KC_DOT_SELECTED_NOTE:
                    DotNote();
                    break;
                case KeyCommand.KC_TRIPLET_SELECTED_NOTE:
                    TripletNote();
                    break;
                case KeyCommand.KC_PITCH_A:
                case KeyCommand.KC_PITCH_B:
                case KeyCommand.KC_PITCH_C:
                case KeyCommand.KC_PITCH_D:
                case KeyCommand.KC_PITCH_E:
                case KeyCommand.KC_PITCH_F:
                case KeyCommand.KC_PITCH_G:
                    // The letter index is the offset from KC_PITCH_A, so KC_PITCH_A through
                    // KC_PITCH_G must be consecutive in that order.
                    SetCurrentNoteToPitch(keyCommand - KeyCommand.KC_PITCH_A);
                    break;
                case KeyCommand.KC_DOWN_OCTAVE:
                    MoveCurrentNoteDownOctave();
                    break;
                case KeyCommand.KC_UP_OCTAVE:
                    MoveCurrentNoteUpOctave();
                    break;
                case KeyCommand.KC_UP_HALF_STEP:
                    IncrementPitch(PitchChangeOption.ONE_HALF_STEP);
                    break;
                case KeyCommand.KC_DOWN_HALF_STEP:
                    DecrementPitch(PitchChangeOption.ONE_HALF_STEP);
                    break;
                case KeyCommand.KC_UP_TO_KEY:
                    IncrementPitch(PitchChangeOption.MOVE_TO_PITCH);
                    break;
                case KeyCommand.KC_DOWN_TO_KEY:
                    DecrementPitch(PitchChangeOption.MOVE_TO_PITCH);
                    break;
            }
            return bRetVal;
        }

        /// <summary>
        /// Each chord action runs only on a selected note. It executes its command, scrolls to the
        /// selection, and then plays from the selection time for the duration of the note read
        /// before the command.
        /// </summary>
        public void ChordForward()
        {
            if (oSelectIter.OnMsg() && oSelectIter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
            {
                MidiMsgNote msgNote = (MidiMsgNote)oSelectIter.MsgX();
                cmmdProcessor.Execute(new MC_ChordIter(oSelectIter, 1, iterChords));
                EnsureSelectIsShown();
                PlayRangeFunc(oSelectIter.GetCurrentTime(), oSelectIter.GetCurrentTime() + msgNote.GetDuration());
            }
        }

        public void ChordBackward()
        {
            if (oSelectIter.OnMsg() && oSelectIter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
            {
                MidiMsgNote msgNote = (MidiMsgNote)oSelectIter.MsgX();
                cmmdProcessor.Execute(new MC_ChordIter(oSelectIter, -1, iterChords));
                EnsureSelectIsShown();
                PlayRangeFunc(oSelectIter.GetCurrentTime(), oSelectIter.GetCurrentTime() + msgNote.GetDuration());
            }
        }

        public void ChordInvertUp()
        {
            if (oSelectIter.OnMsg() && oSelectIter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
            {
                MidiMsgNote msgNote = (MidiMsgNote)oSelectIter.MsgX();
                cmmdProcessor.Execute(new MC_ChordInvertUp(oSelectIter));
                EnsureSelectIsShown();
                PlayRangeFunc(oSelectIter.GetCurrentTime(), oSelectIter.GetCurrentTime() + msgNote.GetDuration());
            }
        }

        public void ChordInvertDown()
        {
            if (oSelectIter.OnMsg() && oSelectIter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
            {
                MidiMsgNote msgNote = (MidiMsgNote)oSelectIter.MsgX();
                cmmdProcessor.Execute(new MC_ChordInvertDown(oSelectIter));
                EnsureSelectIsShown();
                PlayRangeFunc(oSelectIter.GetCurrentTime(), oSelectIter.GetCurrentTime() + msgNote.GetDuration());
            }
        }

        /// <summary>
        /// The key commands pass -12 or 12 as pitchDiff.
        /// </summary>
        public void ChordAnchor(int pitchDiff)
        {
            if (oSelectIter.OnMsg() && oSelectIter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
            {
                MidiMsgNote msgNote = (MidiMsgNote)oSelectIter.MsgX();
                cmmdProcessor.Execute(new MC_ChordAnchor(oSelectIter, pitchDiff));
                EnsureSelectIsShown();
                PlayRangeFunc(oSelectIter.GetCurrentTime(), oSelectIter.GetCurrentTime() + msgNote.GetDuration());
            }
        }

        /// <summary>
        /// Steps the selection to the previous filtered time, returning false at the top or when
        /// the selection is past the end. Without bForSelect the range is cleared and the result is
        /// whether the view scrolled; with it, the result is true and nothing scrolls.
        /// </summary>
        public bool MoveBackwardInTime(bool bForSelect = false)
        {
            SongIter saveTime = new SongIter(oSelectIter);

            if (oSelectIter.TimeNotEnd() && oSelectIter.MsgNotEnd())
            {
                if (!oSelectIter.TimeAtTop())
                {
                    oSelectIter.TimePreviousFiltered();

                    if (oSelectIter.TimeNotEnd())
                    {
                        NoteDurationChanged();
                        if (!bForSelect)
                        {
                            RemoveRangeSelection();
                            return EnsureSelectIsShown();
                        }
                        return true;
                    }
                    // The iterator is restored from the saved copy when the step ran past the end.
                    oSelectIter = saveTime;

                }
            }
            return false;
        }

        /// <summary>
        /// Forward counterpart of MoveBackwardInTime, with the same return rules, stopping at the
        /// bottom instead of the top.
        /// </summary>
        public bool MoveForwardInTime(bool bForSelect = false)
        {
            SongIter saveTime = new SongIter(oSelectIter);

            if (oSelectIter.TimeNotEnd() && oSelectIter.MsgNotEnd())
            {
                if (!oSelectIter.TimeAtBottom())
                {
                    oSelectIter.TimeNextFiltered();

                    if (oSelectIter.TimeNotEnd())
                    {
                        NoteDurationChanged();
                        if (!bForSelect)
                        {
                            RemoveRangeSelection();
                            return EnsureSelectIsShown();
                        }
                        return true;
                    }
                    oSelectIter = saveTime;

                }
            }
            return false;
        }

        /// <summary>
        /// Cycles through the messages at the current time. Stepping past the last one wraps to the
        /// first, and the range is always cleared.
        /// </summary>
        private void MoveNextMultipleNote()
        {
            RemoveRangeSelection();
            if (oSelectIter.TimeNotEnd() && oSelectIter.MsgNotEnd())
            {
                oSelectIter.MsgNext();
                if (!oSelectIter.MsgNotEnd())
                {
                    oSelectIter.MsgToTop();
                }
            }
            NoteDurationChanged();
            EnsureSelectIsShown();
        }

        /// <summary>
        /// Reverse of MoveNextMultipleNote: stepping before the first message wraps to the last.
        /// </summary>
        protected void MovePreviousMultipleNote()
        {
            RemoveRangeSelection();
            if (oSelectIter.TimeNotEnd() && oSelectIter.MsgNotEnd())
            {
                oSelectIter.MsgPrevious();
                if (!oSelectIter.MsgNotEnd())
                {
                    oSelectIter.MsgToBottom();
                }
            }
            NoteDurationChanged();
            EnsureSelectIsShown();
        }

        protected double GetTheSnapResolution()
        {
            return GetSnapResolutionFunc();
        }

        protected bool DragOn()
        {
            return false;
        }

        protected void MoveNoteBack()
        {
            MidiTime timeChange = new MidiTime(0);
            if (oSelectIter.OnMsg())
            {
                // The step is a whole note (4 quarters) times the snap resolution. A time off the
                // grid snaps back to the previous grid line first. Example: 480 per quarter and
                // snap 0.25 give a step of -480. At tick 1000, -1000 % -480 is -40, so the note
                // moves to 960. At 960 the remainder is 0 and the note moves the full -480. The
                // step is kept at one tick or more, because the modulo divides by it.
                timeChange.ticks = Math.Min(-1, -(int)((song.GetTicksPerQuarter() * 4) * GetSnapResolutionFunc()));
                int iRemainder = (-oSelectIter.GetCurrentTime().ticks % timeChange.ticks);
                if (iRemainder != 0)
                {
                    timeChange.ticks = iRemainder;
                }

                cmmdProcessor.Execute(new MC_MoveMsg(oSelectIter, timeChange, DragOn()));
                
                RemoveRangeSelection();
                EnsureSelectIsShown();
            }
        }

        /// <summary>
        /// Moves the selected message to the next grid line. Example: with 480 ticks per quarter
        /// and snap 0.25 the step is 480. At tick 1000 the remainder is 40, so the move is 440 and
        /// the note lands on 1440; at 960 the remainder is 0 and the move is the full 480. The step
        /// is kept at one tick or more.
        /// </summary>
        protected void MoveNoteForward()
        {
            MidiTime timeChange = new MidiTime(0);

            if (oSelectIter.OnMsg())
            {
                timeChange.ticks = Math.Max(1, (int)((song.GetTicksPerQuarter() * 4) * GetSnapResolutionFunc()));
                int iRemainder = oSelectIter.GetCurrentTime().ticks % timeChange.ticks;
                iRemainder = timeChange.ticks - iRemainder;
                timeChange.ticks = Math.Min(timeChange.ticks, iRemainder);
                cmmdProcessor.Execute(new MC_MoveMsg(oSelectIter, timeChange, DragOn()));
                
                RemoveRangeSelection();
                EnsureSelectIsShown();
            }

        }

        /// <summary>
        /// Like MoveForwardInTime, except that a successful step returns true even when the view
        /// scrolls.
        /// </summary>
        protected bool MoveNextTime(bool bForSelect)
        {
            SongIter saveTime = new SongIter(oSelectIter);

            if (oSelectIter.TimeNotEnd() && oSelectIter.MsgNotEnd())
            {
                if (!oSelectIter.TimeAtBottom())
                {
                    oSelectIter.TimeNextFiltered();

                    if (oSelectIter.TimeNotEnd())
                    {
                        NoteDurationChanged();
                        if (!bForSelect)
                        {
                            RemoveRangeSelection();
                            EnsureSelectIsShown();
                        }
                        return true;
                    }
                    oSelectIter = saveTime;

                }
            }
            return false;
        }

        /// <summary>
        /// Like MoveBackwardInTime, except that a successful step returns true even when the view
        /// scrolls.
        /// </summary>
        protected bool MovePreviousTime(bool bForSelect)
        {
            SongIter saveTime = new SongIter(oSelectIter);

            if (oSelectIter.TimeNotEnd() && oSelectIter.MsgNotEnd())
            {
                if (!oSelectIter.TimeAtTop())
                {
                    oSelectIter.TimePreviousFiltered();

                    if (oSelectIter.TimeNotEnd())
                    {
                        NoteDurationChanged();
                        if (!bForSelect)
                        {
                            RemoveRangeSelection();
                            EnsureSelectIsShown();
                        }
                        return true;
                    }
                    oSelectIter = saveTime;
                }
            }
            return false;
        }

        /// <summary>
        /// Grows or shrinks the range one filtered time backward. The first press spans from the
        /// previous time to the current one, or is a single point at the top. Later presses extend
        /// the start when the selection moves before it, or pull the end back when the selection is
        /// still inside the range. Example: with times 0, 480, 960 and the range 480 to 960
        /// selected at 960, a press moves to 480 and sets the end to 480.
        /// </summary>
        public void SelectNotesBack()
        {
            if (oSelectIter.OnMsg())
            {
                if (pSelectionRange == null)
                {
                    pSelectionRange = new SelectionRange();
                    pSelectionRange.SetEndTime(oSelectIter.GetCurrentTime());
                    MovePreviousTime(true);
                    pSelectionRange.SetStartTime(oSelectIter.GetCurrentTime());
                }
                else if (MovePreviousTime(true))
                {
                    if (oSelectIter.GetCurrentTime() < pSelectionRange.GetStartTime())
                    {
                        pSelectionRange.SetStartTime(oSelectIter.GetCurrentTime());
                    }
                    else if (oSelectIter.GetCurrentTime() < pSelectionRange.GetEndTime())
                    {
                        pSelectionRange.SetEndTime(oSelectIter.GetCurrentTime());
                    }
                }
                EnsureSelectIsShown();
            }
        }

        /// <summary>
        /// Mirror of SelectNotesBack. Later presses extend the end when the selection passes it, or
        /// move the start forward while the selection is inside the range.
        /// </summary>
        public void SelectNotesForward()
        {
            if (oSelectIter.OnMsg())
            {
                if (pSelectionRange == null)
                {
                    pSelectionRange = new SelectionRange();
                    pSelectionRange.SetStartTime(oSelectIter.GetCurrentTime());
                    MoveNextTime(true);
                    pSelectionRange.SetEndTime(oSelectIter.GetCurrentTime());
                }
                else
                {
                    if (MoveNextTime(true))
                    {
                        if (oSelectIter.GetCurrentTime() > pSelectionRange.GetEndTime())
                        {
                            pSelectionRange.SetEndTime(oSelectIter.GetCurrentTime());
                        }
                        else if (oSelectIter.GetCurrentTime() > pSelectionRange.GetStartTime())
                        {
                            pSelectionRange.SetStartTime(oSelectIter.GetCurrentTime());
                        }
                    }
                }
                EnsureSelectIsShown();
            }
        }

        /// <summary>
        /// With a range, all message types in it are cleared and the range is dropped. Without one,
        /// only the selected message is cleared.
        /// </summary>
        public void ClearBlock()
        {
            if (pSelectionRange != null)
            {
                cmmdProcessor.Execute(new MC_ClearBlock(oSelectIter, pSelectionRange.GetStartTime(), pSelectionRange.GetEndTime(),
                    MidiMsg.MidiMsgType.MIDIMSG_UNDEFINED, -1));
                RemoveRangeSelection();
                EnsureSelectIsShown();
            }
            else if (oSelectIter.OnMsg())
            {
                cmmdProcessor.Execute(new MC_ClearMsg(oSelectIter));
                EnsureSelectIsShown();
            }
        }

        /// <summary>
        /// Without a range, a one-point range at the selection time is created and stays set after
        /// the copy.
        /// </summary>
        public void CopyBlock()
        {
            if (pSelectionRange == null)
            {
                pSelectionRange = new SelectionRange();
                pSelectionRange.SetStartTime(oSelectIter.GetCurrentTime());
                pSelectionRange.SetEndTime(oSelectIter.GetCurrentTime());
            }
            cmmdProcessor.Execute(new MC_CopyBlock(oSelectIter, pSelectionRange.GetStartTime(), pSelectionRange.GetEndTime(),
                oGlobalEdit));
            EnsureSelectIsShown();
        }

        /// <summary>
        /// Plays the range with its inclusive end extended by one tick. Without a range, it plays
        /// one whole note (four quarters) on each side of the selection, clamped at 0. Example: 480
        /// ticks per quarter at tick 1000 plays 0 to 2920. It does nothing if the selection is past
        /// the end.
        /// </summary>
        public void PlayCurrentSection()
        {
            MidiTime startTime, endTime;
            if (pSelectionRange != null)
            {
                startTime = pSelectionRange.GetStartTime();
                endTime = pSelectionRange.GetEndTime() + 1;
            }
            else
            {
                if (!oSelectIter.TimeNotEnd())
                {
                    return;
                }
                startTime = oSelectIter.GetCurrentTime() - song.GetTicksPerQuarter() * 4;
                if (startTime < (MidiTime)0)
                {
                    startTime = (MidiTime)0;
                }
                endTime = oSelectIter.GetCurrentTime() + song.GetTicksPerQuarter() * 4;
            }
            PlayRangeFunc(startTime, endTime);
        }

        public void PasteAtRClick()
        {
            PasteBlock(rightClickTime);
        }

        /// <summary>
        /// Pastes at the selection's time, or at 0 when the selection is past the end.
        /// </summary>
        public void PasteAtSelect()
        {
            if (oSelectIter.TimeNotEnd())
            {
                PasteBlock(oSelectIter.GetCurrentTime());
            }
            else
            {
                PasteBlock((MidiTime)0);
            }
        }

        /// <summary>
        /// Reports the placement track with its default channel and instrument, as read from the
        /// song at the time of the call.
        /// </summary>
        public void GetDefaultPlacementVars(out ushort uDefaultTrack,
                                            out byte ucDefaultChannel,
                                            out MSong.Instrument oDefaultInstrument)
        {
            uDefaultTrack = uPlacementTrack;
            ucDefaultChannel = song.oTracks[uPlacementTrack].GetDefaultChannel();
            oDefaultInstrument = song.oTracks[uPlacementTrack].GetDefaultInstrument();
        }

        /// <summary>
        /// Shows only the chosen tracks in both this window's filter and the selection iterator's
        /// filter. A channel from 0 to 254 or an instrument of 0 or more is applied only when
        /// exactly one track is chosen; otherwise all channels or all instruments are shown.
        /// </summary>
        public void SetDefaultTrackChannelInstrument(List<int> selTracks, int iSelChannel,
            MSong.Instrument oSelInstrument)
        {
            viewFilter.SetAllTracks(false);
            oSelectIter.viewFilter.SetAllTracks(false);
            for (int i = 0; i < selTracks.Count; i++)
            {
                viewFilter.SetTrackShown((ushort)selTracks[i], true);
                oSelectIter.viewFilter.SetTrackShown((ushort)selTracks[i], true);
            }
            // The placement moves to the chosen track first, so the defaults below are its own.
            SetPlacementVars();
            if (iSelChannel >= 0 && iSelChannel < 255 && selTracks.Count == 1)
            {
                song.oTracks[uPlacementTrack].SetDefaultChannel((byte)iSelChannel);
                viewFilter.SetAllChannels(false);
                viewFilter.SetChannelShown((byte)iSelChannel, true);
                oSelectIter.viewFilter.SetAllChannels(false);
                oSelectIter.viewFilter.SetChannelShown((byte)iSelChannel, true);
            }
            else
            {
                viewFilter.SetAllChannels(true);
                oSelectIter.viewFilter.SetAllChannels(true);
            }
            if (oSelInstrument.instrument >= 0 && selTracks.Count == 1)
            {
                song.oTracks[uPlacementTrack].SetDefaultInstrument(oSelInstrument);
                viewFilter.SetAllInstruments(false);
                viewFilter.SetInstrumentShown(oSelInstrument.instrument, true);
                oSelectIter.viewFilter.SetAllInstruments(false);
                oSelectIter.viewFilter.SetInstrumentShown(oSelInstrument.instrument, true);
            }
            else
            {
                viewFilter.SetAllInstruments(true);
                oSelectIter.viewFilter.SetAllInstruments(true);
            }
        }

        /// <summary>
        /// Cuts the range to the clipboard, or deletes only the selected message when there is no
        /// range.
        /// </summary>
        public void CutBlock()
        {
            if (pSelectionRange != null)
            {
                cmmdProcessor.Execute(new MC_CutBlock(oSelectIter, pSelectionRange.GetStartTime(), pSelectionRange.GetEndTime(),
                    oGlobalEdit));
                RemoveRangeSelection();
                EnsureSelectIsShown();
            }
            else
            {
                DeleteNote();
            }
        }

        /// <summary>
        /// After the delete, a selection past the end returns to the top, and GoNonFilteredTime is
        /// called before scrolling to it.
        /// </summary>
        protected void DeleteNote()
        {
            if (oSelectIter.TimeNotEnd() && oSelectIter.MsgNotEnd())
            {
                cmmdProcessor.Execute(new MC_DeleteMsg(oSelectIter));
                if (!oSelectIter.TimeNotEnd())
                {
                    oSelectIter.TimeToTop();
                }
                oSelectIter.GoNonFilteredTime();
                EnsureSelectIsShown();
            }
        }

        public void InsertSpaceAtSelect()
        {
            if (oSelectIter.TimeNotEnd())
            {
                InsertSpace(oSelectIter.GetCurrentTime());
            }
            else
            {
                InsertSpace((MidiTime)0);
            }
        }

        public void InsertSpaceAtRClick()
        {
            InsertSpace(rightClickTime);
        }

        public virtual void InsertWaveAtClick()
        {

        }

        /// <summary>
        /// Finds a text message of the requested kind near oAtTime and leaves lyricIter on it. The
        /// filter from lyricIter.GetViewFilter is changed to text only, and to cue points for audio
        /// and slur kinds. Only the first time at or after oAtTime is searched, and it must come
        /// before oAtTime plus half a quarter. The result is the match at index iAtTimeLyricIndex,
        /// counting from 0, or null.
        /// </summary>
        public MidiMsgText HasLyricNearby(ref SongIter lyricIter, ref MidiTime oAtTime, HasLyricType eLyricType,
            int iAtTimeLyricIndex, out MidiTime foundTime)
        {
            if (lyricIter.GetViewFilter() != null)
            {
                lyricIter.GetViewFilter().SetShowOnlyType(MidiMsg.MidiMsgType.MIDIMSG_TEXT);
            }
            if (eLyricType == HasLyricType.AUDIO_CUE_LYRIC || eLyricType == HasLyricType.SLUR_LYRIC)
            {
                if (lyricIter.GetViewFilter() != null)
                {
                    lyricIter.GetViewFilter().SetShowOnlyDetail((int)MidiMsgText.TextType.TT_CUE_POINT);
                }
            }
            // Example: with 480 ticks per quarter and oAtTime 960, a text at 1100 is accepted and
            // one at 1200 is not, because the window ends before 1200.
            lyricIter.GoToClosestTimeAfter(oAtTime);

            MidiMsgText msgText = null;

            MidiMsgText atTimeText = null;
            int iNumAtTimeHits = 0;
            if (lyricIter.TimeNotEnd() && (lyricIter.GetCurrentTime() < (oAtTime + (song.GetTicksPerQuarter() / 2))))
            {
                lyricIter.MsgToTop();
                while (lyricIter.MsgNotEnd())
                {
                    // The cast relies on the text-only filter set above.
                    msgText = (MidiMsgText)lyricIter.MsgX();
                    // Each prefix is compared against a substring no longer than the text, so
                    // texts shorter than a prefix are compared without an exception. "AudioLoop:"
                    // needs its own test because its first six characters are not "Audio:".
                    if (eLyricType == HasLyricType.NORMAL_LYRIC &&
                        !  ( (msgText.GetText().Substring(0, Math.Min(6, msgText.GetText().Length)) == "Audio:") ||
                          (msgText.GetText().Substring(0, Math.Min(10, msgText.GetText().Length)) == "AudioLoop:") ||
                          (msgText.GetText().Substring(0, Math.Min(4, msgText.GetText().Length)) == "SLR:")) )
                    {
                        if (atTimeText == null)
                        {
                            // Matches are counted in message order at this time, and the search
                            // stops as soon as the requested index is reached.
                            if (iNumAtTimeHits == iAtTimeLyricIndex)
                            {
                                atTimeText = msgText;
                            }
                            ++iNumAtTimeHits;
                        }
                    }
                    else
                    {
                        if (eLyricType == HasLyricType.AUDIO_CUE_LYRIC)
                        {
                            if (msgText.GetText().Substring(0, Math.Min(6, msgText.GetText().Length)) == "Audio:" ||
                                msgText.GetText().Substring(0, Math.Min(10, msgText.GetText().Length)) == "AudioLoop:")
                            {
                                if (atTimeText == null)
                                {
                                    if (iNumAtTimeHits == iAtTimeLyricIndex)
                                    {
                                        atTimeText = msgText;
                                    }
                                    ++iNumAtTimeHits;
                                }
                            }
                        }
                        else if (eLyricType == HasLyricType.SLUR_LYRIC)
                        {
                            if (msgText.GetText().Substring(0, Math.Min(4, msgText.GetText().Length)) == "SLR:")
                            {
                                if (atTimeText == null)
                                {
                                    if (iNumAtTimeHits == iAtTimeLyricIndex)
                                    {
                                        atTimeText = msgText;
                                    }
                                    ++iNumAtTimeHits;
                                }
                            }
                        }

                    }
                    if (atTimeText != null)
                    {
                        break;
                    }

                    lyricIter.MsgNext();
                }
            }
            // foundTime is -1 when nothing matched, and it is the time of the match otherwise.
            if (atTimeText != null)
            {
                foundTime = lyricIter.GetCurrentTime();
            }
            else
            {
                foundTime = (MidiTime)(-1);
            }
            return atTimeText;

        }

        public void AddLyricAtRClick()
        {
            AddLyric(rightClickTime);
        }

        /// <summary>
        /// Adds a lyric only when atTime is on screen, opening the dialog at the lyric's default
        /// height. An empty or cancelled entry adds nothing.
        /// </summary>
        public void AddLyric(MidiTime atTime)
        {
            int yPos = (int)drawTrack.GetDefaultLyricYPos();
            float x = 0;
            if (drawTrack.TimeToX(atTime, ref x))
            {
                LyricDlg lyricDlg = new LyricDlg(x + subWinRectNoteArea.Left + xTranslation,
                    yPos + subWinRectNoteArea.Top + yTranslation, "");
                lyricDlg.ShowInTaskbar = false;
                lyricDlg.Owner = Application.Current.MainWindow;

                bool? b = lyricDlg.ShowDialog();
                if (b == true)
                {
                    if (lyricDlg.lyric.Length > 0)
                    {
                        // The iterator's filter is widened for the put command and restored after
                        // it, and the selection then moves to the lyric time.
                        oSelectIter.GetViewFilter().SetTempShowType(MidiMsg.MidiMsgType.MIDIMSG_UNDEFINED, -1);
                        cmmdProcessor.Execute(new MC_PutMsgAtTime(oSelectIter, atTime,
                           new MidiMsgText(uPlacementTrack, MidiMsgText.TextType.TT_LYRIC, lyricDlg.lyric)));
                        oSelectIter.GetViewFilter().RestoreShowType();
                        oSelectIter.GoToClosestTimeBefore(atTime);
                    }
                }
            }
        }

        public virtual void CreateSlurFromNoteRange()
        {

        }

        public void ChangeSlurAtRClick()
        {
            ChangeSlur(rightClickTime);
        }

        public void DeleteSlurAtRClick()
        {
            DeleteSlur(rightClickTime);
        }

        /// <summary>
        /// Edits the first slur text found near oAtTime. Its fields are parsed into the dialog and
        /// rebuilt with CreateSlurText on confirm. A message box reports when no slur is found.
        /// </summary>
        public void ChangeSlur(MidiTime oAtTime)
        {
            MidiTime foundTime;
            SongIter atTimeIter = new SongIter(oSelectIter);
            MidiMsgText slurText = HasLyricNearby(ref atTimeIter, ref oAtTime, HasLyricType.SLUR_LYRIC, 0, out foundTime);

            if (slurText != null)
            {
                byte ucPitchStart = 0, ucPitchEnd = 0;
                Int32 iOffsetStart = 0, iOffsetEnd = 0;
                bool curveUp = false;
                MidiTime duration = new MidiTime(0);
                slurText.ParseSlurText(ref ucPitchStart, ref iOffsetStart, ref ucPitchEnd, ref iOffsetEnd, ref curveUp, ref duration);
                SlurWin slurWinDlg = new SlurWin(song, oAtTime, ucPitchStart, iOffsetStart, ucPitchEnd, iOffsetEnd, curveUp,
                    duration);
                slurWinDlg.ShowInTaskbar = false;
                slurWinDlg.Owner = Application.Current.MainWindow;

                bool? b = slurWinDlg.ShowDialog();
                if (b == true)
                {
                    string newText = "";
                    MidiMsgText.CreateSlurText(slurWinDlg.pitchStart, slurWinDlg.offsetStart, slurWinDlg.pitchEnd, slurWinDlg.offsetEnd,
                        slurWinDlg.curveUpward, slurWinDlg.duration, ref newText);
                    cmmdProcessor.Execute(new MC_ChangeLyric(slurText, newText));
                }
            }
            else
            {
                MessageBox.Show("Cannot execute Change Slur:\n\n" + "Slur not nearby.", 
                    "Music MasterWorks", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            EnsureSelectIsShown();
        }

        /// <summary>
        /// Clears the first slur text near oAtTime, using the iterator that HasLyricNearby left on
        /// that text.
        /// </summary>
        public void DeleteSlur(MidiTime oAtTime)
        {
            MidiTime foundTime;
            SongIter atTimeIter = new SongIter(oSelectIter);
            MidiMsgText slurText = HasLyricNearby(ref atTimeIter, ref oAtTime, HasLyricType.SLUR_LYRIC, 0, out foundTime);

            if (slurText != null)
            {
                cmmdProcessor.Execute(new MC_ClearMsg(atTimeIter));
            }
            else
            {
                MessageBox.Show("Cannot execute Delete Slur:\n\n" + "Slur not nearby.", "Music MasterWorks", 
                    MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            EnsureSelectIsShown();
        }

        public void ChangeLyricAtRClick()
        {
            ChangeLyric(rightClickTime);
        }

        /// <summary>
        /// Works only when atTime is on screen. It edits the first normal lyric near atTime, and an
        /// empty or cancelled entry leaves the lyric unchanged.
        /// </summary>
        public void ChangeLyric(MidiTime atTime)
        {
            int yPos = (int)drawTrack.GetDefaultLyricYPos();
            float x = 0;

            if (drawTrack.TimeToX(atTime, ref x))
            {
                SongIter atTimeIter = new SongIter(oSelectIter);
                MidiTime foundTime;
                MidiMsgText lyricText = HasLyricNearby(ref atTimeIter, ref atTime, HasLyricType.NORMAL_LYRIC, 0, out foundTime);

                if (lyricText != null)
                {
                    LyricDlg lyricDlg = new LyricDlg(x + subWinRectNoteArea.Left + xTranslation,
                        yPos + subWinRectNoteArea.Top + yTranslation, lyricText.GetText());
                    lyricDlg.ShowInTaskbar = false;
                    lyricDlg.Owner = Application.Current.MainWindow;

                    bool? b = lyricDlg.ShowDialog();
                    if (b == true && lyricDlg.lyric.Length > 0)
                    {
                        cmmdProcessor.Execute(new MC_ChangeLyric(lyricText, lyricDlg.lyric));
                    }
                }
                EnsureSelectIsShown();
            }
        }

        public void DeleteLyricAtRClick()
        {
            DeleteLyric(rightClickTime);
        }

        /// <summary>
        /// Works only when atTime is on screen. It clears the first normal lyric near atTime and
        /// does nothing when none is found.
        /// </summary>
        public void DeleteLyric(MidiTime atTime)
        {
            float x = 0;
            if (drawTrack.TimeToX(atTime, ref x))
            {
                SongIter atTimeIter = new SongIter(oSelectIter);
                MidiTime foundTime;
                MidiMsgText lyricText = HasLyricNearby(ref atTimeIter, ref atTime,
                    HasLyricType.NORMAL_LYRIC, 0, out foundTime);

                if (lyricText != null)
                {
                    cmmdProcessor.Execute(new MC_ClearMsg(atTimeIter));
                }
                EnsureSelectIsShown();
            }
        }

        public void DeleteSpaceAtSelect()
        {
            if (oSelectIter.TimeNotEnd())
            {
                DeleteSpace(oSelectIter.GetCurrentTime());
            }
            else
            {
                DeleteSpace((MidiTime)0);
            }
        }

        public void DeleteSpaceAtRClick()
        {
            DeleteSpace(rightClickTime);
        }

        /// <summary>
        /// Selects from 0 to the song length and moves the selection to time 0.
        /// </summary>
        public void SelectAll()
        {
            pSelectionRange = new SelectionRange();
            pSelectionRange.SetStartTime((MidiTime)0);
            pSelectionRange.SetEndTime(song.GetSongLength());
            oSelectIter.GoToClosestTime((MidiTime)0);
        }

        public virtual void UserViewOptions()
        {

        }


        /// <summary>
        /// Chooses the placement track: track 0 if it is shown, else the first shown track below
        /// 100, or track 0 when none is shown. It also fills in a default channel or instrument
        /// left at 255.
        /// </summary>
        public void SetPlacementVars()
        {
            uPlacementTrack = 0;

            if (! viewFilter.IsTrackShown(uPlacementTrack))
            {
                for (ushort i = 0; i < 100; i++)
                {
                    if (viewFilter.IsTrackShown(i))
                    {
                        uPlacementTrack = i;
                        break;
                    }
                }
            }
            // A default channel of 255 is replaced by the first shown channel in 0..15, so new
            // messages get a real channel. If none is shown, it is left as is.
            if (song.oTracks[uPlacementTrack].GetDefaultChannel() == 255)
            {
                for (byte j = 0; j < 16; j++)
                {
                    if (viewFilter.IsChannelShown(j))
                    {
                        song.oTracks[uPlacementTrack].SetDefaultChannel(j);
                        break;
                    }
                }
            }
            // An instrument of 255 is first set to instrument 0, bank -1 on the track's default.
            // If an instrument from 0 to 127 is shown, the first one becomes the new default and
            // keeps that bank.
            if (song.oTracks[uPlacementTrack].GetDefaultInstrument().instrument == 255)
            {
                song.oTracks[uPlacementTrack].GetDefaultInstrument().instrument = 0;
                song.oTracks[uPlacementTrack].GetDefaultInstrument().bank = -1;
                for (byte k = 0; k < 128; k++)
                {
                    if (viewFilter.IsInstrumentShown(k))
                    {
                        MSong.Instrument oNewInst = new MSong.Instrument();
                        oNewInst.instrument = k;

                        oNewInst.SetBank(song.oTracks[uPlacementTrack].GetDefaultInstrument().GetBank());
                        song.oTracks[uPlacementTrack].SetDefaultInstrument(oNewInst);
                        break;
                    }
                }
            }
        }
   }
}
