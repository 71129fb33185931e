/*
 * Drives note and controller sub-windows directly with key commands, clicks and a draw pass, then
 * reads the song to see what changed. Args builds the positional constructor arguments: a view
 * filter showing track 0 on one channel, a command processor, loaded chords, and delegates
 * reporting a quarter-note length and a quarter snap. Note and Activator build windows from these
 * arguments. NoDraw lets Draw run for layout alone, Lay and Click drive a window as a pointer
 * would, and Msgs prints the resulting song. The PlayRange delegate logs to a static list shared
 * by every window made here.
 */
using System;
using System.Collections.Generic;
using JalreLin;
using RenroRel.GenericDraw;
using RenroRel.MCommand;
using RenroRel.MSong;
using RenroRel.UI;
using Xunit;
using K = RenroRel.UI.KeyCommand;

namespace RenroRel.Tests
{
	//	Sub-windows made as SongUI makes them (track 0, 384 ticks per quarter, new notes a quarter
	//	long, snap a quarter); the WindowsBase stand-in lets NoteSubWindow and KeyTranslator load.
	[Collection("PlayOnHesitation")]
	public class SubWindowTests
	{
		/// <summary>
		/// A device that draws nothing and gives every text a size of 10 by 10, so layout does not
		/// depend on fonts.
		/// </summary>
		class NoDraw : DeviceDraw
		{
			public override void SetRenderDevice(object o) { }
			public override object GetRenderDevice() { return null; }
			public override void DrawLine(float x1, float y1, float x2, float y2, byte r, byte g, byte b, byte a) { }
			public override void DrawRectangle(DrawRect rc, byte r, byte g, byte b, byte a) { }
			public override void DrawFilledRectangle(DrawRect rc, byte r, byte g, byte b, byte a, bool bb, byte br, byte bg, byte bbl, byte ba) { }
			public override void DrawText(string f, float s, float x, float y, float w, float h, string t, byte r, byte g, byte b, bool c) { }
			public override void TextDimensions(out float w, out float h) { w = 10; h = 10; }
			public override void DrawBitmap(string f, DrawRect rc) { }
			public override void SetClippingRegion(DrawRect rc) { }
			public override void UnsetClippingRegion() { }
		}

		/// <summary>
		/// The list is static, so every window made here adds to the same list; a test clears it
		/// before counting plays.
		/// </summary>
		static List<string> plays = new List<string>();

		/// <summary>
		/// The order must match the sub-window constructors. Item 13 is left null, and extra items
		/// follow item 14 for constructors that take more.
		/// </summary>
		static object[] Args(Song s, byte ucChannel, params object[] extra)
		{
			ViewFilter vf = new ViewFilter();
			vf.SetAllTracks(false);
			vf.SetTrackShown(0, true);
			vf.SetChannelShown(ucChannel, true);
			vf.SetInstrumentShown(0, true);
			Chords c = new Chords();
			c.ReadInChords();
			// GetNoteDuration returns 384, and GetSnapResolution returns 0.25 of a whole note, a
			// quarter.
			List<object> l = new List<object> { s, vf, new CommandProcessor(100), c,
				(SubWindow.NewNoteDuration)((i, d, t) => { }), (SubWindow.GetNoteDuration)(() => 384),
				(SubWindow.UpdateVerticalScroll)((w, d) => { }), (SubWindow.ChgTimePosForAll)((t, r) => { }),
				(SubWindow.SetPitchGuideText)(t => { }), (SubWindow.GetSnapResolution)(() => 0.25),
				(SubWindow.SetSnapResolution)(d => { }), (SubWindow.PlayRange)((a, b) => plays.Add(a.ticks + "-" + b.ticks)),
				(SubWindow.PopupMenu)((m, d) => { }), null, new GlobalEdit() };
			l.AddRange(extra);
			return l.ToArray();
		}

		internal static NoteSubWindow Note(Song s)
		{
			// Track 0 is put into the song before the window is built on it.
			s.PutTrack(0, new Instrument((byte)0));
			object[] a = Args(s, 0);
			// Items come back out of Args by index and are cast to their delegate types; item 13
			// is passed as a plain null.
			return new NoteSubWindow(s, (ViewFilter)a[1], NoteSubWindow.NoteTrackType.PIANO_ROLL_VIEW, (CommandProcessor)a[2], (Chords)a[3],
				(SubWindow.NewNoteDuration)a[4], (SubWindow.GetNoteDuration)a[5], (SubWindow.UpdateVerticalScroll)a[6], (SubWindow.ChgTimePosForAll)a[7],
				(SubWindow.SetPitchGuideText)a[8], (SubWindow.GetSnapResolution)a[9], (SubWindow.SetSnapResolution)a[10], (SubWindow.PlayRange)a[11],
				(SubWindow.PopupMenu)a[12], null, (GlobalEdit)a[14]);
		}

