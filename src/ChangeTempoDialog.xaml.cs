using System.Windows;
using MahApps.Metro.Controls;

namespace RenroRel
{
	/// <summary>
	/// Interaction logic for ChangeTempoDialog.xaml
	/// </summary>
	public partial class ChangeTempoDialog : MetroWindow
	{
		public int bars;
		public int beats;
		public int ticks;
		public uint microsecondsPerBeat;
		private MSong.Song song;

		/// <summary>
		/// Bar and beat arrive zero-based and are shown one-based; the tempo is shown in beats per
		/// minute, in tenths as the tempo list shows it.
		/// </summary>
		public ChangeTempoDialog( uint uMicrosecondsPerBeat, int iBar, int iBeat, int iTick, bool bJustChange, MSong.Song sng )
		{
			// The song must be set before atBarsBox.Value is assigned, because that fires
			// atBarsBox_ValueChanged, which reads the song.
			this.song = sng;
			this.InitializeComponent();
			if ( bJustChange )
				this.Title = "Change Tempo";
			this.microsecondsPerBeat = uMicrosecondsPerBeat;
			this.atBarsBox.Value = iBar + 1;
			this.atBeatsBox.Value = iBeat + 1;
			this.atTicksBox.Value = iTick;
			this.bpmBox.Value = ( (int)( ( 60 * 10000000.0 ) / uMicrosecondsPerBeat ) ) / 10.0;
		}

		private void OKButton_Click( object sender, RoutedEventArgs e )
		{
			this.bars = (int)( this.atBarsBox.Value.Value ) - 1;
			this.beats = (int)( this.atBeatsBox.Value.Value ) - 1;
			this.ticks = (int)( this.atTicksBox.Value.Value );
			this.microsecondsPerBeat = (uint)( 60000000.0 / this.bpmBox.Value.Value );
			DialogResult = true;
		}

		/// <summary>
		/// The beats and ticks limits follow the signature at the chosen one-based bar, so that
		/// the time fits BarTimeToTicks: a 6/8 bar allows beats up to 6 and ticks below an eighth.
		/// </summary>
		private void atBarsBox_ValueChanged( object sender, RoutedPropertyChangedEventArgs<double?> e )
		{
			MSong.TimeAndKeySignature timeKeySig = null;

			if ( atBarsBox.Value != null )
			{
				this.song.GetTimeKeyAtBars( (int)atBarsBox.Value.Value - 1, out timeKeySig );
				this.atBeatsBox.Maximum = ( timeKeySig.GetNumerator() );
				this.atTicksBox.Maximum = MSong.UtilFunc.ticksperqiTOticksperbeatl( this.song.GetTicksPerQuarter(), timeKeySig.GetDenominator() ) - 1;
			}
		}
	}
}
