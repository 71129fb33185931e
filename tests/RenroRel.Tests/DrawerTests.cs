using System.Collections.Generic;
using JalreLin;
using RenroRel.GenericDraw;
using RenroRel.MSong;
using RenroRel.TrackDraw;
using Xunit;

namespace RenroRel.Tests
{
	public class DrawerTests
	{
		//	Records lines (with the clip in force) and bitmaps; draws nothing
		class RecDraw : DeviceDraw
		{
			public List<DrawRect> clips = new List<DrawRect>();
			public List<float[]> lines = new List<float[]>();		//	x1, y1, x2, y2, clip right
			public List<string> bitmaps = new List<string>();
			public override void SetRenderDevice(object o) { }
			public override object GetRenderDevice() { return null; }
			public override void DrawLine(float x1, float y1, float x2, float y2, byte r, byte g, byte b, byte a)
			{ lines.Add(new[] { x1, y1, x2, y2, clips.Count > 0 ? clips[clips.Count - 1].Right : -1 }); }
			public override void DrawRectangle(DrawRect rc, byte r, byte g, byte b, byte a) { }
			public override void DrawFilledRectangle(DrawRect rc, byte r, byte g, byte b, byte a, bool bb, byte br, byte bg, byte bbl, byte ba) { }
			public override void DrawText(string f, float s, float x, float y, float w, float h, string t, byte r, byte g, byte b, bool c) { }
			public override void TextDimensions(out float w, out float h) { w = 10; h = 10; }
			public override void DrawBitmap(string f, DrawRect rc) { bitmaps.Add(f + "@" + rc.Top); }
			public override void SetClippingRegion(DrawRect rc) { clips.Add(rc); }
			public override void UnsetClippingRegion() { clips.RemoveAt(clips.Count - 1); }
		}

		//	Notes on channel 9, given as time, pitch, duration, ...
		static Song MakeSong(params int[] ia)
		{
			Song s = new Song();
			for (int i = 0; i < ia.Length; i += 3)
				s.PutMessage(ia[i], new MidiMsgNote(9, 0, (byte)ia[i + 1], ia[i + 2], 100, -1, 0));
			return s;
		}

		//	Draws d as SubWindow.Draw does; returns the note area and the notified item rects
		static DrawRect DrawIt(BaseTrackDraw d, RecDraw dev, List<DrawRect> items, DrawRect rc, BaseTrackDraw.MasterSlave ms = BaseTrackDraw.MasterSlave.NEITHER)
		{
			DrawRect noteArea = new DrawRect();
			items.Clear();
			d.Draw(dev, ref rc, ref noteArea, false, ms, null, new Instrument(0));
			return noteArea;
		}

		[Fact]
		public void PianoRollNotesMapBackToTheirTimeAndPitch()
		{
			//	384 ticks per quarter, 30 px per quarter, 4/4: a bar is 120 px
			Song s = MakeSong(0, 60, 384, 768, 64, 192, 1536, 67, 96);
			List<DrawRect> items = new List<DrawRect>();
			List<int> times = new List<int>();
			PianoRollDraw d = new PianoRollDraw(s, new ViewFilter(), new ViewOptions(),
				(l, t, r, b, iTime, iInBar, iPos, iType) => { items.Add(new DrawRect(l, t, r - l, b - t)); times.Add(iTime); }, () => 0.25);
			DrawRect na = DrawIt(d, new RecDraw(), items, new DrawRect(0, 0, 600, 400));
			Assert.Equal(88 + 200, na.Left);					//	frame and panel, then the keys
			Assert.Equal(new[] { 0, 768, 1536 }, times);
			int[] pitches = { 60, 64, 67 };
			for (int i = 0; i < 3; i++)
			{
				float x = 0;
				Assert.True(d.TimeToX(times[i], ref x));
				Assert.Equal(na.Left + x + 1, items[i].Left);
				MidiTime t = new MidiTime();
				Assert.True(d.XToTime((int)(items[i].Left - na.Left), ref t, true, 384));
				Assert.Equal(times[i], t.ticks);
				int p = 0;
				Assert.True(d.YToMIDIValue((int)(items[i].Top - na.Top) + 10, ref p));
				Assert.Equal(pitches[i], p);
			}
			Assert.Equal(30f * 192 / 384 - 1, items[1].Width);		//	the duration less 1 px

			//	every pitch at time 0, told by its duration: at every scroll position (a C top row at
			//	0.5) the middle of each whole note rectangle maps back to its pitch
			List<int> durs = new List<int>();
			s = new Song();
			for (int p = 0; p < 128; p++)
				s.PutMessage(0, new MidiMsgNote(9, 0, (byte)p, p + 1, 100, -1, 0));
			d = new PianoRollDraw(s, new ViewFilter(), new ViewOptions(),
				(l, t, r, b, iTime, iInBar, iPos, iType) => { items.Add(new DrawRect(l, t, r - l, b - t)); durs.Add(iType); }, () => 0.25);
			for (int i = 0; i <= 96; i++)
			{
				d.SetVertScrollPos(i / 96.0);
				durs.Clear();
				na = DrawIt(d, new RecDraw(), items, new DrawRect(0, 0, 600, 400));
				for (int j = 0; j < items.Count; j++)
				{
					int p = -1;
					if (items[j].Height == 28 && d.YToMIDIValue((int)(items[j].Top - na.Top) + 14, ref p))
						Assert.Equal(durs[j] - 1, p);
				}
			}
		}

