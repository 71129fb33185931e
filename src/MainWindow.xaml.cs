using System;
using System.Diagnostics;
using System.IO;
using MahApps.Metro.Controls;

namespace RenroRel
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : MetroWindow
	{
		public MainWindow()
		{
			this.InitializeComponent();
		}

		/// <summary>
		/// The unlock check that ShutdownWin calls after UnlockWin stored the name and code. The
		/// format of a valid code is not part of this program, so no code is accepted.
		/// </summary>
		public bool CU()
		{
			return false;
		}

		/// <summary>
		/// Opens a page of the help that ships in the Help folder beside the program.
		/// </summary>
		public static void LoadHelp( string htmlPage )
		{
			string sFile = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "Help", htmlPage );
			Process.Start( new ProcessStartInfo( sFile ) { UseShellExecute = true } );
		}
	}
}
