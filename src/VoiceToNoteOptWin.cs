/*
 * Shows and edits the stored voice-to-note (WTN) application settings in a dialog. On load, it
 * copies each setting into a combo box, slider or check box. On OK, it checks the pitch range,
 * writes the controls back into the settings, saves them and sets a true dialog result. The two
 * note-length combos map positions 0–10 to fixed values. The two pitch combos list white keys from
 * MIDI 96 down to 24, one per index, converted by PitchToComboPitch and PitchComboToPitch.
 * ignoreRecordWaveCheck links the load step to recordWave_Checked so that restoring a saved
 * setting does not show the recording-path notice.
 */
namespace RenroRel
{
    using MahApps.Metro.Controls;
    using System;
    using System.CodeDom.Compiler;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;

    /// <summary>
    /// VoiceToNoteOptWin.xaml 的交互逻辑
    /// </summary>
    public partial class VoiceToNoteOptWin : MetroWindow
    {

        /// <summary>
        /// Set by MetroWindow_Loaded just before it restores a true WTNRecordWave.
        /// recordWave_Checked clears it each time it runs, so only the first Checked event after
        /// that is silent.
        /// </summary>
        bool ignoreRecordWaveCheck;

        public VoiceToNoteOptWin()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Turns a MIDI pitch into a pitch-combo index. Index 0 is the highest key, and each step
        /// down the list is one white key lower. For example, pitch 60 gives octave 8 − 5 = 3 and
        /// step 0, so 3·7 + 6 − 6 = 21.
        /// </summary>
        private int PitchToComboPitch(byte pitch)
        {
            // Simplifies to 8 − pitch/12, so a higher octave gives a smaller index.
            int octave = 7 - (pitch / 12 - 1);
            int step = pitch % 12;
            int ret = octave * 7;

            // Each black key gets the same offset as the white key above it. For example, 61 (step
            // 1) lands on index 20, the same as 62. Steps 10 and 11 add nothing.
            switch (step)
            {
                case 0:
                    ret += 6;
                    break;
                case 1:
                case 2:
                    ret += 5;
                    break;
                case 3:
                case 4:
                    ret += 4;
                    break;
                case 5:
                    ret += 3;
                    break;
                case 6:
                case 7:
                    ret += 2;
                    break;
                case 8:
                case 9:
                    ret++;
                    break;

            }
            // Removes the step-0 offset so that pitch 96 maps to index 0.
            ret -= 6;
            // Pitches above 96 go negative here and pitches below 24 go past 42, so the index is
            // always clamped into 0–42.
            if (ret < 0)
                ret = 0;

            if (ret > 42)
                ret = 42;

            return ret;
        }

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Values other than the ten listed ones, 128 included, select the last entry, index
            // 10, which OK saves back as 128.
            switch ((int)Properties.Settings.Default.WTNMinInNote)
            {
                case 4: minInNoteCombo.SelectedIndex = 0; break;
                case 6: minInNoteCombo.SelectedIndex = 1; break;
                case 8: minInNoteCombo.SelectedIndex = 2; break;
                case 12: minInNoteCombo.SelectedIndex = 3; break;
                case 16: minInNoteCombo.SelectedIndex = 4; break;
                case 24: minInNoteCombo.SelectedIndex = 5; break;
                case 32: minInNoteCombo.SelectedIndex = 6; break;
                case 48: minInNoteCombo.SelectedIndex = 7; break;
                case 64: minInNoteCombo.SelectedIndex = 8; break;
                case 96: minInNoteCombo.SelectedIndex = 9; break;
                default: minInNoteCombo.SelectedIndex = 10; break;
            }
            switch ((int)Properties.Settings.Default.WTNMinOutNote)
            {
                case 4: minOutNoteCombo.SelectedIndex = 0; break;
                case 6: minOutNoteCombo.SelectedIndex = 1; break;
                case 8: minOutNoteCombo.SelectedIndex = 2; break;
                case 12: minOutNoteCombo.SelectedIndex = 3; break;
                case 16: minOutNoteCombo.SelectedIndex = 4; break;
                case 24: minOutNoteCombo.SelectedIndex = 5; break;
                case 32: minOutNoteCombo.SelectedIndex = 6; break;
                case 48: minOutNoteCombo.SelectedIndex = 7; break;
                case 64: minOutNoteCombo.SelectedIndex = 8; break;
                case 96: minOutNoteCombo.SelectedIndex = 9; break;
                default: minOutNoteCombo.SelectedIndex = 10; break;
            }

