using System;
using System.Windows;
using System.Windows.Controls;

namespace RenroRel
{
    /// <summary>
    /// Interaction logic for SelectionVelocityDialog.xaml
    /// </summary>
    public partial class SelectionVelocityDialog : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// Stays -1 unless OK is pressed.
        /// </summary>
        public int newVelocity = -1;
        public bool velocityByPercent;
        public int cresendoVelocity;

        public SelectionVelocityDialog(int iStartingVelocity)
        {
            InitializeComponent();

            startVelocityTextBox.Value = iStartingVelocity;
            endVelocityTextBox.Value = iStartingVelocity;

            UpdateSliders();
        }

        /// <summary>
        /// Sliders run from 0 to 1, so each is value divided by maximum, e.g. 64/127 ≈ 0.504.
        /// </summary>
        private void UpdateSliders()
        {
            // The boxes get their XAML value 0 before the sliders exist; the sliders start at 0 too.
            if (endVelocitySlider == null) return;
            startVelocitySlider.Value = (double)startVelocityTextBox.Value / startVelocityTextBox.Maximum;
            endVelocitySlider.Value = (double)endVelocityTextBox.Value / endVelocityTextBox.Maximum;
        }
        /// <summary>
        /// Truncates, e.g. 0.5 × 127 = 63.5 gives 63, after rounding off the division's error, so
        /// that 116/200 × 200 gives 116, not 115. The resulting ValueChanged calls UpdateSliders
        /// back, and a round trip yields the same integer.
        /// </summary>
        private void UpdateFromSliders()
        {
            startVelocityTextBox.Value = (int)Math.Round(startVelocitySlider.Value*startVelocityTextBox.Maximum, 6);
            endVelocityTextBox.Value = (int)Math.Round(endVelocitySlider.Value * endVelocityTextBox.Maximum, 6);
        }

        /// <summary>
        /// The end velocity is copied only when crescendo is checked, else it is 255 (none).
        /// velocityByPercent tells the caller which unit they are in.
        /// </summary>
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            newVelocity = (int)startVelocityTextBox.Value;
            velocityByPercent = changeByPercent.IsChecked == true;
            cresendoVelocity = cresendoCheckBox.IsChecked == true ? (int)endVelocityTextBox.Value : 255;
            this.DialogResult = true;
        }

        private void cresendoCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            endVelocityTextBox.IsEnabled = true;
            endVelocitySlider.IsEnabled = true;
        }

        private void cresendoCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            endVelocityTextBox.IsEnabled = false;
            endVelocitySlider.IsEnabled = false;
        }

        /// <summary>
        /// Wired to both Checked and Unchecked, so it branches on IsChecked. It rescales between
        /// 0–127 and 0–200%, e.g. 64 gives 100% and 100% gives back 63, so a round trip can lose a
        /// step.
        /// </summary>
        private void changeByPercent_Checked(object sender, RoutedEventArgs e)
        {
            if (changeByPercent.IsChecked == true)
            {
                startVelocityTextBox.StringFormat = "{0}%";
                // Maximum is raised before Value is scaled, so results above 127 are not clamped.
                startVelocityTextBox.Maximum = 200;
                startVelocityTextBox.Value = (int)(startVelocityTextBox.Value * 200 / 127);
                endVelocityTextBox.StringFormat = "{0}%";
                endVelocityTextBox.Maximum = 200;
                endVelocityTextBox.Value = (int)(endVelocityTextBox.Value * 200 / 127);
            }
            else
            {
                // Both values are scaled before either Maximum is lowered, so a percent above 127 is
                // not clamped before it is scaled; they are set once both boxes run to 127, since a
                // change of one box rewrites the other from its slider.
                int iStartVelocity = (int)(startVelocityTextBox.Value * 127 / 200);
                int iEndVelocity = (int)(endVelocityTextBox.Value * 127 / 200);
                startVelocityTextBox.StringFormat = "N0";
                startVelocityTextBox.Maximum = 127;
                endVelocityTextBox.StringFormat = "N0";
                endVelocityTextBox.Maximum = 127;
                startVelocityTextBox.Value = iStartVelocity;
                endVelocityTextBox.Value = iEndVelocity;
            }
        }

        private void startVelocityTextBox_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            UpdateSliders();
        }

        private void endVelocityTextBox_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            UpdateSliders();
        }

        private void startVelocitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateFromSliders();
        }

        private void endVelocitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateFromSliders();
        }
    }
}
