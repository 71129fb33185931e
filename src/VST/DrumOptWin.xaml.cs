using System.Windows;
using MahApps.Metro.Controls;

namespace RenroRel.VST
{
    /// <summary>
    /// Options of a drum view: the length of new drum hits, and the view options DrumDraw reads,
    /// which are changed in place on OK.
    /// </summary>
    public partial class DrumOptWin : MetroWindow
    {
        public int defaultDrumNoteLen;
        public bool applyChangesToAllTracks;
        private ViewOptions viewOpt;
        // Divisors of a quarter for each noteLenCombo item
        private static int[] iaLenDivisors = { 64, 32, 16, 8, 4 };
        private int iTicksPerQuarter;

        /// <summary>
        /// Clears the changed flags first, so the setters called on OK mark only edits made here.
        /// </summary>
        public DrumOptWin(ViewOptions viewOpts, int iDefaultDrumNoteLen, int ticksPerQuarter)
        {
            InitializeComponent();
            viewOpt = viewOpts;
            viewOpt.ResetChangedFlags();
            defaultDrumNoteLen = iDefaultDrumNoteLen;
            iTicksPerQuarter = ticksPerQuarter;

            // A length that is none of the choices shows as the last one.
            noteLenCombo.SelectedIndex = iaLenDivisors.Length - 1;
            for (int i = 0; i < iaLenDivisors.Length; i++)
                if (defaultDrumNoteLen == iTicksPerQuarter / iaLenDivisors[i])
                    noteLenCombo.SelectedIndex = i;
            quarterPixelsBox.Value = viewOpt.m_iQuarterNumPixels;
            barNumCheckBox.IsChecked = viewOpt.m_bShowBarNumbers;
            lyricsCheckBox.IsChecked = viewOpt.m_bShowLyrics;
            commentsCheckBox.IsChecked = viewOpt.m_bShowComments;
            otherCheckBox.IsChecked = viewOpt.m_bShowOtherText;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            defaultDrumNoteLen = iTicksPerQuarter / iaLenDivisors[noteLenCombo.SelectedIndex];
            viewOpt.SetQuarterNumPixels((int)quarterPixelsBox.Value);
            viewOpt.SetShowBarNumbers(barNumCheckBox.IsChecked == true);
            viewOpt.SetShowLyrics(lyricsCheckBox.IsChecked == true);
            viewOpt.SetShowComments(commentsCheckBox.IsChecked == true);
            viewOpt.SetShowOtherText(otherCheckBox.IsChecked == true);
            applyChangesToAllTracks = applyToAllCheck.IsChecked == true;
            DialogResult = true;
        }
    }
}
