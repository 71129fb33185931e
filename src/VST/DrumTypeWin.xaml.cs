/*
 * Fills a list with one row per drum name, labelled with its note, preselects the note passed in,
 * and on OK turns the selected row back into a note by adding 35.
 */
using System.Windows;
using MahApps.Metro.Controls;

namespace RenroRel.VST
{
    /// <summary>
    /// Chooses one General MIDI drum (notes 35 to 81 on the percussion channel).
    /// </summary>
    public partial class DrumTypeWin : MetroWindow
    {
        // The chosen drum's note, set on OK.
        public int selectedDrum;

        // General MIDI percussion names, note 35 first
        private static string[] saDrumNames = { "Acoustic Bass Drum", "Bass Drum 1", "Side Stick", "Acoustic Snare",
            "Hand Clap", "Electric Snare", "Low Floor Tom", "Closed Hi-Hat", "High Floor Tom", "Pedal Hi-Hat",
            "Low Tom", "Open Hi-Hat", "Low-Mid Tom", "Hi-Mid Tom", "Crash Cymbal 1", "High Tom", "Ride Cymbal 1",
            "Chinese Cymbal", "Ride Bell", "Tambourine", "Splash Cymbal", "Cowbell", "Crash Cymbal 2", "Vibraslap",
            "Ride Cymbal 2", "Hi Bongo", "Low Bongo", "Mute Hi Conga", "Open Hi Conga", "Low Conga", "High Timbale",
            "Low Timbale", "High Agogo", "Low Agogo", "Cabasa", "Maracas", "Short Whistle", "Long Whistle",
            "Short Guiro", "Long Guiro", "Claves", "Hi Wood Block", "Low Wood Block", "Mute Cuica", "Open Cuica",
            "Mute Triangle", "Open Triangle" };

        public DrumTypeWin(byte drumPitch)
        {
            InitializeComponent();
            // Row i is note i + 35, so the 47 names cover notes 35 to 81; row 3, for example,
            // reads "38  Acoustic Snare".
            for (int i = 0; i < saDrumNames.Length; i++)
                drumList.Items.Add((i + 35) + "  " + saDrumNames[i]);
            // selectedDrum starts as the passed pitch, whether in range or not, and changes only
            // when OK is pressed with a row selected.
            selectedDrum = drumPitch;
            // A note outside 35..81 leaves nothing selected.
            drumList.SelectedIndex = drumPitch >= 35 && drumPitch - 35 < saDrumNames.Length ? drumPitch - 35 : -1;
            drumList.ScrollIntoView(drumList.SelectedItem);
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            if (drumList.SelectedIndex >= 0)
            {
                // This undoes the row labels: row 0 gives 35, and row 46 gives 81.
                selectedDrum = drumList.SelectedIndex + 35;
                DialogResult = true;
            }
        }
    }
}
