/*
 * Dialog that asks for a bar to jump to; after ShowDialog returns true the caller reads bar.
 */
using System.Windows;
using MahApps.Metro.Controls;

namespace RenroRel
{
	/// <summary>
	/// Interaction logic for GoToBarDialog.xaml
	/// </summary>
	public partial class GoToBarDialog : MetroWindow
	{
        public int bar;
        public int totalBars;
    
		public GoToBarDialog( int iCurrentBar, int iTotalBars )
		{
			this.InitializeComponent();
			this.bar = iCurrentBar;
            this.totalBars = iTotalBars;
			this.barBox.Value = iCurrentBar;
		}

		private void OKButton_Click( object sender, RoutedEventArgs e )
		{
			// The box holds a one-based bar number, and bar is returned zero-based, so 1 becomes
			// 0.
			this.bar = (int)( this.barBox.Value.Value ) - 1;
			this.DialogResult = true;
		}
	}
}