		[Fact]
		public void ApplyToAllPassesOnlyTheLatestChanges()
		{
			//	as the options dialog does: flags cleared, its settings made, then Apply to all
			Song s = new Song();
			s.PutTrack(0, new Instrument(0));
			s.PutTrack(1, new Instrument(0));
			ViewOptions vo = s.GetTrackViewOptions(0), vo1 = s.GetTrackViewOptions(1);
			vo.ResetChangedFlags();
			vo.SetDrawScale(1.5);
			vo.SetDisplayTriplet3(false);
			s.SetAllTrackViewOptions(vo);
			vo1.SetDrawScale(1);									//	track 1 on its own
			vo1.SetDisplayTriplet3(true);
			vo.ResetChangedFlags();
			vo.SetShowLyrics(false);								//	the only change this time
			s.SetAllTrackViewOptions(vo);
			Assert.Equal(1, vo1.GetDrawScale());
			Assert.True(vo1.GetDisplayTriplet3());
		}

		[Fact]
		public void SavedOptionsReadBackUnderACommaCulture()
		{
			System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.CurrentCulture;
			System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
			ViewOptions vo = new ViewOptions(), vo2 = new ViewOptions();
			vo.SetBeamPosTolerance(.05);
			vo.SetDrawScale(1.5);
			vo.SetDisplayTriplet3(false);
			vo2.SetV7Settings(vo.GetV7Settings());
			System.Globalization.CultureInfo.CurrentCulture = ci;
			Assert.Equal(.05, vo2.GetBeamPosTolerance());
			Assert.Equal(1.5, vo2.GetDrawScale());
			Assert.False(vo2.GetDisplayTriplet3());
		}

		[Fact]
		public void DrumRowsIconsAndGridFollowTheDrumList()
		{
			//	Pitch 30 has no icon; the others keep their own rows. 35 is in use, so the drum to add is 255.
			Song s = MakeSong(1536 + 384, 30, 96, 1536 + 768, 38, 96, 1536 + 1152, 35, 96);
			List<DrawRect> items = new List<DrawRect>();
			DrumDraw d = new DrumDraw(s, new ViewFilter(), new ViewOptions(),
				(l, t, r, b, iTime, iInBar, iPos, iType) => items.Add(new DrawRect(l, t, r - l, b - t)), () => 0.25);
			d.LeftEdgeTime = 1536;									//	bar 2
			RecDraw dev = new RecDraw();
			DrawRect na = DrawIt(d, dev, items, new DrawRect(0, 0, 600, 300));
			//	no instrument icon, then rows 30, 35, 38, 255 from y 5 + 16, 32 px each
			Assert.Equal(new[] { "@5", "@21", "drum.png@53", "drum.png@85", "AddDrum.png@117" }, dev.bitmaps);
			byte[] hits = { 30, 38, 35 };
			int[] times = { 1536 + 384, 1536 + 768, 1536 + 1152 };
			for (int i = 0; i < 3; i++)
			{
				int p = 0;
				Assert.True(d.YToMIDIValue((int)(items[i].Top + items[i].Height / 2), ref p));
				Assert.Equal(hits[i], p);
				MidiTime t = new MidiTime();
				Assert.True(d.XToTime((int)(items[i].Left - na.Left), ref t, true, 384));
				Assert.Equal(times[i], t.ticks);
			}
			//	bar lines every 120 px below the 16 px buffer; the grid is clipped to the note area
			Assert.Contains(dev.lines, l => l[0] == na.Left + 120 && l[1] == na.Top + 16);
			Assert.All(dev.lines.FindAll(l => l[0] > na.Left + 80), l => Assert.Equal(na.Right, l[4]));
		}

