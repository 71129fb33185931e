/*
 * Edits the MIDI control-change messages of one controller number in a pane that shares its time
 * axis with a master sub-window. ResetViewFilter builds a selection iterator limited to
 * control-change messages and creates or updates the ControllerDraw, which holds the controller
 * number being viewed. The editing handlers read that number and send every change through the
 * command processor as a clear followed by a put. A left click sets a value from the Y position, a
 * right click opens a value dialog, and a range drag opens a graph dialog that rewrites the whole
 * range. The note-editing overrides do nothing or return false.
 */
using System.Windows;
using System.Windows.Controls;
using System;
using SharpDX;
using JalreLin;
using RenroRel.VST;
using RenroRel.MSong;
using RenroRel.TrackDraw;
using RenroRel.MCommand;

namespace RenroRel.UI
{
    public class ControllerSubWindow : SubWindow
    {
        public ControllerSubWindow(Song theSong, ViewFilter viewFilt, CommandProcessor theCmmdProcessor,
            Chords chrds, NewNoteDuration newNoteDurFunc, GetNoteDuration gnd, UpdateVerticalScroll updateVertScrollFunc,
            ChgTimePosForAll chgTimePosForAll, SetPitchGuideText setPitchGuideText,
            GetSnapResolution getSnapRes, SetSnapResolution setSnapRes, PlayRange plyRange,
            PopupMenu popup, AddWaveToCache awtc, GlobalEdit glEdit,
            double dHeightPercentOfTotal = 0.0, SubWindow masterSubWin = null)
            : base(theSong, viewFilt, theCmmdProcessor, chrds, newNoteDurFunc, gnd, updateVertScrollFunc,
                   chgTimePosForAll, setPitchGuideText, getSnapRes, setSnapRes, plyRange,
                  popup, awtc, glEdit, dHeightPercentOfTotal, masterSubWin)
        {

            // Builds the selection iterator and drawTrack at construction, so the pointer handlers
            // can use drawTrack as a ControllerDraw from the start.
            ResetViewFilter();

        }
        public override void PointerMove(double X, double Y, ref DrawRect selectRect, ref char cDrawSymbol)
        {
        }
        /// <summary>
        /// This pane does not scroll vertically: it reports no position with a zero value.
        /// </summary>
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
            // The dialog starts on the controller currently viewed. Accepting it stores the new
            // number on the ControllerDraw, and ResetViewFilter then rebuilds the iterator and
            // filter for that controller.
            CtrlViewSettingsDlg viewOptionsWindow = new CtrlViewSettingsDlg(((ControllerDraw)drawTrack).ucControllerViewed);
            viewOptionsWindow.ShowInTaskbar = false;
            viewOptionsWindow.Owner = Application.Current.MainWindow;
            Nullable<bool> dialogResult = viewOptionsWindow.ShowDialog();
            if(dialogResult == true)
            {
                ((ControllerDraw)drawTrack).ucControllerViewed = viewOptionsWindow.ucControllerSelected;
                ResetViewFilter();
            }
        }

        /// <summary>
        /// Clears the selection and the mouse hot spots. An item type of -1 means nothing is
        /// selected. The draw object's left edge time is synced to this window's leftEdgeTime.
        /// </summary>
        public override void ResetDrawVars()
        {
            selectedItemRect = new DrawRect(0, 0, 0, 0);
            iSelectedItemType = -1;
            oMouseHotSpots.Clear();
            drawTrack.m_LeftEdgeTime = leftEdgeTime;
        }

