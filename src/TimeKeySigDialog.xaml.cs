/*
 * Dialog that lists the song's time and key signature changes and lets the user add, change or
 * delete them. UpdateListBox rebuilds the list from the song each time. Every edit goes through
 * the command processor as an MC_SetTimeKeySig or MC_DeleteTimeKey command, and the list is then
 * rebuilt so it matches the song. A list index is the signature index used by the song and the
 * commands, and the first entry cannot be deleted from here.
 */
using System.Windows;
using MahApps.Metro.Controls;


namespace RenroRel
{
	/// <summary>
	/// Interaction logic for TimeKeySigDialog.xaml
	/// </summary>
	public partial class TimeKeySigDialog : MetroWindow
	{
		private MSong.Song song;		
		private MCommand.CommandProcessor cmmdProcessor;

		public TimeKeySigDialog( MSong.Song sng, MCommand.CommandProcessor cmdPr )
		{
			this.InitializeComponent();
			this.song = sng;
			this.cmmdProcessor = cmdPr;

			this.UpdateListBox();
			// Starts on the first entry, which may not be deleted.
			this.timeKeyListView.SelectedIndex = 0;
		}

		/// <summary>
		/// Clears and refills the list with one row per signature in the song's iteration order.
		/// The do/while adds the entry from FirstTimeAndKeySig before NextTimeAndKeySig is asked
		/// for more.
		/// </summary>
		private void UpdateListBox()
		{			
			this.timeKeyListView.Items.Clear();

			MSong.TimeAndKeySignature timeKeySig = null;
			this.song.FirstTimeAndKeySig( out timeKeySig );
			do
			{
				string sAtBars = "";
				string sTimeSig = "";
				string sKey = "";
				// Signatures start at a bar, so the position is always beat 1, tick 000; GetAtBar
				// 0 shows as "1:1:000".
				sAtBars = sAtBars + ( timeKeySig.GetAtBar() + 1 );
				sAtBars = sAtBars + ":1:000  ";

				sTimeSig = sTimeSig + timeKeySig.GetNumerator();
				sTimeSig = sTimeSig + "/";
				sTimeSig = sTimeSig + timeKeySig.GetDenominator();

				// Major, pentatonic and whole-step scales name the key by its major tonic. Every
				// other mode uses the relative minor tonic for the same flats or sharps count, so
				// KEY_Ef gives "Eb (3 flats)" here and "C (3 flats)" below.
				if ( timeKeySig.GetMajorMinor() == MSong.TimeAndKeySignature.MajorMinor.MAJOR || timeKeySig.GetMajorMinor() == MSong.TimeAndKeySignature.MajorMinor.PENTATONIC || timeKeySig.GetMajorMinor() == MSong.TimeAndKeySignature.MajorMinor.WHOLE_STEP )
				{
					switch ( timeKeySig.GetFlats() )
					{
						case MSong.TimeAndKeySignature.Flats.KEY_Gf:
							sKey = "Gb (6 flats)";
							break;
						case MSong.TimeAndKeySignature.Flats.KEY_Df:
							sKey = "Db (5 flats)";
							break;
						case MSong.TimeAndKeySignature.Flats.KEY_Af:
							sKey = "Ab (4 flats)";
							break;
						case MSong.TimeAndKeySignature.Flats.KEY_Ef:
							sKey = "Eb (3 flats)";
							break;
						case MSong.TimeAndKeySignature.Flats.KEY_Bf:
							sKey = "Bb (2 flats)";
							break;
						case MSong.TimeAndKeySignature.Flats.KEY_F:
							sKey = "F (1 flat)";
							break;
						case MSong.TimeAndKeySignature.Flats.KEY_C:
							sKey = "C";
							break;
						case MSong.TimeAndKeySignature.Flats.KEY_G:
							sKey = "G (1 sharp)";
							break;
						case MSong.TimeAndKeySignature.Flats.KEY_D:
							sKey = "D (2 sharps)";
							break;
						case MSong.TimeAndKeySignature.Flats.KEY_A:
							sKey = "A (3 sharps)";
							break;
						case MSong.TimeAndKeySignature.Flats.KEY_E:
							sKey = "E (4 sharps)";
							break;
						case MSong.TimeAndKeySignature.Flats.KEY_B:
							sKey = "B (5 sharps)";
							break;
						case MSong.TimeAndKeySignature.Flats.KEY_Fs:
							sKey = "F# (6 sharps)";
							break;		
					}
				}	
				else
				{
					switch ( timeKeySig.GetFlats() )
					{
						case MSong.TimeAndKeySignature.Flats.KEY_Gf:
							sKey = "Eb (6 flats)";
							break;
						case MSong.TimeAndKeySignature.Flats.KEY_Df:
							sKey = "Bb (5 flats)";
							break;
						case MSong.TimeAndKeySignature.Flats.KEY_Af:
							sKey = "F (4 flats)";
							break;
						case MSong.TimeAndKeySignature.Flats.KEY_Ef:
							sKey = "C (3 flats)";
							break;
						case MSong.TimeAndKeySignature.Flats.KEY_Bf:
							sKey = "G (2 flats)";
							break;
						case MSong.TimeAndKeySignature.Flats.KEY_F:
							sKey = "D (1 flat)";
							break;
						case MSong.TimeAndKeySignature.Flats.KEY_C:
							sKey = "A";
							break;
						case MSong.TimeAndKeySignature.Flats.KEY_G:
							sKey = "E (1 sharp)";
							break;
						case MSong.TimeAndKeySignature.Flats.KEY_D:
							sKey = "B (2 sharps)";
							break;
						case MSong.TimeAndKeySignature.Flats.KEY_A:
							sKey = "F# (3 sharps)";
							break;
						case MSong.TimeAndKeySignature.Flats.KEY_E:
							sKey = "C# (4 sharps)";
							break;
						case MSong.TimeAndKeySignature.Flats.KEY_B:
							sKey = "G# (5 sharps)";
							break;
						case MSong.TimeAndKeySignature.Flats.KEY_Fs:
							sKey = "D# (6 sharps)";
							break;		
					}
				}

				// Appends the mode name; a mode not listed here adds no suffix.
				switch ( timeKeySig.GetMajorMinor() )
				{
					case MSong.TimeAndKeySignature.MajorMinor.MAJOR:
						sKey = sKey + "  Major";
						break;
					case MSong.TimeAndKeySignature.MajorMinor.NATURAL_MINOR:
						sKey = sKey + "  Natural Minor";	
						break;
					case MSong.TimeAndKeySignature.MajorMinor.HARMONIC_MINOR:
						sKey = sKey + "  Harmonic Minor";	
						break;
					case MSong.TimeAndKeySignature.MajorMinor.PENTATONIC:
						sKey = sKey + "  Pentatonic Scale";	
						break;
					case MSong.TimeAndKeySignature.MajorMinor.WHOLE_STEP:
						sKey = sKey + "  Whole Step Scale";	
						break;
				}
				// The row index matches the signature index, which GetTimeKeyInfo and
				// MC_DeleteTimeKey take.
				this.timeKeyListView.Items.Add( new TimeKeyItem( sAtBars, sTimeSig, sKey ) );

			} while ( this.song.NextTimeAndKeySig( out timeKeySig ) );
		}

