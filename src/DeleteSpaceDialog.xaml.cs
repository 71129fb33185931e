/*
 * Dialog that collects a start position (bar, beat, tick) and a length (bars, beats, ticks) for
 * deleting space from the song. The caller passes zero-based values in and reads the public fields
 * back after ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;

namespace RenroRel
{
	/// <summary>
	/// Interaction logic for DeleteSpaceDialog.xaml
	/// </summary>
	public partial class DeleteSpaceDialog : MetroWindow
	{
		public int atBars;
		public int atBeats;
		public int atTicks;
		public int amountBars;
		public int amountBeats;
		public int amountTicks;
		private MSong.Song song;

		public DeleteSpaceDialog( int iAtBars, int iAtBeats, int iAtTicks, int iAmountBars, int iAmountBeats, int iAmountTicks, MSong.Song sng )
		{
			// Stored before any box is filled, since atBarsBox_ValueChanged reads song.
			this.song = sng;
			this.InitializeComponent();
			this.atBarsBox.Value = iAtBars + 1;
			this.atBeatsBox.Value = iAtBeats + 1;
			this.atTicksBox.Value = iAtTicks;
			// Ticks stay below one quarter note, so 480 ticks per quarter caps the box at 479.
			this.atTicksBox.Maximum = this.song.GetTicksPerQuarter() - 1;
			this.amountBarsBox.Value = iAmountBars;
			this.amountBeatsBox.Value = iAmountBeats;
			this.amountTicksBox.Value = iAmountTicks;
			this.amountTicksBox.Maximum = this.song.GetTicksPerQuarter() - 1;
		}

		private void OKButton_Click( object sender, RoutedEventArgs e )
		{
			// Converts the one-based bar and beat back to zero-based; the amounts are lengths and
			// are not shifted.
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
				// Limits the beat box to the numerator of the time signature in force at that bar,
				// so a 3/4 bar allows beats 1 to 3.
				this.song.GetTimeKeyAtBars( (int)atBarsBox.Value.Value - 1, out timeKeySig );
				this.atBeatsBox.Maximum = ( timeKeySig.GetNumerator() );
			}
		}
	}
}