        public override void ResetViewFilter()
        {
            // Builds a separate ViewFilter from viewFilter and restricts only that one to
            // control-change messages. The drawTrack is still constructed with viewFilter.
            ViewFilter ctrlFilter = new ViewFilter(viewFilter);
            ctrlFilter.SetShowOnlyType(MidiMsg.MidiMsgType.MIDIMSG_CONTROLCHANGE);
            oSelectIter = new SongIter(song, ctrlFilter, null, true);
            // Registers the iterator for auto update, moves it to the top of both time and
            // messages, then advances it to the first time that passes the filter.
            oSelectIter.RegisterAutoUpdate();
            oSelectIter.TimeToTop();
            oSelectIter.MsgToTop();
            oSelectIter.GoNonFilteredTimeForward(true);
            SetPlacementVars();
            ushort usFirstTrack = 0;
            ViewOptions options = null;
            // View options come from the first track shown. If no track is shown, default options
            // are used.
            if (viewFilter.GetFirstTrackShown(ref usFirstTrack))
            {
                options = song.GetTrackViewOptions(usFirstTrack);
            }
            else
                options = new ViewOptions();

            // The first call creates the ControllerDraw and borrows the master sub-window's
            // XToTime and TimeToX, so a masterSubWindow is needed at that point. Later calls only
            // swap the view options, so the viewed controller number survives on the existing
            // object.
            if (drawTrack == null)
            {
                drawTrack = new ControllerDraw(
                song, viewFilter, options,
                NotePosNotify, GetTheSnapResolution,
                masterSubWindow.drawTrack.XToTime,
                masterSubWindow.drawTrack.TimeToX
                );
            }
            else
            {
                drawTrack.SetViewOptions(options);
            }
            if (drawTrack != null)
            {
                // Narrows the control-change filter to the controller number currently held by the
                // ControllerDraw.
                ctrlFilter.SetShowOnlyDetail(((ControllerDraw)drawTrack).ucControllerViewed);
            }
        }
        public override void MouseSelectRange(MidiTime start, MidiTime end)
        {
            // Records the dragged range as the selection before the graph dialog is shown.
            pSelectionRange = new SelectionRange();
            pSelectionRange.SetStartTime(start);
            pSelectionRange.SetEndTime(end);

            GraphEqDlg graphEqDlg = new GraphEqDlg();
            graphEqDlg.ShowInTaskbar = false;
            graphEqDlg.Owner = Application.Current.MainWindow;
            Nullable<bool> dialogResult = graphEqDlg.ShowDialog();
            if (dialogResult == true)
            {
                // The controller number is read once and used for the clear, the range lookup, the
                // on/off test and every new message.
                byte ucController = ((ControllerDraw)(drawTrack)).ucControllerViewed;
                SongIter sIter = new SongIter(song, viewFilter, null, false);
                // Removes this controller's existing messages between start and end. If the dialog
                // asks to erase the section, the range is simply left empty.
                cmmdProcessor.Execute(new MC_ClearBlock(sIter, start, end, 
                    MidiMsg.MidiMsgType.MIDIMSG_CONTROLCHANGE, ucController));
                if (graphEqDlg.eraseSection == false)
                {
                    ControllerGraphType graph = graphEqDlg.GetControllerGraph();
                    // Scales the chosen graph to this controller's highest allowed value before
                    // any points are sampled.
                    graph.AdjustForHighVal(MEnums.iaControllerRangesHigh[ucController]);
                    MidiTime putTime = new MidiTime(start);
                    // The curve is sampled every sixteenth of a quarter note. For example, at 480
                    // ticks per quarter the step is 30 ticks.
                    MidiTime timeInc = song.GetTicksPerQuarter() / 16;
                    double pos = 0.0;
                    // A zero or negative range is treated as one tick, which avoids dividing by
                    // zero. With start equal to end, the loop runs once and writes a single point
                    // at start.
                    double duration = end.ticks - start.ticks;
                    if (duration <= 0.0)
                        duration = 1.0;
                    // pos is the fraction of the range covered so far. Worked example: 480 ticks
                    // per quarter and a 960-tick range give a step of 30 ticks and an increment of
                    // 0.03125. The loop then writes samples at 33 times, from start to end
                    // inclusive, with pos running from 0.0 to 1.0.
                    double valueInc = (song.GetTicksPerQuarter() / 16) / duration;
                    // 255 lies outside the 0..127 controller range, so the first sample always
                    // differs from it and is always written.
                    int prevValue = 255;  // to set 0 at the begining
                    do
                    {
                        int ccValue = (int)(graph.GetGraphPoint(pos));
                        // Controllers flagged as on/off are snapped to two values. For example, 63
                        // becomes 0 and 64 becomes 127.
                        if (MEnums.baControllerOnOff[ucController] == 1)
                        {
                            if (ccValue >= 64)
                                ccValue = 127;
                            else
                                ccValue = 0;
                        }
                        // A message is written only when the value changes. A flat curve therefore
                        // produces a single message at start.
                        if (ccValue != prevValue)
                        {
                            cmmdProcessor.Execute(new MC_PutMsgAtTime(sIter,
                                putTime, new MidiMsgControlChange(song.oTracks[uPlacementTrack].GetDefaultChannel(),
                                                                        uPlacementTrack,
                                                                        ucController,
                                                                        (ushort)ccValue)));
                              prevValue = ccValue;
                        }
                        putTime += timeInc;
                        pos += valueInc;
                    } while (putTime <= end);
                }
            }
        }

