using RenroRel.UI;
using Xunit;
using K = RenroRel.UI.KeyCommand;

namespace RenroRel.Tests
{
	//	Sub-windows made as SongUI makes them (track 0, 384 ticks per quarter, new notes a quarter
	//	long, snap a quarter); the WindowsBase stand-in lets NoteSubWindow and KeyTranslator load.
	public class SubWindowTests
	{
		[Fact]
		public void KeyTranslatorTakesTheRowMatchingKeyAndModifiers()
		{
			KeyTranslator kt = new KeyTranslator();
			//	WPF Key values: Back 2, Left 23, Right 25, Delete 32, D1 35, A 44, C 46, I 52, S 62, Z 69; then Shift, Ctrl, Alt
			var rows = new (int, bool, bool, bool, K)[] { (46, false, false, false, K.KC_CHORD_CYCLE), (46, true, false, false, K.KC_CHORD_CYCLE_BACKWARD),
				(46, false, true, false, K.KC_COPY_SELECTION), (44, true, false, false, K.KC_ADD_NOTE_AFTER_CURRENT), (52, false, false, true, K.KC_INVERT_CHORD_UP),
				(52, false, true, false, K.KC_INVERT_CHORD_DOWN), (23, false, true, false, K.KC_MOVE_NOTE_BACKWARD), (25, true, false, false, K.KC_SELECT_NOTES_FORWARD),
				(35, false, false, false, K.KC_PITCH_A), (2, true, false, true, K.KC_REDO), (62, false, true, false, K.KC_SAVE), (62, true, false, false, K.KC_STOP_PLAYING),
				(32, true, false, false, K.KC_CUT_SELECTION) };
			foreach (var r in rows)
			{
				K k = K.KC_UNKNOWN;
				Assert.True(kt.TranslateKey(r.Item1, r.Item2, r.Item3, r.Item4, ref k));
				Assert.Equal(r.Item5, k);
			}
			K kc = K.KC_UNDO;
			Assert.False(kt.TranslateKey(69, false, false, false, ref kc));
			Assert.Equal(K.KC_UNDO, kc);
		}
	}
}
