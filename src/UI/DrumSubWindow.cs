/*
 * Edits drum notes, meaning note messages on zero-based channel 9, the General MIDI percussion
 * channel, with pitch rows drawn by a DrumDraw. ResetViewFilter limits the selection iterator to
 * notes on that channel, sets the placement track's default channel to 9 and creates the DrumDraw
 * once. Clicking an empty spot inserts a note of defaultDrumNoteLen, while clicking a matching
 * note deletes it. Releasing the pointer in the instrument area opens a dialog that either remaps
 * a drum row's pitch or adds a new row. UserViewOptions lets the user change the default note
 * length and passes it on as a duration index.
 */
using System.Windows;
using System.Collections.Generic;
using System.Windows.Controls;
using System;
using JalreLin;
using RenroRel.VST;
using RenroRel.MSong;
using RenroRel.TrackDraw;
using RenroRel.MCommand;

namespace RenroRel.UI
{
    class DrumSubWindow : SubWindow
    {
        /// <summary>
        /// Length in ticks given to every note inserted by PointerClickOnPoint. It starts at a
        /// quarter divided by 4, for example 120 at 480 ticks per quarter, and is changed only
        /// through UserViewOptions.
        /// </summary>
        int defaultDrumNoteLen;
        public DrumSubWindow(Song theSong, ViewFilter viewFilt, CommandProcessor theCmmdProcessor, 
            Chords chrds, NewNoteDuration newNoteDurFunc, GetNoteDuration gnd, UpdateVerticalScroll updateVertScrollFunc,
            ChgTimePosForAll chgTimePosForAll, SetPitchGuideText setPitchGuideText,
            GetSnapResolution getSnapRes, SetSnapResolution setSnapRes, PlayRange plyRange,
            PopupMenu popup, AddWaveToCache awtc, GlobalEdit glEdit,
            double dHeightPercentOfTotal = 0.0, SubWindow masterSubWin = null)
            : base(theSong, viewFilt, theCmmdProcessor, chrds, newNoteDurFunc, gnd, updateVertScrollFunc, 
                   chgTimePosForAll, setPitchGuideText, getSnapRes, setSnapRes, plyRange,
                  popup, awtc, glEdit, dHeightPercentOfTotal, masterSubWin)
        {
            defaultDrumNoteLen = song.GetTicksPerQuarter() / 4;
            ResetViewFilter();
        }
        public override void PointerMove(double X, double Y, ref DrawRect selectRect, ref char cDrawSymbol)
        {
        }

        public override bool GetVertScrollPos(out double scrollVal, int height)
        {
            scrollVal = 0.0;
            return false;
        }
        public override bool MouseChangeItemInY(MouseEvent me)
        {
            return false;
        }

        public override void OpenViewSettings()
        {
        }
        public override void ResetDrawVars()
        {
            selectedItemRect = new DrawRect(0, 0, 0, 0);
            iSelectedItemType = -1;
            oMouseHotSpots.Clear();
            drawTrack.m_LeftEdgeTime = leftEdgeTime;
        }