        public override bool RightPointerClickOnPoint(MouseEvent me, MidiTime oAtTime)
        {
            // Looks for a message at or after the clicked time. controlPos is filled in only when
            // that message sits exactly at the clicked time, and stays -1 otherwise.
            byte ucController = ((ControllerDraw)(drawTrack)).ucControllerViewed;
            int controlPos = -1;
            oSelectIter.GoToClosestTimeAfter(oAtTime);
            if(oSelectIter.TimeNotEnd() 
                && oSelectIter.GetCurrentTime() == oAtTime)
            {
                controlPos = ((MidiMsgControlChange)(oSelectIter.MsgX())).GetControlPos();
            }
            // The dialog is given the existing position (or -1) and the range from 0 to the
            // controller's high value.
            ControlValDlg valueDlg = new ControlValDlg(ucController, controlPos, 
                0, MEnums.iaControllerRangesHigh[ucController]);
            valueDlg.ShowInTaskbar = false;
            valueDlg.Owner = Application.Current.MainWindow;
            Nullable<bool> dialogResult = valueDlg.ShowDialog();
            if (dialogResult == true)
            {
                SongIter sIter = new SongIter(song, viewFilter, null, false);
                // The existing value is cleared only when one was found at this exact time. The
                // new value is then put in either case. Returns true only when the dialog is
                // accepted.
                if (controlPos != -1)
                {
                    cmmdProcessor.Execute(new MC_ClearBlock(sIter, oAtTime, oAtTime, 
                        MidiMsg.MidiMsgType.MIDIMSG_CONTROLCHANGE,
                        ((ControllerDraw)(drawTrack)).ucControllerViewed));
                }
                cmmdProcessor.Execute(new MC_PutMsgAtTime(sIter, oAtTime,
                        new MidiMsgControlChange(song.oTracks[uPlacementTrack].GetDefaultChannel(),
                                                 uPlacementTrack,
                                                 ((ControllerDraw)(drawTrack)).ucControllerViewed,
                                                 (ushort)(valueDlg.controllerValue))));

                return true;
            }
            return false;
        }
        public override bool PointerClickOnPoint(MouseEvent me, MidiTime oAtTime)
        {
            int controllerVal = 0;
            // The click's Y is converted to a controller value. If YToMIDIValue fails, nothing
            // changes and false is returned.
            if (drawTrack.YToMIDIValue((int)me.downY, ref controllerVal))
            {
                SongIter sIter = new SongIter(song, viewFilter, null, false);
                // This controller's messages at the clicked time are cleared first, so the new
                // value replaces them rather than sitting beside them.
                cmmdProcessor.Execute(new MC_ClearBlock(sIter, oAtTime, oAtTime, MidiMsg.MidiMsgType.MIDIMSG_CONTROLCHANGE,
                    ((ControllerDraw)(drawTrack)).ucControllerViewed));
                cmmdProcessor.Execute(new MC_PutMsgAtTime(sIter, oAtTime, new MidiMsgControlChange(song.oTracks[uPlacementTrack].GetDefaultChannel(),
                                                                                          uPlacementTrack,
                                                                                          ((ControllerDraw)(drawTrack)).ucControllerViewed,
                                                                                          (ushort)controllerVal)));
                return true;
            }
            return false;
        }
        /// <summary>
        /// The note-entry, duration, velocity, pitch, dot and triplet commands have no effect in
        /// the controller pane.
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
        public override bool NoteProperties(MouseEvent me)
        {
            return false;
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
        /// Selection range checks and selection properties are not offered here and always return
        /// false.
        /// </summary>
        public override bool EnsureSelectIsInYRange()
        {
            return false;
        }
        public override bool SelectionProperties()
        {
            return false;
        }
    }
}
