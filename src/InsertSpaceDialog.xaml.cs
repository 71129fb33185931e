/*
 * Dialog that collects a start position and a length of space to insert into the song. It uses the
 * same fields and the same one-based bar and beat display as the delete dialog, and the caller
 * reads the public fields after ShowDialog returns true.
 */
using System.Windows;
using MahApps.Metro.Controls;

namespace RenroRel
{
	/// <summary>
	/// Interaction logic for InsertSpaceDialog.xaml
	/// </summary>
	public partial class InsertSpaceDialog : MetroWindow
	{
		public int atBars;
		public int atBeats;
		public int atTicks;
		public int amountBars;
		public int amountBeats;
		public int amountTicks;
		private MSong.Song song;
   
		public InsertSpaceDialog( int iAtBars, int iAtBeats, int iAtTicks, int iAmountBars, int iAmountBeats, int iAmountTicks, MSong.Song sng )
		{
			this.song = sng;
			this.InitializeComponent();
			// Bar and beat are shown one-based, so zero-based bar 0, beat 2 shows as 1 and 3.
			this.atBarsBox.Value = iAtBars + 1;
			this.atBeatsBox.Value = iAtBeats + 1;
			this.atTicksBox.Value = iAtTicks;
			this.amountBarsBox.Value = iAmountBars;
			this.amountBeatsBox.Value = iAmountBeats;
			this.amountTicksBox.Value = iAmountTicks;
		}

		private void OKButton_Click( object sender, RoutedEventArgs e )
		{
			this.atBars = (int)( this.atBarsBox.Value.Value ) - 1;
			this.atBeats = (int)( this.atBeatsBox.Value.Value ) - 1;
			this.atTicks = (int)( this.atTicksBox.Value.Value );
			this.amountBars = (int)( this.amountBarsBox.Value.Value );
			this.amountBeats = (int)( this.amountBeatsBox.Value.Value );
			this.amountTicks = (int)( this.amountTicksBox.Value.Value );
			DialogResult = true;
		}

		private void atBarsBox_ValueChanged( object sender, RoutedPropertyChangedEventArgs<double?> e )
		{
			MSong.TimeAndKeySignature timeKeySig = null;

			if ( atBarsBox.Value != null )
			{
				// Caps the beat box at the numerator of the time signature in effect at the chosen
				// bar.
				this.song.GetTimeKeyAtBars( (int)atBarsBox.Value.Value - 1, out timeKeySig );
				this.atBeatsBox.Maximum = ( timeKeySig.GetNumerator() );
			}
		}
	}
}
