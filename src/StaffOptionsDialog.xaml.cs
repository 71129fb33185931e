using System.Windows;

namespace RenroRel
{
    public partial class StaffOptionsDialog : MahApps.Metro.Controls.MetroWindow
    {
        public bool applyChangesToAllTracks;
        private ViewOptions viewOpt;
        // ClefEnumType of each clefTypeCombo item: treble, bass, treble and bass
        private static MSong.MEnums.ClefEnumType[] eaComboClef = { MSong.MEnums.ClefEnumType.TREBLE_CLEF_UP_STEM,
            MSong.MEnums.ClefEnumType.BASS_CLEF_UP_STEM, MSong.MEnums.ClefEnumType.GRAND_CLEF };

        /// <summary>
        /// Clears the changed flags first, so the setters called on OK mark only edits made in this
        /// dialog.
        /// </summary>
        public StaffOptionsDialog(ViewOptions viewOpts)
        {
            InitializeComponent();

            viewOpt = viewOpts;
            viewOpt.ResetChangedFlags();
        }

        private void MetroWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Combo item order must match the enum order, because indices are cast straight to and
            // from MeasureWidth and NoteColor. The clef goes through eaComboClef.
            clefTypeCombo.SelectedIndex = System.Array.IndexOf(eaComboClef, viewOpt.m_eClefType);
            // Position and index mirror each other, index = 56 - position, the position counting
            // letter steps from MIDI pitch 0 as the staff drawing does: position 21 (C2) gives
            // index 35, position 35 (C4) gives index 21.
            splitAtPitchCombo.SelectedIndex = 35 - viewOpt.m_iTrebleClefCutoffPos + 21; // low C is index 35
            lyricsCheckBox.IsChecked = viewOpt.m_bShowLyrics;
            commentsCheckBox.IsChecked = viewOpt.m_bShowComments;
            otherCheckBox.IsChecked = viewOpt.m_bShowOtherText;
            barNumCheckBox.IsChecked = viewOpt.m_bShowBarNumbers;
            condenseMeasureCheck.IsChecked = viewOpt.m_bCondenseMeasureWhenPossible;
            measureWidthsCombo.SelectedIndex = (int)viewOpt.m_eMeasureWidth;
            noteColorCombo.SelectedIndex = (int)viewOpt.m_eNoteColor;
            // Stored as a fraction, so 0.25 shows as 25 in the 0 to 100 box.
            timeGroupMergeBox.Value = viewOpt.m_dTimeGroupMerge * 100.0;
            beamNoteToleranceBox.Value = viewOpt.m_dBeamPosTolerance * 100.0;
            // Slider steps 0 to 15 map to scales 0.5 to 2.0 in tenths; scale 1.0 is step 5.
            drawScaleSlider.Value = (viewOpt.GetDrawScale() - 0.5) * 10.0;
            displayTriplet3.IsChecked = viewOpt.GetDisplayTriplet3();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // put dialog settings back into viewOptions
            // only change view settings if changed
            viewOpt.SetClefType(
                eaComboClef[clefTypeCombo.SelectedIndex]);
            viewOpt.SetTrebleClefCutoffPos(
                21 - splitAtPitchCombo.SelectedIndex + 35);  // low C is index 35
            viewOpt.SetShowLyrics(lyricsCheckBox.IsChecked == true);
            viewOpt.SetShowComments(commentsCheckBox.IsChecked == true);
            viewOpt.SetShowOtherText(otherCheckBox.IsChecked == true);
            viewOpt.SetShowBarNumbers(barNumCheckBox.IsChecked == true);
            viewOpt.SetCondenseMeasureWhenPossible(condenseMeasureCheck.IsChecked == true);
            viewOpt.SetMeasureWidth(
                (ViewOptions.MeasureWidth)measureWidthsCombo.SelectedIndex);
            viewOpt.SetNoteColor(
                (ViewOptions.NoteColor)noteColorCombo.SelectedIndex);
            viewOpt.SetTimeGroupMerge(
                (double)timeGroupMergeBox.Value / 100.0);
            viewOpt.SetBeamPosTolerance(
                (double)beamNoteToleranceBox.Value / 100.0);
            viewOpt.SetDrawScale(0.5 + drawScaleSlider.Value * 0.1);
            viewOpt.SetDisplayTriplet3(displayTriplet3.IsChecked == true);

            // Read by the caller after the dialog closes; it stays false on Cancel.
            applyChangesToAllTracks = applyToAllCheck.IsChecked == true;

            this.DialogResult = true;
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.LoadHelp("mm_cs114.html");
        }
    }
}