		private void timeKeyListView_SelectionChanged( object sender, System.Windows.Controls.SelectionChangedEventArgs e )
		{
			this.EnableDisableDelete();
		}

		private void EnableDisableDelete()
		{
			// Index 0 is the song's first signature and has no delete. With nothing selected (-1)
			// the button is enabled, but deleteButton_Click ignores the click.
			if ( this.timeKeyListView.SelectedIndex == 0 )
			{
				this.deleteButton.IsEnabled = false;
			}
			else
			{
				this.deleteButton.IsEnabled = true;
			}
		}

		/// <summary>
		/// Opens ChangeTimeKeyDialog filled from the selected entry, or with bar 0, 4/4 and C major
		/// when nothing is selected. bJustChange is passed through, and a change with no selection
		/// does nothing.
		/// </summary>
		private void CallSetTimeKeyDialog( bool bJustChange )
		{
			int atBars = 0;
			byte numerator = 4;
			byte denominator = 4;
			MSong.TimeAndKeySignature.Flats flats = MSong.TimeAndKeySignature.Flats.KEY_C;
			MSong.TimeAndKeySignature.MajorMinor majorMinor = MSong.TimeAndKeySignature.MajorMinor.MAJOR;

			// get time sig from selected table entry if valid index
			if ( this.timeKeyListView.SelectedIndex >= 0 )
			{
				this.song.GetTimeKeyInfo( this.timeKeyListView.SelectedIndex, out atBars, out numerator, out denominator, out flats, out majorMinor );
			}
			// otherwise take default
			else if ( bJustChange )
			{
				return;
			}

			ChangeTimeKeyDialog dlg = new ChangeTimeKeyDialog( atBars, numerator, denominator, flats, majorMinor, bJustChange );
			dlg.ShowInTaskbar = false;
			dlg.Owner = this;
			bool? result = dlg.ShowDialog();

			// Process data entered by user if dialog box is accepted
			if ( result == true )
			{
				// Add and change both issue MC_SetTimeKeySig with the dialog's values. The command
				// reports where the signature landed, and the list is rebuilt before that index is
				// selected, so the selection points at the new row.
				MC_SetTimeKeySig setTimeKeyCmd = new MC_SetTimeKeySig( this.song, dlg.atTimeBars, (byte)dlg.numerator, (byte)dlg.denominator, dlg.keySig, dlg.majorMinor );
				this.cmmdProcessor.Execute( setTimeKeyCmd );
				this.UpdateListBox();
				this.timeKeyListView.SelectedIndex = setTimeKeyCmd.iTimeKeyIndexPos;
			}
		}

		private void addButton_Click( object sender, RoutedEventArgs e )
		{
			this.CallSetTimeKeyDialog( false );
			this.EnableDisableDelete();
		}

		private void deleteButton_Click( object sender, RoutedEventArgs e )
		{
			int index = this.timeKeyListView.SelectedIndex;
			// Index 0 and no selection (-1) are skipped, which keeps the first signature.
			if ( index > 0 )
			{
				// The command removes the signature from the song, and the list is then rebuilt
				// from the song.
				this.cmmdProcessor.Execute( new MC_DeleteTimeKey( this.song, index ) );
				this.timeKeyListView.Items.RemoveAt( index );
				this.UpdateListBox();
				this.EnableDisableDelete();
			}
		}

		private void changeButton_Click( object sender, RoutedEventArgs e )
		{
			this.CallSetTimeKeyDialog( true );
			this.EnableDisableDelete();
		}

		private void OKButton_Click( object sender, RoutedEventArgs e )
		{
			this.DialogResult = true;			
		}

		private void timeKeyListView_MouseDoubleClick( object sender, System.Windows.Input.MouseButtonEventArgs e )
		{
			// Double-click edits the selected entry, the same as the Change button.
			this.changeButton_Click( sender, e );
		}

		private void HelpButton_Click( object sender, RoutedEventArgs e )
		{
			// Opens the help page for this dialog.
			MainWindow.LoadHelp( "mm_cs29.html" );
		}

	}
}