        public override void ResetViewFilter()
        {
            ViewFilter drumFilter = new ViewFilter(viewFilter);
            drumFilter.SetShowOnlyType(MidiMsg.MidiMsgType.MIDIMSG_NOTE);
            // Of the 16 channels, only channel 9 is left visible in the drum filter.
            for (byte ucCh = 0; ucCh < 16; ++ucCh)
                drumFilter.SetChannelShown(ucCh, ucCh == 9);
            oSelectIter = new SongIter(song, drumFilter, null, true);
            oSelectIter.RegisterAutoUpdate();
            oSelectIter.TimeToTop();
            oSelectIter.MsgToTop();
            oSelectIter.GoNonFilteredTimeForward(true);
            SetPlacementVars();
            // Sets the placement track's default channel to 9, so notes inserted by
            // PointerClickOnPoint land on the drum channel.
            song.oTracks[uPlacementTrack].SetDefaultChannel(9);
            ushort usFirstTrack = 0;
            ViewOptions options = null;
            if (viewFilter.GetFirstTrackShown(ref usFirstTrack))
            {
                options = song.GetTrackViewOptions(usFirstTrack);
            }
            else
                options = new ViewOptions();

            // The DrumDraw is created only on the first call. Later calls leave it, and its view
            // options, as they are.
            if (drawTrack == null)
            {
                drawTrack = new DrumDraw(
                song, viewFilter, options,
                NotePosNotify, GetTheSnapResolution);

                drawTrack.SetViewOptions(options);
            }
        }
        // event handlers
        public override void UserViewOptions()
        {
            // Does nothing unless at least one track is shown, since the options being edited
            // belong to the first shown track.
            ushort usFirstTrack = 0;
            if (viewFilter.GetFirstTrackShown(ref usFirstTrack))
            {
                ViewOptions options = song.GetTrackViewOptions(usFirstTrack);
                DrumOptWin drumOptions = new DrumOptWin(options, defaultDrumNoteLen,
                    song.GetTicksPerQuarter());
                drumOptions.ShowInTaskbar = false;
                drumOptions.Owner = Application.Current.MainWindow;
                Nullable<bool> dialogResult = drumOptions.ShowDialog();
                if (dialogResult == true)
                {
                    defaultDrumNoteLen = drumOptions.defaultDrumNoteLen;
                    // Maps the chosen length to a duration index: a quarter divided by 64 gives 0,
                    // by 32 gives 1, by 16 gives 2, by 8 gives 3, and any other length gives 4. At
                    // 480 ticks per quarter (integer division), 7 ticks gives 0 and 120 ticks
                    // gives 4.
                    if (defaultDrumNoteLen == song.GetTicksPerQuarter() / 64)
                    {
                        NewNoteDurationFunc(0, false, false);
                    }
                    else if (defaultDrumNoteLen == song.GetTicksPerQuarter() / 32)
                    {
                        NewNoteDurationFunc(1, false, false);
                    }
                    else if (defaultDrumNoteLen == song.GetTicksPerQuarter() / 16)
                    {
                        NewNoteDurationFunc(2, false, false);
                    }
                    else if (defaultDrumNoteLen == song.GetTicksPerQuarter() / 8)
                    {
                        NewNoteDurationFunc(3, false, false);
                    }
                    else
                    {
                        NewNoteDurationFunc(4, false, false);
                    }

                    // When requested, this track's options object is applied to every track in the
                    // song.
                    if (drumOptions.applyChangesToAllTracks)
                    {
                        song.SetAllTrackViewOptions(options);
                    }
                }
            }
        }

