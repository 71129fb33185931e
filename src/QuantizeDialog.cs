/*
 * Collects quantize settings in a modal dialog. These are an alignment choice with flags for note
 * starts and durations, plus an optional fit-to-time length that the caller seeds. OK copies every
 * control into public fields and closes with a true result.
 */
using System.Windows;
using System.Windows.Controls;

namespace RenroRel {
    public partial class QuantizeDialog : MahApps.Metro.Controls.MetroWindow {
        public int alignTo;
        public bool alignNoteBeginnings;
        public bool alignNoteDurations;
        public bool fitToTime;
        public bool fitToTimeExpand;
        public int amountBars;
        public int amountBeats;
        public int amountTicks;

        public QuantizeDialog(int originalAmountBars, int originalAmountBeats, int originalAmountTicks, int ticksPerQuarter) {
            InitializeComponent();

            amountBarsBox.Value = originalAmountBars;
            amountBeatsBox.Value = originalAmountBeats;
            amountTicksBox.Value = originalAmountTicks;
            // Ticks count within one quarter note, so with 480 ticks per quarter the maximum is
            // 479.
            amountTicksBox.Maximum = ticksPerQuarter - 1;
        }

        private void comboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            // These events can fire while InitializeComponent is still building the window, before
            // later controls exist.
            if (alignBegin != null) {
                // With alignment off, the start and duration flags have nothing to act on.
                alignBegin.IsEnabled = alignCombo.SelectedIndex != 0;
                alignDurations.IsEnabled = alignCombo.SelectedIndex != 0;
            }
        }

        private void fitToTimeCheckbox_Checked(object sender, RoutedEventArgs e) {
            if (amountBarsBox != null) {
                amountBarsBox.IsEnabled = fitToTimeCheckbox.IsChecked == true;
                amountBeatsBox.IsEnabled = fitToTimeCheckbox.IsChecked == true;
                amountTicksBox.IsEnabled = fitToTimeCheckbox.IsChecked == true;
                expandCheckBox.IsEnabled = fitToTimeCheckbox.IsChecked == true;
            }
        }

        private void OKButton_Click(object sender, RoutedEventArgs e) {
            // Index 0 means no alignment, and 1..9 mean 1/3 to 1/64 of a quarter note, in the
            // order of the caller's divisors. With nothing chosen this is -1.
            alignTo = alignCombo.SelectedIndex;
            alignNoteBeginnings = alignBegin.IsChecked == true;
            alignNoteDurations = alignDurations.IsChecked == true;
            fitToTime = fitToTimeCheckbox.IsChecked == true;
            fitToTimeExpand = expandCheckBox.IsChecked == true;

            // These are read even when fit-to-time is off. fitToTime tells the caller whether to
            // use them.
            amountBars = (int)amountBarsBox.Value;
            amountBeats = (int)amountBeatsBox.Value;
            amountTicks = (int)amountTicksBox.Value;

            this.DialogResult = true;
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e) {
            MainWindow.LoadHelp("mm_cs22.html");
        }
    }
}
