/*
 * Lets the user pick a snap resolution from a fixed list and toggle snap guidelines. The
 * constructor maps the incoming fraction to a list entry, and OK maps the chosen entry back to an
 * exact fraction in the public fields, so a value not in the list comes back rounded to an entry.
 * The caller reads the public fields after ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;

namespace RenroRel
{
    /// <summary>
    /// Interaction logic for SnapToDialog.xaml
    /// </summary>
    public partial class SnapToDialog : Window
    {
        /// <summary>
        /// The members' order must match the item order of the snapResolutions list, because the
        /// selected index and the enum value are cast into each other.
        /// </summary>
        public enum SnapResolution : int
        {
            SNAP_3 = 0,
            SNAP_4,
            SNAP_6,
            SNAP_8,
            SNAP_12,
            SNAP_16,
            SNAP_24,
            SNAP_32,
            SNAP_64,
            SNAP_128,
            SNAP_FINE_DETAIL
        };

        public SnapResolution eSnapResolution;
        public double dSnapResolution;
        public bool bShowSnapGuidelines;

        /// <summary>
        /// The parameters share the names of two fields, so those fields are not set here and keep
        /// their defaults until OK assigns them.
        /// </summary>
        public SnapToDialog( double dSnapResolution, bool bShowSnapGuidelines )
        {
            InitializeComponent( );

            // Picks the first threshold the value reaches, which is the coarsest entry whose
            // fraction does not exceed it: 0.2 fails 1/3 and 1/4 but meets 1/6, giving SNAP_6,
            // while 0.5 gives SNAP_3. A value below 1/512 meets none and leaves the field at its
            // default 0, which is SNAP_3.
            if ( dSnapResolution >= 1.0/3.0 )
                eSnapResolution = SnapResolution.SNAP_3;
            else if ( dSnapResolution >= 1.0/4.0 )
                eSnapResolution = SnapResolution.SNAP_4;
            else if ( dSnapResolution >= 1.0/6.0 )
                eSnapResolution = SnapResolution.SNAP_6;
            else if ( dSnapResolution >= 1.0/8.0 )
                eSnapResolution = SnapResolution.SNAP_8;
            else if ( dSnapResolution >= 1.0/12.0 )
                eSnapResolution = SnapResolution.SNAP_12;
            else if ( dSnapResolution >= 1.0/16.0 )
                eSnapResolution = SnapResolution.SNAP_16;
            else if ( dSnapResolution >= 1.0/24.0 )
                eSnapResolution = SnapResolution.SNAP_24;
            else if ( dSnapResolution >= 1.0/32.0 )
                eSnapResolution = SnapResolution.SNAP_32;
            else if ( dSnapResolution >= 1.0/64.0 )
                eSnapResolution = SnapResolution.SNAP_64;
            else if ( dSnapResolution >= 1.0/128.0 )
                eSnapResolution = SnapResolution.SNAP_128;
            else if ( dSnapResolution >= 1.0/512.0 )
                eSnapResolution = SnapResolution.SNAP_FINE_DETAIL;
            
            snapResolutions.SelectedIndex = (int)eSnapResolution;
            showGuidelinesCheckBox.IsChecked = bShowSnapGuidelines;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            eSnapResolution = (SnapResolution)snapResolutions.SelectedIndex;

            switch ( eSnapResolution )
            {
                case SnapResolution.SNAP_3:
                    dSnapResolution = 1.0/3.0;
                    break;
                case SnapResolution.SNAP_4:
                    dSnapResolution = 1.0/4.0;
                    break;
                case SnapResolution.SNAP_6:
                    dSnapResolution = 1.0/6.0;
                    break;
                case SnapResolution.SNAP_8:
                    dSnapResolution = 1.0/8.0;
                    break;
                case SnapResolution.SNAP_12:
                    dSnapResolution = 1.0/12.0;
                    break;
                case SnapResolution.SNAP_16:
                    dSnapResolution = 1.0/16.0;
                    break;
                case SnapResolution.SNAP_24:
                    dSnapResolution = 1.0/24.0;
                    break;
                case SnapResolution.SNAP_32:
                    dSnapResolution = 1.0/32.0;
                    break;
                case SnapResolution.SNAP_64:
                    dSnapResolution = 1.0/64.0;
                    break;
                case SnapResolution.SNAP_128:
                    dSnapResolution = 1.0/128.0;
                    break;
                // SNAP_FINE_DETAIL covers inputs from 1/512 up to just below 1/128, but it is
                // always written back as 1/256.
                case SnapResolution.SNAP_FINE_DETAIL:
                    dSnapResolution = 1.0/256.0;
                    break;
            }

            // A null IsChecked counts as false.
            bShowSnapGuidelines = showGuidelinesCheckBox.IsChecked == true;

            DialogResult = true;
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.LoadHelp("mm_snapto.html");
        }
    }
}
