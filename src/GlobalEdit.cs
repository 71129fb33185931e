/*
 * Holds one shared song fragment as a cut/copy clipboard, null until SetClipboard is called.
 */
namespace RenroRel
{
	public class GlobalEdit
	{
		public MSong.Song pClipboardCut;

		public GlobalEdit()
		{
			this.pClipboardCut = null;
		}

		public void SetClipboard( MSong.Song p )
		{
			this.pClipboardCut = p;			
		}

		public MSong.Song GetClipboard()
		{			
			return this.pClipboardCut;
		}
	}
}