		//	"time:pitch:duration" of each note, or "time:controller=value"
		internal static string Msgs(Song s)
		{
			List<string> l = new List<string>();
			SongIter it = new SongIter(s, null, null);
			for (it.TimeToTop(); it.TimeNotEnd(); it.TimeNextFiltered())
				for (it.MsgToTop(); it.MsgNotEnd(); it.MsgNext())
					l.Add(it.GetCurrentTime().ticks + ":" + (it.MsgX() is MidiMsgNote n ? n.GetPitch() + ":" + n.GetDuration().ticks
						: ((MidiMsgControlChange)it.MsgX()).GetControllerNumber() + "=" + ((MidiMsgControlChange)it.MsgX()).GetControlPos()));
			return string.Join(" ", l);
		}

		static string Keys(SubWindow w, Song s, params K[] ka)
		{
			// Every key must be handled, so a command the window refuses fails the test before the
			// song is printed.
			foreach (K k in ka)
				Assert.True(w.ExecuteKeyCommand(k));
			return Msgs(s);
		}

		[Fact]
		public void NoteKeysAddAndRepitchNotes()
		{
			Song s = new Song();
			NoteSubWindow w = Note(s);
			Assert.Equal("0:60:384", Keys(w, s, K.KC_ADD_NOTE_ONTO_END));				//	59 one step up
			Assert.Equal("0:60:384 384:60:384", Keys(w, s, K.KC_ADD_NOTE_AFTER_CURRENT));
			Assert.Equal("0:60:384 384:61:384", Keys(w, s, K.KC_UP_HALF_STEP));
			Assert.Equal("0:60:384 384:60:384", Keys(w, s, K.KC_DOWN_TO_KEY));			//	C major
			Assert.Equal("0:60:384 384:72:384", Keys(w, s, K.KC_UP_OCTAVE));
			Assert.Equal("0:60:384 384:71:384", Keys(w, s, K.KC_DOWN_IN_PITCH));
			Assert.Equal("0:60:384 384:64:384", Keys(w, s, K.KC_DOWN_OCTAVE, K.KC_PITCH_E));
			Assert.Equal("0:60:384 384:57:384", Keys(w, s, K.KC_PITCH_A));
			Assert.Equal("0:60:384 384:67:384", Keys(w, s, K.KC_PITCH_G));
			Assert.Equal("0:60:384 384:67:384 384:64:384", Keys(w, s, K.KC_ADD_NOTE_AT_CURRENT_TIME));	//	65 down in key
		}

		[Fact]
		public void NoteKeysChangeLengthTimeAndSelection()
		{
			Song s = new Song();
			NoteSubWindow w = Note(s);
			Keys(w, s, K.KC_ADD_NOTE_ONTO_END);
			plays.Clear();
			// The chord adds 64 and 67 above the selected 60 and plays the range 0 to 384 once.
			Assert.Equal("0:60:384 0:64:384 0:67:384", Keys(w, s, K.KC_CHORD_CYCLE));	//	first pattern 0, 4, 7
			Assert.Equal(new[] { "0-384" }, plays);
			w = Note(s = new Song());
			Keys(w, s, K.KC_ADD_NOTE_ONTO_END, K.KC_ADD_NOTE_AFTER_CURRENT);
			Assert.Equal("0:60:384 384:60:512", Keys(w, s, K.KC_INCREASE_NOTE_DURATION));	//	1/4 to 1/3 of a whole
			Assert.Equal("0:60:384 384:60:384", Keys(w, s, K.KC_DECREASE_NOTE_DURATION));
			// Dotting makes 384 half as long again, 576, and the triplet key then takes two thirds
			// of that, back to 384.
			Assert.Equal("0:60:384 384:60:576", Keys(w, s, K.KC_DOT_SELECTED_NOTE));
			Assert.Equal("0:60:384 384:60:384", Keys(w, s, K.KC_TRIPLET_SELECTED_NOTE));
			// The move is one snap step of 384 ticks.
			Assert.Equal("0:60:384 768:60:384", Keys(w, s, K.KC_MOVE_NOTE_FORWARD));
			Assert.Equal("0:60:384 384:60:384", Keys(w, s, K.KC_MOVE_NOTE_BACKWARD));
			Assert.Equal("0:60:384", Keys(w, s, K.KC_CUT_SELECTION));
			Keys(w, s, K.KC_ADD_NOTE_AFTER_CURRENT, K.KC_ADD_NOTE_AFTER_CURRENT);
			Assert.Equal("0:60:384", Keys(w, s, K.KC_SELECT_NOTES_BACKWARD, K.KC_CLEAR_SELECTION));
			Keys(w, s, K.KC_ADD_NOTE_AFTER_CURRENT, K.KC_ADD_NOTE_AFTER_CURRENT, K.KC_BACKWARD_IN_TIME, K.KC_BACKWARD_IN_TIME);
			Assert.Equal("768:60:384", Keys(w, s, K.KC_SELECT_NOTES_FORWARD, K.KC_CLEAR_SELECTION));
		}

