/*
 * Loads the saved metronome options into the dialog's controls when the window opens. On OK it
 * writes the controls back to the application settings, saves them and closes with a true result.
 * Closing any other way leaves the settings as they were, because OK is the only path that assigns
 * or saves them. A new option therefore needs a matching line in both handlers.
 */
using System.Windows;
using System.Windows.Controls;

namespace RenroRel
{
    /// <summary>
    /// Interaction logic for MetronomeSettingsDialog.xaml
    /// </summary>
    public partial class MetronomeSettingsDialog : MahApps.Metro.Controls.MetroWindow
    {
        public MetronomeSettingsDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs on Loaded, after InitializeComponent has built the named controls, so each control
        /// starts from its stored setting.
        /// </summary>
        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            metronomeRecordMIDI.IsChecked = Properties.Settings.Default.MetronomeOnMIDI;
            metronomeRecordWave.IsChecked = Properties.Settings.Default.MetronomeOnWave;
            
            countInBox.Value = Properties.Settings.Default.MetronomeCountInBeats;

            channelBox.Value = Properties.Settings.Default.MetronomeChannel;
            instrumentBox.Value = Properties.Settings.Default.MetronomeInstrument;
            pitchBox.Value = Properties.Settings.Default.MetronomePitch;
            volumeBox.Value = Properties.Settings.Default.MetronomeVolume;

            useTimeSigForBeat.IsChecked = Properties.Settings.Default.MetronomeTimeSig;
            beatEveryBox.Value = Properties.Settings.Default.MetronomeBeatEvery;
            beatNoteDuration.Value = Properties.Settings.Default.MetronomeNoteDuration;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Comparing with true turns an unchecked or indeterminate (null) box into false.
            Properties.Settings.Default.MetronomeOnMIDI = metronomeRecordMIDI.IsChecked == true;
            Properties.Settings.Default.MetronomeOnWave = metronomeRecordWave.IsChecked == true;

            // Numeric box values are truncated to int to fit the integer settings, so 3.9 becomes
            // 3.
            Properties.Settings.Default.MetronomeCountInBeats = (int)countInBox.Value;

            Properties.Settings.Default.MetronomeChannel = (int)channelBox.Value;
            Properties.Settings.Default.MetronomeInstrument = (int)instrumentBox.Value;
            Properties.Settings.Default.MetronomePitch = (int)pitchBox.Value;
            Properties.Settings.Default.MetronomeVolume = (int)volumeBox.Value;

            Properties.Settings.Default.MetronomeTimeSig = useTimeSigForBeat.IsChecked == true;
            Properties.Settings.Default.MetronomeBeatEvery = (int)beatEveryBox.Value;
            Properties.Settings.Default.MetronomeNoteDuration = (int)beatNoteDuration.Value;

            // Save persists the values first; setting DialogResult then closes the dialog and
            // makes ShowDialog return true.
            Properties.Settings.Default.Save();
            this.DialogResult = true;
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.LoadHelp("mm_metronomesettings.html");
        }
    }
}
