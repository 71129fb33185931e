/*
 * Runs one MIDI recording pass and collects the options for placing the recorded notes into the
 * edit song. The constructor stores the caller's defaults in fields. On load, the dialog locks
 * every control except Done and Help, shows the placement time and starts playback with recording
 * from that time. Done stops the player, gives the recorded song its tempo and time signature,
 * then unlocks the options and swaps Done for OK. OK validates the boxes and writes the choices
 * back into the public fields for the caller to read after the dialog closes.
 */
using System;
using System.Windows;
using System.Linq;
using System.Windows.Controls;

namespace RenroRel
{
    /// <summary>
    /// Interaction logic for RecordDialog.xaml
    /// </summary>
    public partial class RecordDialog : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// Player that plays the edit song while recording; its recordedSong is replaced in
        /// DoneButton_Click.
        /// </summary>
        MCommand.VCAudioPlayer audioPlayer;
        MSong.Song editSong;
        /// <summary>
        /// Written only as the recorded song's tempo at time 0.
        /// </summary>
        uint tempo;

        // Filled out with dialog prompted to user
        public MSong.Song recordedSong;
        /// <summary>
        /// Absolute tick position where the recording goes; it is shown and edited as one-based
        /// bars and beats plus ticks.
        /// </summary>
        public MSong.MidiTime putRecordAtTime;
        public MSong.SongIter.PasteMethod pasteMethod;
        public MSong.SongIter.TrackAssignMethod assignMethod;
        public bool bAlignTo;
        /// <summary>
        /// Grid size in ticks. OK sets it only when an alignment other than index 0 is chosen, so
        /// otherwise the caller's value stays.
        /// </summary>
        public int alignToTicks;
        public bool bAlignNoteBegin;
        public bool bAlignNoteDuration;
        public bool bFitToTime;
        public MSong.MidiTime fitToTime;
        public bool bDeleteDeadTimeBegin;
        public int countInTicks;
        public bool bMetronome;
        public bool bPlayDuringRecord;

        /// <summary>
        /// Only stores its arguments. The controls are filled from these fields later, in
        /// MetroWindow_Loaded, once the tree exists.
        /// </summary>
        public RecordDialog(MCommand.VCAudioPlayer pAudioPlayer, MSong.Song pEditSong, uint uTempo, MSong.MidiTime pPutRecordAtTime, MSong.SongIter.PasteMethod ePasteMethod, MSong.SongIter.TrackAssignMethod eAssignMethod, bool alignTo, int iAlignToTicks, bool alignNoteBegin, bool alignNoteDuration, bool fitTTime, MSong.MidiTime oFitToTime, bool deleteDeadTimeInBeginning, int iCountInTicks, bool metronome, bool playDuringRecord)
        {
            // Save what's passed in
            audioPlayer = pAudioPlayer;
            editSong = pEditSong;
            tempo = uTempo;
            putRecordAtTime = pPutRecordAtTime;
            pasteMethod = ePasteMethod;
            assignMethod = eAssignMethod;
            bAlignTo = alignTo;
            alignToTicks = iAlignToTicks;
            bAlignNoteBegin = alignNoteBegin;
            bAlignNoteDuration = alignNoteDuration;
            bFitToTime = fitTTime;
            fitToTime = oFitToTime;
            bDeleteDeadTimeBegin = deleteDeadTimeInBeginning;
            countInTicks = iCountInTicks;
            bMetronome = metronome;
            bPlayDuringRecord = playDuringRecord;

            InitializeComponent();
        }

        /// <summary>
        /// Recording starts as soon as the window is shown, so while it runs the only actions left
        /// are Done and Help.
        /// </summary>
        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Disable all, but then make sure things we want enabled are.
            DisableAll(MainGrid);
            // OK stays hidden until DoneButton_Click shows it.
            OKButton.Visibility = System.Windows.Visibility.Hidden;
            DoneButton.IsEnabled = true;
            HelpButton.IsEnabled = true;

            int iBars, iBeats, iTicks;
            iBars = 0;
            iBeats = 0;
            iTicks = 0;
            MSong.MidiTime iDummy = new MSong.MidiTime();
            // Converts the absolute placement tick into zero-based bars, beats and ticks.
            editSong.TicksToBarTime(putRecordAtTime, ref iBars, ref iBeats, ref iTicks, ref iDummy);
            // The boxes are one-based: bar 0, beat 0 shows as 1, 1, and OK subtracts the 1 again.
            barsTextBox.Value = iBars + 1;
            beatsTextBox.Value = iBeats + 1;
            ticksTextBox.Value = iTicks;
            // A tick offset stays inside one quarter: with 480 ticks per quarter the range is 0 to
            // 479.
            ticksTextBox.Maximum = editSong.GetTicksPerQuarter() - 1;
            amountTicksBox.Maximum = editSong.GetTicksPerQuarter() - 1;