		[Fact]
		public void ViewSettingsSendNewNotesToTheChosenTrack()
		{
			Song s = new Song();
			NoteSubWindow w = Note(s);
			s.PutTrack(0, new Instrument((byte)0));
			// New notes are set to go to track 1, channel 1, with instrument 40.
			w.SetDefaultTrackChannelInstrument(new List<int> { 1 }, 1, new Instrument((byte)40));		//	as View Settings does
			Keys(w, s, K.KC_ADD_NOTE_ONTO_END);
			SongIter it = new SongIter(s, null, null);
			it.TimeToTop();
			it.MsgToTop();
			MidiMsgNote n = (MidiMsgNote)it.MsgX();
			Assert.Equal("1 1 40", n.GetTrack() + " " + n.GetChannel() + " " + n.GetInstrument());
			// Track 0's own defaults stay at channel 0 and instrument 0.
			Assert.Equal("0 0", s.oTracks[0].GetDefaultChannel() + " " + s.oTracks[0].GetDefaultInstrument().instrument);
		}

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
			// Each row gives key, Shift, Ctrl, Alt and the expected command, so the C key alone,
			// with Shift and with Ctrl gives three different commands.
			foreach (var r in rows)
			{
				K k = K.KC_UNKNOWN;
				Assert.True(kt.TranslateKey(r.Item1, r.Item2, r.Item3, r.Item4, ref k));
				Assert.Equal(r.Item5, k);
			}
			K kc = K.KC_UNDO;
			// Z with no modifier has no row, so the call returns false and leaves the ref value
			// unchanged.
			Assert.False(kt.TranslateKey(69, false, false, false, ref kc));
			Assert.Equal(K.KC_UNDO, kc);
		}

		//	Lays the window out at 0,0 600x200 with nothing drawn; returns its note area
		internal static DrawRect Lay(SubWindow w, SubWindow.MasterSlave ms = SubWindow.MasterSlave.NEITHER)
		{
			// The window rect is set before Draw, which lays out the note area read on return.
			w.SetWindowRect(new DrawRect(0, 0, 600, 200));
			w.Draw(new NoDraw(), true, ms, 0, 0);
			return w.subWinRectNoteArea;
		}

		internal static void Click(SubWindow w, double x, double y)
		{
			// Button 1 goes down and up at the same point, so the window sees a click without a
			// drag.
			MouseEvent me = new MouseEvent(1, true, x, y, 0);
			w.PointerDown(me);
			me.upX = x;
			me.upY = y;
			w.PointerUp(me);
		}

		[Fact]
		public void ControllerClickPutsTheValueAtItsHeight()
		{
			Song s = new Song();
			NoteSubWindow master = Note(s);
			// The controller window's filter is a copy of the master's, narrowed to control
			// changes.
			ViewFilter vf = new ViewFilter(master.GetViewFilter());
			vf.SetShowOnlyType(MidiMsg.MidiMsgType.MIDIMSG_CONTROLCHANGE);
			// Two extras follow the common arguments: 10.0 and the master note window.
			object[] a = Args(s, 0, 10.0, master);
			a[1] = vf;
			// Activator picks the ControllerSubWindow constructor that fits this argument list.
			ControllerSubWindow w = (ControllerSubWindow)Activator.CreateInstance(typeof(ControllerSubWindow), a);
			Lay(master, SubWindow.MasterSlave.MASTER);
			DrawRect na = Lay(w, SubWindow.MasterSlave.SLAVE);
			Click(w, na.Left + 45, na.Top + 1);
			Assert.Equal("384:64=127", Msgs(s));							//	sustain pedal, top of the graph
			// A click at half the note area's height maps to 63.
			Click(w, na.Left + 45, na.Top + na.Height / 2);
			Assert.Equal("384:64=63", Msgs(s));							//	replaced by the value half way up
		}
	}
}
