using System.Windows;
using MahApps.Metro.Controls;
using RenroRel.MSong;

namespace RenroRel.VST
{
    /// <summary>
    /// Enters one value of a controller, between low and high.
    /// </summary>
    public partial class ControlValDlg : MetroWindow
    {
        // Set on OK.
        public int controllerValue;

        /// <summary>
        /// A currentValue of -1 means there is no value yet; the box then starts at the
        /// controller's default value.
        /// </summary>
        public ControlValDlg(byte controllerNo, int currentValue, int low, int high)
        {
            InitializeComponent();
            controllerLabel.Content = MEnums.saControllerName[controllerNo] + ":";
            valueBox.Minimum = low;
            valueBox.Maximum = high;
            valueBox.Value = currentValue == -1 ? MEnums.iaControllerDefaultVal[controllerNo] : currentValue;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            controllerValue = (int)valueBox.Value;
            DialogResult = true;
        }
    }
}
