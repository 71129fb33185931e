/*
 * Lists the controllers by number with their names, preselects the given one, and on OK stores the
 * selected index, which is the controller number.
 */
using System.Windows;
using MahApps.Metro.Controls;
using RenroRel.MSong;

namespace RenroRel.VST
{
    /// <summary>
    /// Chooses which controller (0 to 127) a controller view shows.
    /// </summary>
    public partial class CtrlViewSettingsDlg : MetroWindow
    {
        // Set on OK.
        public byte ucControllerSelected;

        public CtrlViewSettingsDlg(byte controllerNo)
        {
            InitializeComponent();
            for (int i = 0; i < 128; i++)
                controllerList.Items.Add(i + "  " + MEnums.saControllerName[i]);
            // Until OK, ucControllerSelected holds the number passed in, even one above 127, which
            // leaves the list with no selection.
            ucControllerSelected = controllerNo;
            controllerList.SelectedIndex = controllerNo < 128 ? controllerNo : -1;
            controllerList.ScrollIntoView(controllerList.SelectedItem);
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // With no row selected, OK leaves the dialog open.
            if (controllerList.SelectedIndex >= 0)
            {
                ucControllerSelected = (byte)controllerList.SelectedIndex;
                DialogResult = true;
            }
        }
    }
}
