// Stand-in for WPF's PresentationFramework, not the real library: only the file dialog types that
// SongUI.OpenSong names, so the tests (net10.0, no WPF runtime) can open a song by path. The
// dialog is never shown there.

namespace Microsoft.Win32
{
	public abstract class CommonDialog
	{
		public bool? ShowDialog() { return false; }
	}

	public abstract class FileDialog : CommonDialog
	{
		public string DefaultExt { get; set; }
		public string Filter { get; set; }
		public string FileName { get; set; }
	}

	public class OpenFileDialog : FileDialog
	{
		public bool Multiselect { get; set; }
	}
}
