/*
 * Shows the shutdown choices: two buttons open a web page and close the window, one closes it with
 * a true result, and one runs the unlock dialog and reports the outcome in a message box.
 */
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;

namespace RenroRel
{
    /// <summary>
    /// Interaction logic for ShutdownWin.xaml
    /// </summary>
    public partial class ShutdownWin : MetroWindow
    {
        public ShutdownWin()
        {
            InitializeComponent();
        }

        private void reviewsButton_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute lets the shell open the address with its default handler, and
            // closing without setting DialogResult makes ShowDialog return false to the caller.
            System.Diagnostics.Process.Start( new System.Diagnostics.ProcessStartInfo( "http://www.contoso-labs.example/reviews.html" ) { UseShellExecute = true } );
            Close();
        }

        private void purchaseButton_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start( new System.Diagnostics.ProcessStartInfo( "http://www.contoso-labs.example/creditorder.html" ) { UseShellExecute = true } );
            Close();
        }

        private void exitButton_Click(object sender, RoutedEventArgs e)
        {
            // On a window shown with ShowDialog, setting DialogResult closes it and makes
            // ShowDialog return true.
            DialogResult = true;
        }

        private void unlockButton_Click(object sender, RoutedEventArgs e)
        {
            UnlockWin unlockWin = new UnlockWin();
            unlockWin.ShowInTaskbar = false;
            unlockWin.Owner = this;
            bool? unlockResult = unlockWin.ShowDialog();

            // Comparing the nullable result to true treats both false and null as a cancel.
            if ( unlockResult == true )
            {
                // The cast requires the application's main window to be a MainWindow, and the
                // boolean returned by CU alone chooses which message is shown.
                MainWindow parentWindow = (MainWindow) Application.Current.MainWindow;
                if ( parentWindow.CU( ) )
                    MessageBox.Show( this, "Unlock code accepted, thank you for supporting Music Masterworks!\n\nPlease restart.", "Contoso Labs", MessageBoxButton.OK, MessageBoxImage.Information );
                else
                    MessageBox.Show( this, "Unlock code not in correct format, contact help@contoso-labs.example", "Contoso Labs", MessageBoxButton.OK, MessageBoxImage.Information );
            }
        }
    }
}
