/*
 * Edits a piano-roll ViewOptions object in place through a modal dialog. The Loaded handler copies
 * the object's values into the controls, and the OK handler writes them back through its setters
 * and closes with a true result. Closing any other way leaves the object unchanged.
 */
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using NAudio.Midi;

namespace RenroRel
{
    /// <summary>
    /// Interaction logic for PianoRollOptDlg.xaml
    /// </summary>
    public partial class PianoRollOptDlg : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// Held by reference from the constructor, so the caller sees the OK handler's changes.
        /// </summary>
        ViewOptions viewOpt;
        public bool applyChangesToAllTracks;

        public PianoRollOptDlg(ViewOptions viewOpts)
        {
            InitializeComponent();
            viewOpt = viewOpts;
        }

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Rounds the stored width up to one of five fixed choices. For example, 25 pixels
            // falls under the 30 limit and selects index 2, so pressing OK then stores 30.
            if (viewOpt.m_iQuarterNumPixels <= 16)
                noteDisplayLenCombo.SelectedIndex = 0;
            else if (viewOpt.m_iQuarterNumPixels <= 22)
                noteDisplayLenCombo.SelectedIndex = 1;
            else if (viewOpt.m_iQuarterNumPixels <= 30)
                noteDisplayLenCombo.SelectedIndex = 2;
            else if (viewOpt.m_iQuarterNumPixels <= 38)
                noteDisplayLenCombo.SelectedIndex = 3;
            else
                noteDisplayLenCombo.SelectedIndex = 4;

            lyricsCheckBox.IsChecked = viewOpt.m_bShowLyrics;
            commentsCheckBox.IsChecked = viewOpt.m_bShowComments;
            otherCheckBox.IsChecked = viewOpt.m_bShowOtherText;
            barNumCheckBox.IsChecked = viewOpt.m_bShowBarNumbers;
            // Enum values serve directly as combo indices, so the combo's item order must match
            // the enum order. The piano type below and the casts in the OK handler rely on this
            // too.
            noteColorCombo.SelectedIndex = (int)viewOpt.m_eNoteColor;
            colorPianoCheck.IsChecked = viewOpt.m_bColorPianoKeys;
            pianoTypeCombo.SelectedIndex = (int)viewOpt.m_ePianoType;
            // Shows the scale in tenths above 0.5, so a scale of 1.0 gives slider value 5.
            drawScaleSlider.Value = (viewOpt.GetDrawScale() - 0.5) * 10;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears the changed flags first, so the setters below mark only edits made in this
            // dialog.
            viewOpt.ResetChangedFlags();
            // Any index other than 0 to 3, including -1, stores 44, the width of the last bucket.
            if (noteDisplayLenCombo.SelectedIndex == 0)
                viewOpt.SetQuarterNumPixels(16);
            else if (noteDisplayLenCombo.SelectedIndex == 1)
                viewOpt.SetQuarterNumPixels(22);
            else if (noteDisplayLenCombo.SelectedIndex == 2)
                viewOpt.SetQuarterNumPixels(30);
            else if (noteDisplayLenCombo.SelectedIndex == 3)
                viewOpt.SetQuarterNumPixels(38);
            else
                viewOpt.SetQuarterNumPixels(44);
            viewOpt.SetShowLyrics(lyricsCheckBox.IsChecked == true);
            viewOpt.SetShowComments(commentsCheckBox.IsChecked == true);
            viewOpt.SetShowOtherText(otherCheckBox.IsChecked == true);
            viewOpt.SetShowBarNumbers(barNumCheckBox.IsChecked == true);
            viewOpt.SetNoteColor((ViewOptions.NoteColor)noteColorCombo.SelectedIndex);
            viewOpt.SetColorPianoKeys(colorPianoCheck.IsChecked == true);
            viewOpt.SetPianoType((MSong.MEnums.PianoType)pianoTypeCombo.SelectedIndex);
            // Inverse of the load mapping: slider 5 gives 0.5 + 0.5 = 1.0.
            viewOpt.SetDrawScale(0.5 + drawScaleSlider.Value * 0.1);
            applyChangesToAllTracks = (applyToAllCheck.IsChecked == true);
            this.DialogResult = true;
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.LoadHelp("mm_cs114.html");
        }
    }
}
