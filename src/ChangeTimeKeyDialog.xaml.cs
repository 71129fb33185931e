using System.Windows;
using MahApps.Metro.Controls;

namespace RenroRel
{
	/// <summary>
	/// Interaction logic for ChangeTimeKeyDialog.xaml
	/// </summary>
	public partial class ChangeTimeKeyDialog : MetroWindow
	{
		public int atTimeBars;
		public int numerator;
		public int denominator;
		public MSong.TimeAndKeySignature.Flats keySig;
		public MSong.TimeAndKeySignature.MajorMinor majorMinor;

		/// <summary>
		/// The bar arrives zero-based and is shown one-based. A change keeps the signature at its
		/// bar, since the song updates the entry found at that bar. The key list runs from 6 flats
		/// to 6 sharps, so its index is the Flats value plus 6; the mode list is in MajorMinor order, and
		/// the denominator list holds the powers of two from 1, so its index is the power.
		/// </summary>
		public ChangeTimeKeyDialog( int iAtBars, byte ucNumerator, byte ucDenominator, MSong.TimeAndKeySignature.Flats eFlats, MSong.TimeAndKeySignature.MajorMinor eMajorMinor, bool bJustChange )
		{
			this.InitializeComponent();
			if ( bJustChange )
			{
				this.Title = "Change Time and Key Signature";
				this.atBarsBox.IsEnabled = false;
			}
			this.atBarsBox.Value = iAtBars + 1;
			this.numeratorBox.Value = ucNumerator;
			this.denominatorCombo.SelectedIndex = System.Numerics.BitOperations.Log2( ucDenominator );
			this.keyCombo.SelectedIndex = (int)eFlats + 6;
			this.majorMinorCombo.SelectedIndex = (int)eMajorMinor;
		}

		private void OKButton_Click( object sender, RoutedEventArgs e )
		{
			this.atTimeBars = (int)( this.atBarsBox.Value.Value ) - 1;
			this.numerator = (int)( this.numeratorBox.Value.Value );
			this.denominator = 1 << this.denominatorCombo.SelectedIndex;
			this.keySig = (MSong.TimeAndKeySignature.Flats)( this.keyCombo.SelectedIndex - 6 );
			this.majorMinor = (MSong.TimeAndKeySignature.MajorMinor)this.majorMinorCombo.SelectedIndex;
			DialogResult = true;
		}
	}
}
