/*
 * Edits one slur: the constructor copies the caller's values into public fields, Loaded shows them
 * in the controls, and OK reads the controls back into the same fields before closing with a true
 * result, so the caller reads the fields only after ShowDialog returns true. Pitches and vertical
 * offsets map to combo box indexes by fixed shifts, and the song converts the tick duration to and
 * from bars, beats and ticks.
 */
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using RenroRel.MSong;

namespace RenroRel
{
    /// <summary>
    /// Interaction logic for SlurWin.xaml
    /// </summary>
    public partial class SlurWin : MetroWindow
    {
        private Song song;
        public MidiTime startTime;
        public byte pitchStart;
        public int offsetStart;
        public byte pitchEnd;
        public int offsetEnd;
        public bool curveUpward;
        public MidiTime duration;

        public SlurWin(Song theSong, MidiTime startAtTime, byte origPitchStart, int origOffsetStart, byte origPitchEnd, int origOffsetEnd, bool origCurveUpward, MidiTime theDuration)
        {
            InitializeComponent();

            song = theSong;
            startTime = startAtTime;

            pitchStart = origPitchStart;
            offsetStart = origOffsetStart;
            pitchEnd = origPitchEnd;
            offsetEnd = origOffsetEnd;

            curveUpward = origCurveUpward;

            duration = theDuration;
        }

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            string[] pitchFormat = { "C{0}", "C#{0}", "D{0}", "D#{0}", "E{0}", "F{0}", "F#{0}", "G{0}", "G#{0}", "A{0}", "A#{0}", "B{0}" };
            // Items run from pitch 127 down to 0, so index = 127 - pitch; pitch 60 gives "C5" at
            // index 67, and pitch 127 gives "G10" at index 0.
            for (int i = 127; i >= 0; i--)
            {
                string pitch = string.Format(pitchFormat[i % 12], i / 12);
                startPitchCombo.Items.Add(pitch);
                endPitchCombo.Items.Add(pitch);
            }

            startPitchCombo.SelectedIndex = 127 - pitchStart;
            endPitchCombo.SelectedIndex = 127 - pitchEnd;

            // The offset combo index is the offset plus 12, so offset 0 is index 12 and offset -12
            // is index 0.
            startVertCombo.SelectedIndex = offsetStart + 12;
            endVertCombo.SelectedIndex = offsetEnd + 12;

            // A checked box means the curve goes downward, the inverse of curveUpward.
            downCheckbox.IsChecked = !curveUpward;

            int bars = 0;
            int beats = 0;
            int ticks = 0;
            // The duration is an amount, read in the meter at the slur's start, as OK converts it
            // back.
            song.AmountTicksToBarTime(startTime, duration, ref bars, ref beats, ref ticks);

            barsTextBox.Value = bars;
            beatsTextBox.Value = beats;
            ticksTextBox.Value = ticks;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            song.AmountBarTimeToTicks(startTime, (int)barsTextBox.Value, (int)beatsTextBox.Value, (int)ticksTextBox.Value, ref duration);

            pitchStart = (byte)(127 - startPitchCombo.SelectedIndex);
            pitchEnd = (byte)(127 - endPitchCombo.SelectedIndex);

            offsetStart = startVertCombo.SelectedIndex - 12;
            offsetEnd = endVertCombo.SelectedIndex - 12;

            // Comparing with false makes an indeterminate (null) box count as a downward curve.
            curveUpward = downCheckbox.IsChecked == false;

            DialogResult = true;
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.LoadHelp("slurs.html");
        }

        private void downCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            // Keeps the offset sign matching the curve direction: a downward curve with a negative
            // start offset moves both ends to +6 (index 18), and an upward curve with a positive
            // start offset moves both to -6 (index 6). Offset 0 and offsets that already match are
            // left alone, and only the start combo is tested.
            if ( downCheckbox.IsChecked == true )
            {
                if ( startVertCombo.SelectedIndex < 12 )
                {
                    startVertCombo.SelectedIndex = 18;
                    endVertCombo.SelectedIndex = 18;
                }
            }
            else
            {
                if ( startVertCombo.SelectedIndex > 12 )
                {
                    startVertCombo.SelectedIndex = 6;
                    endVertCombo.SelectedIndex = 6;
                }
            }
        }
    }
}