        public override bool NoteProperties(MouseEvent me)
        {
            // Works only when the iterator rests on a note message.
            if (oSelectIter.OnMsg()
                && oSelectIter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
            {
                // The dialog opens for a null event, a double click or a non-left button. Once it
                // has been shown, true is returned whether it was accepted or cancelled.
                if (me == null || me.doubleClick || !me.leftMouseButton)
                {
                    MidiMsgNote note = (MidiMsgNote)(oSelectIter.MsgX());
                    int iBar = 0, iBeat = 0, iTicks = 0; MidiTime iRemainder = new MidiTime();
                    // The note's time is split into bar, beat and ticks for the dialog to display.
                    song.TicksToBarTime(oSelectIter.GetCurrentTime(), ref iBar,
                        ref iBeat, ref iTicks, ref iRemainder);
                    NotePropertiesDialog notePropertiesDialog =
                        new NotePropertiesDialog(iBar, iBeat, iTicks,
                                                 note, song.GetTicksPerQuarter(), false);
                    notePropertiesDialog.ShowInTaskbar = false;
                    notePropertiesDialog.Owner = Application.Current.MainWindow;
                    Nullable<bool> dialogResult = notePropertiesDialog.ShowDialog();
                    if (dialogResult == true)
                    {
                        cmmdProcessor.Execute(
                            new MC_NoteProperties(oSelectIter, notePropertiesDialog.noteVelocity,
                            new MidiTime(notePropertiesDialog.noteTicks), notePropertiesDialog.noteOffVelocity,
                            notePropertiesDialog.accidentalType, oGlobalEdit));
                        // After the change, the selection is kept on screen, with its pitch
                        // checked.
                        EnsureSelectIsShown(SelShownEnum.CHECK_PITCH);
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only records the range. Unlike the controller pane, no dialog or edit follows.
        /// </summary>
        public override void MouseSelectRange(MidiTime start, MidiTime end)
        {
            pSelectionRange = new SelectionRange();
            pSelectionRange.SetStartTime(start);
            pSelectionRange.SetEndTime(end);
        }
        public override bool SelectionProperties()
        {
            return false;
        }
        public override MEnums.MouseDownArea PointerUp(MouseEvent me)
        {
            // The base class classifies the release first, and this override adds drum-specific
            // actions for two of the areas.
            MEnums.MouseDownArea eArea = base.PointerUp(me);
            if (eArea == MEnums.MouseDownArea.INSTRUMENT_SELECT_AREA)
            {
                // Releases above the DrumDraw's top buffer are ignored.
                if (me.downY - subWinRectWithBorder.Top - ((DrumDraw)(drawTrack)).fTopBuffer >= 0)
                {
                    int iWhichDrumInPixMap = ((DrumDraw)(drawTrack)).GetDrumIndex((int)me.downY);
                    // Every drum index below the last maps to an existing drum row. Picking a drum
                    // there runs MC_ChangeDrumPitch from that row's drum type to the chosen one,
                    // using the iterator's view filter.
                    if (iWhichDrumInPixMap >= 0 && iWhichDrumInPixMap < ((DrumDraw)(drawTrack)).GetNumDrumTypes() - 1)
                    {
                        DrumTypeWin dlg = new DrumTypeWin(((DrumDraw)(drawTrack)).GetDrumType(iWhichDrumInPixMap));
                        dlg.ShowInTaskbar = false;
                        dlg.Owner = Application.Current.MainWindow;
                        Nullable<bool> dialogResult = dlg.ShowDialog();
                        if (dialogResult == true)
                        {
                            cmmdProcessor.Execute(new MC_ChangeDrumPitch(song, oSelectIter.GetViewFilter(),
                                                                        ((DrumDraw)(drawTrack)).GetDrumType(iWhichDrumInPixMap),
                                                                        (byte)(dlg.selectedDrum)));
                        }
                    }
                    else if (iWhichDrumInPixMap == ((DrumDraw)(drawTrack)).GetNumDrumTypes() - 1)
                    {
                        DrumTypeWin dlg = new DrumTypeWin(((DrumDraw)(drawTrack)).newDrumType);
                        dlg.ShowInTaskbar = false;
                        dlg.Owner = Application.Current.MainWindow;
                        Nullable<bool> dialogResult = dlg.ShowDialog();
                        if (dialogResult == true)
                        {
                            ((DrumDraw)(drawTrack)).NewDrumType((byte)(dlg.selectedDrum));
                        }
                    }
                }
            }
            else if (eArea == MEnums.MouseDownArea.ON_NOTE
                     && me.leftMouseButton == true
                     && oSelectIter.OnMsg()
                     && oSelectIter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
            {
                // A left-button release on a note clears that message.
                cmmdProcessor.Execute(new MC_ClearMsg(oSelectIter));
            }
            return eArea;
        }
        public override bool RightPointerClickOnPoint(MouseEvent me, MidiTime oAtTime)
        {
            // The clicked time is kept in rightClickTime for the popup menu's commands.
            rightClickTime = oAtTime;
            List<string> btnStates = new List<string>();
            SongIter itTemp = new SongIter(oSelectIter);
            MidiTime foundLyric;
            // Collects button names for the popup. Change lyric and delete lyric are added when
            // HasLyricNearby returns null. Add lyric is added when a lyric is found exactly at the
            // clicked time. Paste is added when the clipboard is null. The menu is always shown,
            // and true is always returned.
            if (HasLyricNearby(ref itTemp, ref oAtTime, HasLyricType.NORMAL_LYRIC, 0, out foundLyric) == null)
            {
                btnStates.Add("rightChangeLyric");
                btnStates.Add("rightDeleteLyric");
            }
            else if(oAtTime == foundLyric)
            {
                btnStates.Add("rightAddLyric");
            }
            if(oGlobalEdit.GetClipboard() == null)
                btnStates.Add("rightPaste");

            PopupMenuFunc("rightClickMenu", btnStates);
            return true;
        }
        public override bool PointerClickOnPoint(MouseEvent me, MidiTime oAtTime)
        {
            int usPitch = 0;
            // Y is converted to a pitch row. If that fails, nothing changes and false is returned.
            if (drawTrack.YToMIDIValue((int)me.downY,  ref usPitch))
            {
                // Fixed values are used for new drum notes: velocity 96 and note-off velocity 0.
                byte ucVelocity = 96;
                byte ucOffVelocity = 0;
                SongIter sIter = new SongIter(song, viewFilter, null, false);
                int msgPos = -1;
                // Clicking toggles. If the nearest time already holds this pitch within the
                // tolerance passed to IsPitchAtTime, that message is deleted instead of a new one
                // being added.
                sIter.GoToClosestTime(oAtTime);
                if (sIter.TimeNotEnd() && sIter.IsPitchAtTime(ref msgPos, (byte)usPitch, 10))
                {
                    cmmdProcessor.Execute(new MC_DeleteMsg(sIter));
                }
                else
                {
                    // A pitch of 255 comes from the new-drum row. The chosen drum is added as a
                    // row and used as the pitch. If the dialog is cancelled, 37 is used instead.
                    if (usPitch == 255)
                    {
                        DrumTypeWin dlg = new DrumTypeWin(37);
                        dlg.ShowInTaskbar = false;
                        dlg.Owner = Application.Current.MainWindow;
                        Nullable<bool> dialogResult = dlg.ShowDialog();
                        if (dialogResult == true)
                        {
                            ((DrumDraw)(drawTrack)).NewDrumType((byte)(dlg.selectedDrum));
                            usPitch = (byte)(dlg.selectedDrum);
                        }
                        else
                            usPitch = 37;
                    }
                    // The new note is placed on the placement track's default channel, with that
                    // track's default instrument bank and program and a length of
                    // defaultDrumNoteLen.
                    cmmdProcessor.Execute(new MC_PutMsgAtTime(sIter, oAtTime,
                        new MidiMsgNote(song.oTracks[uPlacementTrack].GetDefaultChannel(),
                                           uPlacementTrack,
                                           (byte)(usPitch),
                                           defaultDrumNoteLen,
                                           ucVelocity,
                                           song.oTracks[uPlacementTrack].GetDefaultInstrument().GetBank(),
                                           song.oTracks[uPlacementTrack].GetDefaultInstrument().instrument,
                                           ucOffVelocity, MidiMsgNote.AccidentalType.AT_DEFAULT)));
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// The note-entry, duration, velocity, pitch, dot and triplet commands have no effect in
        /// the drum pane.
        /// </summary>
        public override void AddNoteAtEnd()
        {
        }
        public override void AddNoteAfterSelect()
        {
        }
        public override void AddNoteAtCurrent()
        {
        }
        public override void ChangeNoteDuration(float fNewDuration)
        {
        }
        public override void IncreaseNoteDuration()
        {
        }
        public override void DecreaseNoteDuration()
        {
        }
        public override void IncreaseNoteVelocity()
        {
        }
        public override void DecreaseNoteVelocity()
        {
        }
        public override void DecrementPitch(PitchChangeOption ePCO)
        {
        }
        public override void IncrementPitch(PitchChangeOption ePCO)
        {
        }
        public override void DotNoteButton(bool bIsChecked)
        {
        }
        public override void DotNote()
        {
        }
        public override void UnDotNote()
        {
        }
        public override void TripletNoteButton(bool bIsChecked)
        {
        }
        public override void TripletNote()
        {
        }
        public override void UnTripletNote()
        {
        }
        public override void MoveCurrentNoteDownOctave()
        {
        }
        public override void MoveCurrentNoteUpOctave()
        {
        }
        public override void SetCurrentNoteToPitch(int iLetterPitch)
        {
        }
        public override void InsertNoteBeforeCurrentTime()
        {
        }
        public override void ShowDraggedItemPos(float X, float Y, int iNoteDuration,
            ref DrawRect selectRect, ref char cDrawSymbol)
        {
        }
        /// <summary>
        /// Always reports that the selection needed no vertical adjustment.
        /// </summary>
        public override bool EnsureSelectIsInYRange()
        {
            return false;
        }
    }
}
