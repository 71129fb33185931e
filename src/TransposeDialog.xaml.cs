using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;

namespace RenroRel
{
    /// <summary>
    /// Options Dialog for transposing song
    /// This is the dialog used for transposing the song.
    /// </summary>
    public partial class TransposeDialog : MetroWindow
    {
        /// <summary>
        /// Signed total shift in half-steps, set only when OK is pressed; positive is up, negative
        /// is down.
        /// </summary>
        public int halfSteps;

        public TransposeDialog()
        {
            InitializeComponent();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // With octaves limited to 0–10 and half steps to 0–11, the total runs 0–131. For
            // example, 2 octaves and 3 half steps give 27, or -27 if Down is chosen.
            halfSteps = (int)(octavesBox.Value * 12 + halfStepsBox.Value);
            if (downRadio.IsChecked == true)
                halfSteps = -halfSteps;

            DialogResult = true;
        }
    }
}
