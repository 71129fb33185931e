// Stand-in for WPF's WindowsBase, not the real library: only the two types the program's
// non-drawing code loads, so the tests (net10.0, no WPF runtime) can make a NoteSubWindow
// (its hesitation DispatcherTimer) and a KeyTranslator (its table of Key values). The timer
// never fires. Key values are compiled into the program as numbers, so no member is needed.

namespace System.Windows.Input
{
	public enum Key { None }
}

namespace System.Windows.Threading
{
	public class DispatcherTimer
	{
		public event EventHandler Tick;
		public TimeSpan Interval { get; set; }
		public void Start() { }
		public void Stop() { }
	}
}
