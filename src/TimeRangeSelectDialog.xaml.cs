/*
 * Dialog that collects a time range as a start position and a length. It takes ticks per quarter
 * as a number instead of a song, so it sets no per-bar beat limit, and the caller reads the fields
 * after ShowDialog returns true.
 */
using System.Windows;
using MahApps.Metro.Controls;

namespace RenroRel
{
	/// <summary>
	/// Interaction logic for TimeRangeSelectDialog.xaml
	/// </summary>
	public partial class TimeRangeSelectDialog : MetroWindow
	{
		public int atBars;
		public int atBeats;
		public int atTicks;
		public int amountBars;
		public int amountBeats;
		public int amountTicks;

		public TimeRangeSelectDialog( int iAtBars, int iAtBeats, int iAtTicks, int iAmountBars, int iAmountBeats, int iAmountTicks, int ticksPerQuarter )
		{
			this.InitializeComponent();
			this.atBarsBox.Value = iAtBars + 1;
			this.atBeatsBox.Value = iAtBeats + 1;
			this.atTicksBox.Value = iAtTicks;
			// Both tick boxes stop one below a quarter note, so 960 per quarter allows 0 to 959.
			this.atTicksBox.Maximum = ticksPerQuarter - 1;
			this.amountBarsBox.Value = iAmountBars;
			this.amountBeatsBox.Value = iAmountBeats;
			this.amountTicksBox.Value = iAmountTicks;
			this.amountTicksBox.Maximum = ticksPerQuarter - 1;
		}

		private void OKButton_Click( object sender, RoutedEventArgs e )
		{
			// Bar and beat come back zero-based; the three amounts are lengths and are returned as
			// entered.
			this.atBars = (int)( this.atBarsBox.Value.Value ) - 1;
			this.atBeats = (int)( this.atBeatsBox.Value.Value ) - 1;
			this.atTicks = (int)( this.atTicksBox.Value.Value );
			this.amountBars = (int)( this.amountBarsBox.Value.Value );
			this.amountBeats = (int)( this.amountBeatsBox.Value.Value );
			this.amountTicks = (int)( this.amountTicksBox.Value.Value );
			DialogResult = true;
		}
	}
}