            // The slider works in units ten times coarser than the stored level. OK multiplies by
            // 10 again when saving.
            noiseThreshSlider.Value = (double)(Properties.Settings.Default.WTNMinVolumeLevel / 10);
            keyCorrectionSlider.Value = Properties.Settings.Default.WTNKeyCorrectionFraction;

            // A stored black-key pitch comes back as the white key above it, so re-saving can
            // shift it up by one semitone.
            lowPitchCombo.SelectedIndex = PitchToComboPitch(Properties.Settings.Default.WTNLowPitch);
            highPitchCombo.SelectedIndex = PitchToComboPitch(Properties.Settings.Default.WTNHighPitch);

            includePitchBendCheck.IsChecked = Properties.Settings.Default.WTNIncludePitchBend;
            useActualVolumeCheck.IsChecked = Properties.Settings.Default.WTNUseActualVolume;
            includeExpressionCheck.IsChecked = Properties.Settings.Default.WTNIncludeExpression;

            // Assigning true to recordWave.IsChecked below can raise Checked. The flag makes
            // recordWave_Checked skip the notice for that change.
            if (Properties.Settings.Default.WTNRecordWave)
                ignoreRecordWaveCheck = true;
            
            quantizeCheck.IsChecked = Properties.Settings.Default.WTNQuantize;
            recordWave.IsChecked = Properties.Settings.Default.WTNRecordWave;
            // The rest-deletion and recording-speed settings are stored as raw combo indices.
            deleteRestsCombo.SelectedIndex = Properties.Settings.Default.WTNDeleteRests;

            highestRecordingSpeed.SelectedIndex = Properties.Settings.Default.WTNHighRecordSpeed;


        }

