using System;
using System.Collections.Generic;
using JalreLin;
using Microsoft.Win32;
using RenroRel.MCommand;
using RenroRel.MSong;
using RenroRel.TrackDraw;

namespace RenroRel.UI
{
    /// <summary>
    /// Pane for a wave track. Each wave is a cue-point text ("Audio:" or "AudioLoop:") at the time
    /// the wave starts; WaveDraw draws the waves it finds in waveCache. Clips are selected, moved
    /// in time and deleted through the SubWindow base; the note-editing overrides are left empty.
    /// </summary>
    public class WaveSubWindow : SubWindow
    {
        private Dictionary<string, DrawWave.IWaveform> waveCache;

        public WaveSubWindow(Song theSong, ViewFilter viewFilt, CommandProcessor theCmmdProcessor,
            Chords chrds, NewNoteDuration newNoteDurFunc, GetNoteDuration gnd, UpdateVerticalScroll updateVertScrollFunc,
            ChgTimePosForAll chgTimePosForAll, SetPitchGuideText setPitchGuideText,
            GetSnapResolution getSnapRes, SetSnapResolution setSnapRes, PlayRange plyRange,
            PopupMenu popup, AddWaveToCache awtc, GlobalEdit glEdit,
            Dictionary<string, DrawWave.IWaveform> theWaveCache,
            double dHeightPercentOfTotal = 0.0, SubWindow masterSubWin = null)
            : base(theSong, viewFilt, theCmmdProcessor, chrds, newNoteDurFunc, gnd, updateVertScrollFunc,
                   chgTimePosForAll, setPitchGuideText, getSnapRes, setSnapRes, plyRange,
                  popup, awtc, glEdit, dHeightPercentOfTotal, masterSubWin)
        {
            waveCache = theWaveCache;
            ResetViewFilter();
        }

        /// <summary>
        /// Puts the cue that starts waveFile at atTime, on the placement track. A repeat count
        /// other than 1 makes it a loop; MidiMsgText.ParseWaveText reads both forms back.
        /// </summary>
        public void AddWaveCuePoint(MidiTime atTime, string waveFile, int iRepeats)
        {
            string sCue = iRepeats == 1 ? "Audio:" + waveFile : "AudioLoop:" + iRepeats + ":" + waveFile;
            cmmdProcessor.Execute(new MC_PutMsgAtTime(oSelectIter, atTime,
                new MidiMsgText(uPlacementTrack, MidiMsgText.TextType.TT_CUE_POINT, sCue)));
            oSelectIter.GoToClosestTimeBefore(atTime);
        }

        /// <summary>
        /// Asks for a .wav file and puts it at the right-click time. The wave is cached under its
        /// own name, which is the name the cue holds. Its converted copy goes beside the song, so an
        /// unsaved song is refused first.
        /// </summary>
        public override void InsertWaveAtClick()
        {
            if (song.GetFileName() == null || song.GetFileName().Length == 0)
            {
                System.Windows.MessageBox.Show("This function requires the song to be saved first.", "Music Masterworks", System.Windows.MessageBoxButton.OK);
                return;
            }
            OpenFileDialog openDlg = new OpenFileDialog();
            openDlg.Filter = "Wave files (*.wav)|*.wav";
            if (openDlg.ShowDialog() == true)
            {
                string sCachedName;
                int iRepeats;
                if (AddWaveToCacheFunc(openDlg.FileName, true, song, out sCachedName, out iRepeats))
                {
                    AddWaveCuePoint(rightClickTime, openDlg.FileName, iRepeats);
                }
            }
        }

        public override void ResetViewFilter()
        {
            // The select iterator sees the cue points only, as WaveDraw does, so the message
            // positions it reports select the same messages.
            ViewFilter cueFilter = new ViewFilter(viewFilter);
            cueFilter.SetShowOnlyType(MidiMsg.MidiMsgType.MIDIMSG_TEXT);
            cueFilter.SetShowOnlyDetail((int)MidiMsgText.TextType.TT_CUE_POINT);
            oSelectIter = new SongIter(song, cueFilter, null, true);
            oSelectIter.RegisterAutoUpdate();
            oSelectIter.TimeToTop();
            oSelectIter.MsgToTop();
            oSelectIter.GoNonFilteredTimeForward(true);
            SetPlacementVars();
            ushort usFirstTrack = 0;
            ViewOptions options;
            if (viewFilter.GetFirstTrackShown(ref usFirstTrack))
                options = song.GetTrackViewOptions(usFirstTrack);
            else
                options = new ViewOptions();

            if (drawTrack == null)
                drawTrack = new WaveDraw(song, viewFilter, options, NotePosNotify, GetTheSnapResolution, waveCache);
            else
                drawTrack.SetViewOptions(options);
        }

        public override void ResetDrawVars()
        {
            selectedItemRect = new DrawRect(0, 0, 0, 0);
            iSelectedItemType = -1;
            oMouseHotSpots.Clear();
            drawTrack.m_LeftEdgeTime = leftEdgeTime;
        }

        public override bool RightPointerClickOnPoint(MouseEvent me, MidiTime oAtTime)
        {
            // The same menu as the other views; Insert Wave uses rightClickTime.
            rightClickTime = oAtTime;
            List<string> btnStates = new List<string>();
            SongIter itTemp = new SongIter(oSelectIter);
            MidiTime foundLyric;
            if (HasLyricNearby(ref itTemp, ref oAtTime, HasLyricType.NORMAL_LYRIC, 0, out foundLyric) == null)
            {
                btnStates.Add("rightChangeLyric");
                btnStates.Add("rightDeleteLyric");
            }
            if (oGlobalEdit.GetClipboard() == null)
                btnStates.Add("rightPaste");
            PopupMenuFunc("rightClickMenu", btnStates);
            return true;
        }

        public override bool GetVertScrollPos(out double scrollVal, int height)
        {
            scrollVal = 0.0;
            return false;
        }

        public override bool PointerClickOnPoint(MouseEvent me, MidiTime oAtTime) { return false; }
        public override bool NoteProperties(MouseEvent me) { return false; }
        public override bool MouseChangeItemInY(MouseEvent me) { return false; }
        public override bool SelectionProperties() { return false; }
        public override bool EnsureSelectIsInYRange() { return false; }
        public override void OpenViewSettings() { }
        public override void PointerMove(double X, double Y, ref DrawRect selectRect, ref char cDrawSymbol) { }
        public override void ShowDraggedItemPos(float X, float Y, int iNoteDuration, ref DrawRect selectRect, ref char cDrawSymbol) { }
        public override void AddNoteAtEnd() { }
        public override void AddNoteAfterSelect() { }
        public override void AddNoteAtCurrent() { }
        public override void ChangeNoteDuration(float fNewDuration) { }
        public override void IncreaseNoteDuration() { }
        public override void DecreaseNoteDuration() { }
        public override void IncreaseNoteVelocity() { }
        public override void DecreaseNoteVelocity() { }
        public override void DecrementPitch(PitchChangeOption ePCO) { }
        public override void IncrementPitch(PitchChangeOption ePCO) { }
        public override void DotNoteButton(bool bIsChecked) { }
        public override void DotNote() { }
        public override void UnDotNote() { }
        public override void TripletNoteButton(bool bIsChecked) { }
        public override void TripletNote() { }
        public override void UnTripletNote() { }
        public override void MoveCurrentNoteDownOctave() { }
        public override void MoveCurrentNoteUpOctave() { }
        public override void SetCurrentNoteToPitch(int iLetterPitch) { }
        public override void InsertNoteBeforeCurrentTime() { }
    }
}