		[Fact]
		public void DrumSnapGridAndLastVisibleTimeFollowTheMeter()
		{
			//	3/4 to bar 6, then 4/4: a bar is 90 px, a quarter snap cell 30 px
			Song s = MakeSong(384, 38, 96);
			s.SetTimeSig(0, 3, 4);
			s.SetTimeSig(6, 4, 4);
			List<DrawRect> items = new List<DrawRect>();
			DrumDraw d = new DrumDraw(s, new ViewFilter(), new ViewOptions(),
				(l, t, r, b, iTime, iInBar, iPos, iType) => items.Add(new DrawRect(l, t, r - l, b - t)), () => 0.25);
			RecDraw dev = new RecDraw();
			DrawRect na = DrawIt(d, dev, items, new DrawRect(0, 0, 600, 300));
			Assert.Equal(30 - 1, items[0].Width);
			Assert.Contains(dev.lines, l => l[0] == na.Left + 60 && l[1] == na.Top + 16);
			int p = 0;												//	the drum to add, 35, is the first row
			Assert.True(d.YToMIDIValue((int)(items[0].Top + items[0].Height / 2), ref p));
			Assert.Equal(38, p);
			//	six 3/4 bars fill the 507 px; the 4/4 after them is not seen
			Assert.Equal(6 * 1152, d.LastVisibleTime);
			WaveDraw w = new WaveDraw(s, new ViewFilter(), new ViewOptions(), null, () => 0.25, new Dictionary<string, DrawWave.IWaveform>());
			DrawIt(w, dev, items, new DrawRect(0, 0, 600, 300));
			Assert.Equal(6 * 1152, w.LastVisibleTime);
			PianoRollDraw pr = new PianoRollDraw(s, new ViewFilter(), new ViewOptions(), (l, t, r, b, iTime, iInBar, iPos, iType) => { }, () => 0.25);
			DrawIt(pr, dev, items, new DrawRect(0, 0, 800, 300));	//	its keys take 200 px more
			Assert.Equal(6 * 1152, pr.LastVisibleTime);
		}

		[Fact]
		public void ControllerValuesMapToTheGraphAndBack()
		{
			Song s = MakeSong(0, 60, 384);
			List<DrawRect> items = new List<DrawRect>();
			BaseTrackDraw.NotePosNotify npn = (l, t, r, b, iTime, iInBar, iPos, iType) => { };
			PianoRollDraw master = new PianoRollDraw(s, new ViewFilter(), new ViewOptions(), npn, () => 0.25);
			RecDraw dev = new RecDraw();
			DrawIt(master, dev, items, new DrawRect(0, 0, 600, 300), BaseTrackDraw.MasterSlave.MASTER);
			ControllerDraw c = new ControllerDraw(s, new ViewFilter(), new ViewOptions(), npn, () => 0.25, master.XToTime, master.TimeToX);
			Assert.Equal(64, c.ucControllerViewed);				//	no control change in the song
			//	a slave gives up 1 + 5 px, the graph 5 px each end: 143 - 16 = 127 px
			DrawIt(c, dev, items, new DrawRect(0, 300, 600, 143), BaseTrackDraw.MasterSlave.SLAVE);
			Assert.Equal(301 + 5, c.MIDIValueToY(127));
			Assert.Equal(301 + 137 - 5, c.MIDIValueToY(0));
			foreach (int v in new[] { 0, 1, 63, 126, 127 })
			{
				int iValue = -1;
				Assert.True(c.YToMIDIValue((int)c.MIDIValueToY(v), ref iValue));
				Assert.Equal(v, iValue);
			}
		}
	}
}