            // Select options
            if (pasteMethod == MSong.SongIter.PasteMethod.INSERT)
                insertRadio.IsChecked = true;
            else if (pasteMethod == MSong.SongIter.PasteMethod.MIX)
                mixRadio.IsChecked = true;
            else
                writeOverRadio.IsChecked = true;

            // Any assign method other than forcing selects the assign radio.
            if (assignMethod == MSong.SongIter.TrackAssignMethod.FORCE_TRACK_CHANNEL_INSTRUMENT)
                forceRadio.IsChecked = true;
            else
                assignRadio.IsChecked = true;

            //--------------
            // Start recording
            StartRecording();
        }

        /// <summary>
        /// Walks the visual tree depth first and disables every Control at any depth, including
        /// controls inside templates. Non-control elements are recursed into but left unchanged.
        /// </summary>
        public void DisableAll(System.Windows.Media.Visual myVisual)
        {
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(myVisual); i++)
            {
                System.Windows.Media.Visual childVisual = (System.Windows.Media.Visual)System.Windows.Media.VisualTreeHelper.GetChild(myVisual, i);
                // True for Control itself or any type derived from it.
                if (IsSameOrSubclass(typeof(System.Windows.Controls.Control), childVisual.GetType()))
                {
                    ((System.Windows.Controls.Control)(childVisual)).IsEnabled = false;
                }
                DisableAll(childVisual);
            }
        }

        /// <summary>
        /// Mirror of DisableAll that re-enables every Control in the tree.
        /// </summary>
        public void EnableAll(System.Windows.Media.Visual myVisual)
        {
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(myVisual); i++)
            {
                System.Windows.Media.Visual childVisual = (System.Windows.Media.Visual)System.Windows.Media.VisualTreeHelper.GetChild(myVisual, i);
                if (IsSameOrSubclass(typeof(System.Windows.Controls.Control), childVisual.GetType()))
                {
                    ((System.Windows.Controls.Control)(childVisual)).IsEnabled = true;
                }
                EnableAll(childVisual);
            }
        }

        public bool IsSameOrSubclass(Type potentialBase, Type potentialDescendant)
        {
            // Covers the exact type as well, since IsSubclassOf is false for a type compared with
            // itself.
            return
                potentialDescendant.IsSubclassOf(potentialBase)
                || potentialDescendant == potentialBase;
        }

        private void alignCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The handler can run while InitializeComponent is still building the window, before
            // alignBegin exists; the null check skips that call.
            if (alignBegin != null)
            {
                // Index 0 (or no selection) means no alignment, so the begin and duration options
                // are meaningless and are disabled.
                if (alignCombo.SelectedIndex <= 0)
                {
                    alignBegin.IsEnabled = false;
                    alignDurations.IsEnabled = false;
                }
                else
                {
                    alignBegin.IsEnabled = true;
                    alignDurations.IsEnabled = true;
                }
            }
        }

        private void fitToTimeCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            // Same guard as in alignCombo_SelectionChanged, for calls made while the window is
            // still being built.
            if (amountBarsBox != null)
            {
                if (fitToTimeCheckbox.IsChecked == true)
                {
                    amountBarsBox.IsEnabled = true;
                    amountBeatsBox.IsEnabled = true;
                    amountTicksBox.IsEnabled = true;
                }
                else
                {
                    amountBarsBox.IsEnabled = false;
                    amountBeatsBox.IsEnabled = false;
                    amountTicksBox.IsEnabled = false;
                }
            }
        }

        private void fitToTimeCheckbox_Unchecked(object sender, RoutedEventArgs e)
        {
            // Shares one handler because the checked handler reads IsChecked itself rather than
            // assuming it is true.
            fitToTimeCheckbox_Checked(sender, e);
        }

        /// <summary>
        /// The placement boxes are one-based and are converted back to zero-based. An empty box or
        /// a failed conversion keeps the dialog open.
        /// </summary>
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Meatball bounds checking.
            if (!barsTextBox.Value.HasValue || !beatsTextBox.Value.HasValue || !ticksTextBox.Value.HasValue ||
                !editSong.BarTimeToTicks((int)barsTextBox.Value - 1, (int)beatsTextBox.Value - 1, (int)ticksTextBox.Value, ref putRecordAtTime))
            {
                // Returning without setting DialogResult keeps the dialog open so the user can
                // correct the boxes.
                System.Windows.MessageBox.Show(this, "Invalid placement time.", "Music Masterworks", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // This is a length, not a position, so the boxes are already zero-based and nothing is
            // subtracted. It is read only when fitting is on.
            bFitToTime = (fitToTimeCheckbox.IsChecked == true);
            if (bFitToTime && (!amountBarsBox.Value.HasValue || !amountBeatsBox.Value.HasValue || !amountTicksBox.Value.HasValue ||
                !editSong.BarTimeToTicks((int)amountBarsBox.Value, (int)amountBeatsBox.Value, (int)amountTicksBox.Value, ref fitToTime)))
            {
                System.Windows.MessageBox.Show(this, "Invalid fit-to time.", "Music Masterworks", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // Select options

            if (insertRadio.IsChecked == true)
                pasteMethod = MSong.SongIter.PasteMethod.INSERT;
            else if (mixRadio.IsChecked == true)
                pasteMethod = MSong.SongIter.PasteMethod.MIX;
            else
                pasteMethod = MSong.SongIter.PasteMethod.OVERWRITE;

            // Anything other than the force radio means assign by channel and instrument.
            if (forceRadio.IsChecked == true)
                assignMethod = MSong.SongIter.TrackAssignMethod.FORCE_TRACK_CHANNEL_INSTRUMENT;
            else
                assignMethod = MSong.SongIter.TrackAssignMethod.ASSIGN_TRACK_BY_CHANNEL_AND_INSTRUMENT;

            bAlignNoteBegin = (alignBegin.IsChecked == true);
            bAlignNoteDuration = (alignDurations.IsChecked == true);

            // The chosen index maps to a grid size in the branches below.
            bAlignTo = (alignCombo.SelectedIndex != 0);

            if (bAlignTo)
            {
                bAlignNoteBegin = (alignBegin.IsChecked == true);
                bAlignNoteDuration = (alignDurations.IsChecked == true);

                // TicksPerQuarter × 4 is a whole note, divided by 3, 4, 6, 8, 12, 16, 24, 32 or
                // 64. With 480 ticks per quarter that gives 640, 480, 320, 240, 160, 120, 80, 60,
                // 30; integer division truncates, so 100 ticks per quarter at index 1 gives 133.
                if (alignCombo.SelectedIndex == 1)
                    alignToTicks = editSong.GetTicksPerQuarter() * 4 / 3;
                else if (alignCombo.SelectedIndex == 2)
                    alignToTicks = editSong.GetTicksPerQuarter();
                else if (alignCombo.SelectedIndex == 3)
                    alignToTicks = editSong.GetTicksPerQuarter() * 4 / 6;
                else if (alignCombo.SelectedIndex == 4)
                    alignToTicks = editSong.GetTicksPerQuarter() * 4 / 8;
                else if (alignCombo.SelectedIndex == 5)
                    alignToTicks = editSong.GetTicksPerQuarter() * 4 / 12;
                else if (alignCombo.SelectedIndex == 6)
                    alignToTicks = editSong.GetTicksPerQuarter() * 4 / 16;
                else if (alignCombo.SelectedIndex == 7)
                    alignToTicks = editSong.GetTicksPerQuarter() * 4 / 24;
                else if (alignCombo.SelectedIndex == 8)
                    alignToTicks = editSong.GetTicksPerQuarter() * 4 / 32;
                else
                    alignToTicks = editSong.GetTicksPerQuarter() * 4 / 64;
            }

            // Setting DialogResult on a modal WPF window also closes it.
            this.DialogResult = true;
        }

        private void StartRecording()
        {
            // Start
            audioPlayer.SetMIDIRecordNotify(MIDIRecordNotify);

            // Plays from the placement time to the edit song's last note. Playing MIDI is on, wave
            // recording is off, and the metronome and play-during-record flags come from the
            // caller.
            audioPlayer.PlayRange(editSong,
                                  putRecordAtTime,
                                  editSong.GetSongLengthWithLastNote(),
                                  null,  // MSong.SongIter songIter
                                  bMetronome,
                                  true, // playMidi
                                  null, // Wave song
                                  bPlayDuringRecord,
                                  MCommand.VCAudioPlayer.WaveRecordType.NO_WAVE_RECORD,
                                  null);
        }

        /// <summary>
        /// Called by the audio player. BeginInvoke queues the status update on the dialog's
        /// dispatcher without waiting, at ContextIdle priority, so it runs after more urgent UI
        /// work.
        /// </summary>
        public void MIDIRecordNotify()
        {
            // Call back for UI
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                statusTextBox.Text = "Receiving MIDI messages...";
            }), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }

        private void DoneButton_Click(object sender, RoutedEventArgs e)
        {
            // A fresh song with the edit song's tick resolution, so its tick positions and lengths
            // convert with the edit song's bar math later on.
            audioPlayer.recordedSong = new MSong.Song();
            audioPlayer.recordedSong.SetTicksPerQuarter(editSong.GetTicksPerQuarter());

            int tempIter = 0;
            // The same tempIter variable is passed by ref to both the tempo and the signature
            // setters.
            audioPlayer.recordedSong.SetTempo((MSong.MidiTime)0, tempo, true, ref tempIter);

            MSong.TimeAndKeySignature pTimeKey = null;
            // Copies the time and key signature in effect at the placement bar (one-based box, so
            // minus 1) to tick 0 of the recording.
            editSong.GetTimeKeyAtBars((int)barsTextBox.Value - 1, out pTimeKey);
            audioPlayer.recordedSong.SetTimeAndKeySig(0, (byte)pTimeKey.GetNumerator(),
                                                         (byte)pTimeKey.GetDenominator(),
                                                         pTimeKey.GetFlats(),
                                                         pTimeKey.GetMajorMinor(), ref tempIter);

            audioPlayer.StopPlaying();

            // A player error ends the dialog with DialogResult false; recordedSong is never
            // assigned on this path.
            if (audioPlayer.GetErrorMsg() != null && audioPlayer.GetErrorMsg().Length > 0)
            {
                System.Windows.MessageBox.Show(this, audioPlayer.GetErrorMsg(), "Recording Error", MessageBoxButton.OK, MessageBoxImage.Hand);

                this.DialogResult = false;
                this.Close();
                return;
            }

            statusTextBox.Text = "Done recording, select options:";
            recordedSong = audioPlayer.recordedSong;

            // Unlocks every option; the resets below may turn some dependent controls back off.
            EnableAll(MainGrid);
            DoneButton.Visibility = System.Windows.Visibility.Hidden;
            DoneButton.IsEnabled = false;
            OKButton.Visibility = System.Windows.Visibility.Visible;
            OKButton.IsEnabled = true;

            int iBars, iBeats, iTicks;
            iBars = 0;
            iBeats = 0;
            iTicks = 0;
            MSong.MidiTime iDummy = new MSong.MidiTime();
            // The recording's length becomes the default fit-to amount. It is a length, so the
            // zero-based values go into the boxes unchanged.
            editSong.TicksToBarTime(audioPlayer.recordedSong.GetSongLengthWithLastNote(), ref iBars, ref iBeats, ref iTicks, ref iDummy);
            amountBarsBox.Value = iBars;
            amountBeatsBox.Value = iBeats;
            amountTicksBox.Value = iTicks;

            // Refreshes putRecordAtTime from the boxes. The return value is ignored here, but OK
            // checks it again.
            editSong.BarTimeToTicks((int)barsTextBox.Value - 1, (int)beatsTextBox.Value - 1, (int)ticksTextBox.Value, ref putRecordAtTime);

            // When these assignments change the value, the handlers above disable the alignment
            // and fit-to controls that EnableAll just turned on.
            alignCombo.SelectedIndex = 0;
            
            fitToTimeCheckbox.IsChecked = false;

            // A zero length means no notes arrived. The window closes without a DialogResult, so
            // ShowDialog returns false.
            if (audioPlayer.recordedSong.GetSongLengthWithLastNote() == (MSong.MidiTime)0)
            { // No valid song read from music device.
                System.Windows.MessageBox.Show(this,
                                               "Nothing was recorded.\n\nMake sure to plug in USB devices before starting Music Masterworks.",
                                               "Music Masterworks Record MIDI", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                this.Close();
            }
        }

        /// <summary>
        /// The beat limit follows the time signature of the chosen bar: a bar in 3/4 allows beats 1
        /// to 3.
        /// </summary>
        private void barsTextBox_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            MSong.TimeAndKeySignature pTimeKey = null;
            if (barsTextBox.Value.HasValue)
            {
                // The bar is one-based in the box, so 1 is subtracted before the lookup.
                editSong.GetTimeKeyAtBars((int)barsTextBox.Value.Value - 1, out pTimeKey);
                beatsTextBox.Maximum = pTimeKey.GetNumerator();
            }
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.LoadHelp("mm_record.html");
        }
    }
}