        /// <summary>
        /// Inverse of PitchToComboPitch. Adding 6 undoes its −6 offset. The quotient gives the
        /// octave and the remainder gives the white key counted down from B. For example, sel 21
        /// gives 27/7 = 3, so octave 5, and step 6 − 6 = 0, which is pitch 60. Sel 0 gives 96 and
        /// sel 42 gives 24.
        /// </summary>
        private byte PitchComboToPitch(int sel)
        {
            int octave = 8 - ((sel + 6) / 7);
            int step = 6 - ((sel + 6) % 7);
            // Octave 8 times 12 is at most 96, and the largest added offset is 11, so the result
            // fits in a byte for indices 0–42.
            byte ret = (byte)(octave * 12);

            switch (step)
            {
                case 0:
                    ret += 0;
                    break;
                case 1:
                    ret += 2;
                    break;
                case 2:
                    ret += 4;
                    break;
                case 3:
                    ret += 5;
                    break;
                case 4:
                    ret += 7;
                    break;
                case 5:
                    ret += 9;
                    break;
                case 6:
                    ret += 11;
                    break;
            }
            return ret;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            byte low = PitchComboToPitch(lowPitchCombo.SelectedIndex);
            byte high = PitchComboToPitch(highPitchCombo.SelectedIndex);

            // The bytes are promoted to int, so a high below low gives a negative difference and
            // is rejected too. For example, low 60 with high 62 differs by 2 and is refused, while
            // high 64 is accepted. The check runs before any setting is written, so a refusal
            // leaves every setting unchanged.
            if (high - low < 3)
            {
                MessageBox.Show(this, "Pitch range should be larger, please re-select.", "Music Masterworks");
                return;
            }
            // An index outside 0–10 matches no case and leaves the stored value as it was.
            switch (minInNoteCombo.SelectedIndex)
            {
                case 0: Properties.Settings.Default.WTNMinInNote = 4; break;
                case 1: Properties.Settings.Default.WTNMinInNote = 6; break;
                case 2: Properties.Settings.Default.WTNMinInNote = 8; break;
                case 3: Properties.Settings.Default.WTNMinInNote = 12; break;
                case 4: Properties.Settings.Default.WTNMinInNote = 16; break;
                case 5: Properties.Settings.Default.WTNMinInNote = 24; break;
                case 6: Properties.Settings.Default.WTNMinInNote = 32; break;
                case 7: Properties.Settings.Default.WTNMinInNote = 48; break;
                case 8: Properties.Settings.Default.WTNMinInNote = 64; break;
                case 9: Properties.Settings.Default.WTNMinInNote = 96; break;
                case 10: Properties.Settings.Default.WTNMinInNote = 128; break;
            }

            switch (minOutNoteCombo.SelectedIndex)
            {
                case 0: Properties.Settings.Default.WTNMinOutNote = 4; break;
                case 1: Properties.Settings.Default.WTNMinOutNote = 6; break;
                case 2: Properties.Settings.Default.WTNMinOutNote = 8; break;
                case 3: Properties.Settings.Default.WTNMinOutNote = 12; break;
                case 4: Properties.Settings.Default.WTNMinOutNote = 16; break;
                case 5: Properties.Settings.Default.WTNMinOutNote = 24; break;
                case 6: Properties.Settings.Default.WTNMinOutNote = 32; break;
                case 7: Properties.Settings.Default.WTNMinOutNote = 48; break;
                case 8: Properties.Settings.Default.WTNMinOutNote = 64; break;
                case 9: Properties.Settings.Default.WTNMinOutNote = 96; break;
                case 10: Properties.Settings.Default.WTNMinOutNote = 128; break;
            }

            // The cast applies to the slider value before the multiplication, so the fraction is
            // dropped first. For example, 25.7 becomes 25 and is stored as 250.
            Properties.Settings.Default.WTNMinVolumeLevel = (uint)noiseThreshSlider.Value * 10;
            Properties.Settings.Default.WTNKeyCorrectionFraction = keyCorrectionSlider.Value;

            Properties.Settings.Default.WTNLowPitch = low;
            Properties.Settings.Default.WTNHighPitch = high;

            Properties.Settings.Default.WTNIncludePitchBend = includePitchBendCheck.IsChecked == true;
            Properties.Settings.Default.WTNUseActualVolume = useActualVolumeCheck.IsChecked == true;
            Properties.Settings.Default.WTNIncludeExpression = includeExpressionCheck.IsChecked == true;


            Properties.Settings.Default.WTNQuantize = quantizeCheck.IsChecked == true;
            Properties.Settings.Default.WTNRecordWave = recordWave.IsChecked == true;
            Properties.Settings.Default.WTNDeleteRests = deleteRestsCombo.SelectedIndex;
            Properties.Settings.Default.WTNHighRecordSpeed = highestRecordingSpeed.SelectedIndex;
           

            // Persists all the values assigned above as user settings in one step.
            Properties.Settings.Default.Save();

            // Setting the dialog result closes a window opened with ShowDialog and returns true to
            // its caller.
            DialogResult = true;
        }

        /// <summary>
        /// Only informs the user of the fixed file path under the roaming application data folder
        /// where the recording goes. It does not create the file.
        /// </summary>
        private void recordWave_Checked(object sender, RoutedEventArgs e)
        {
            if (!ignoreRecordWaveCheck)
            {
                string appDataFolder = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "WaveToNote.wav");

                MessageBox.Show(this, string.Format("Your voice-to-note voice recording will be saved at: {0}\nIf you encounter performance problems, please turn off.", appDataFolder));

            }
            // Cleared even when the notice was shown, so every later check by the user shows the
            // notice again.
            ignoreRecordWaveCheck = false;
        }
    }
}
