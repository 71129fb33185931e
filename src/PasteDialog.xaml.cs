/*
 * Lets the user choose where and how a copied block is pasted. The constructor stores the starting
 * position, copy count, spacing, paste method and track assignment, and Window_Loaded copies them
 * into the controls. OKButton_Click reads the controls back into the public fields and sets
 * DialogResult only when the position converts to ticks. The song supplies the conversions between
 * ticks and bar, beat and tick, and the time signature that bounds the beat box.
 */
using MahApps.Metro.Controls;
using System.Windows;
using System.Windows.Controls;
using System.IO.Ports;
using RenroRel.MSong;

namespace RenroRel
{
    /// <summary>
    /// Interaction logic for PasteDialog.xaml
    /// </summary>
    public partial class PasteDialog : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// Song used for every position conversion and time signature lookup.
        /// </summary>
        Song song;
        public MidiTime pasteAt;
        public int numCopies;
        public int ticksBetweenCopies;
        /// <summary>
        /// Selection length, used only for the duration label text.
        /// </summary>
        int barsDuration;
        int beatsDuration;
        int ticksDuration;
        public MC_PasteBlock.PasteMethod pasteMethod;
        public bool bAssignByChannelAndInstrument;


        /// <summary>
        /// Only stores the arguments; the controls are filled from them later, in Window_Loaded.
        /// </summary>
        public PasteDialog(Song theSong, MidiTime oPasteAt, int iNumCopies,
            int iTicksBetweenCopies, int iBars, int iBeats, int iTicks, MC_PasteBlock.PasteMethod eMethod, bool bPAssignByChannelAndInstrument)
        {
            InitializeComponent();

            song = theSong;
            pasteAt = oPasteAt;
            numCopies = iNumCopies;
            ticksBetweenCopies = iTicksBetweenCopies;
            barsDuration = iBars;
            beatsDuration = iBeats;
            ticksDuration = iTicks;
            pasteMethod = eMethod;
            bAssignByChannelAndInstrument = bPAssignByChannelAndInstrument;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The radios start at the method and assignment passed in.
            if (pasteMethod == MC_PasteBlock.PasteMethod.MIX)
                mixRadio.IsChecked = true;
            else if (pasteMethod == MC_PasteBlock.PasteMethod.OVERWRITE)
                writeOverRadio.IsChecked = true;
            else
                insertRadio.IsChecked = true;
            if (bAssignByChannelAndInstrument)
                assignTracksByChannelRadio.IsChecked = true;
            else
                forceToCurrentRadio.IsChecked = true;

            // TicksToBarTime fills the zero-based bar, beat and tick of pasteAt, and the boxes
            // show bar and beat one-based, so a zero-based bar 3, beat 0 appears as bar 4, beat 1.
            int iBars = 0, iBeats = 0, iTicks = 0;
            MidiTime oTempTime = default(MidiTime);
            song.TicksToBarTime(pasteAt, ref iBars, ref iBeats, ref iTicks, ref oTempTime);
            barsTextBox.Value = iBars + 1;
            beatsTextBox.Value = iBeats + 1;
            ticksTextBox.Value = iTicks;
            // Ticks within a beat run from 0 to one less than ticks per quarter, for example 0 to
            // 479 at 480 per quarter.
            ticksTextBox.Maximum = song.GetTicksPerQuarter() - 1;

            numCopiesBox.Value = numCopies;
            spaceBetweenBox.Value = ticksBetweenCopies;

            SetDurationText();
        }

        private void SetDurationText()
        {
            selDurLabel.Content = "Selection Duration: " + barsDuration + " bars, " + beatsDuration + 
                " beats, " + ticksDuration + " ticks";
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Convert the one-based bar and beat back to zero-based before they become ticks in
            // pasteAt. A position that does not fit the meter keeps the dialog open.
            if (!song.BarTimeToTicks((int)barsTextBox.Value - 1, (int)beatsTextBox.Value - 1,
                (int)ticksTextBox.Value, ref pasteAt))
            {
                MessageBox.Show(this, "Invalid paste position.", "Music Masterworks", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // Copy count and spacing are taken as the boxes hold them; only the position can
            // reject OK.
            numCopies = (int)numCopiesBox.Value;
            ticksBetweenCopies = (int)spaceBetweenBox.Value;

            if (mixRadio.IsChecked == true)
            {
                pasteMethod = MC_PasteBlock.PasteMethod.MIX;
            }
            else if (insertRadio.IsChecked == true)
            {
                pasteMethod = MC_PasteBlock.PasteMethod.INSERT;
            }
            else
            {
                pasteMethod = MC_PasteBlock.PasteMethod.OVERWRITE;
            }

            // With the channel radio unchecked this is false.
            bAssignByChannelAndInstrument = (assignTracksByChannelRadio.IsChecked == true);

            // Setting DialogResult closes a window shown with ShowDialog, which then returns true.
            DialogResult = true;
        }

        private void barsTextBox_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            TimeAndKeySignature oSig = null;
            // A cleared box has no value, and the beat limit then stays as it was.
            if (barsTextBox.Value.HasValue)
            {
                // The box is one-based, so one is subtracted for the zero-based bar; the time
                // signature there caps the beat box at its numerator, so a 3/4 bar allows beats 1
                // to 3.
                song.GetTimeKeyAtBars((int)barsTextBox.Value.Value - 1, out oSig);
                beatsTextBox.Maximum = oSig.GetNumerator();
            }
        }

        /// <summary>
        /// Shows the paste help page and leaves the dialog's values unchanged.
        /// </summary>
        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.LoadHelp("mm_paste.html");
        }
    }
}
