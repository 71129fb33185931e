using System;
using System.Collections.Generic;
using JalreLin;
using RenroRel.MSong;
using RenroRel.TrackDraw;
using RenroRel.UI;
using Xunit;
using static RenroRel.MSong.MEnums;

namespace RenroRel.Tests
{
	[Collection("PlayOnHesitation")]
	public class StaffDrawTests
	{
		//	As NoteSubWindow creates it (snap 1/16), laid out in an 800 x 300 note area
		static StaffDraw Layout(Song s, ClefEnumType eClef = ClefEnumType.TREBLE_CLEF_UP_STEM)
		{
			ViewOptions vo = new ViewOptions();
			vo.m_eClefType = eClef;
			StaffDraw o = new StaffDraw(s, new ViewFilter(), vo, (l, t, r, b, iTime, iInBar, iMsg, iType) => { }, () => 1.0 / 16);
			o.Layout(new DrawRect(0, 0, 800, 300));
			return o;
		}

		//	Notes given as time, pitch, length, ...
		static Song MakeSong(params int[] ia)
		{
			Song s = new Song();			//	4/4, 384 ticks per quarter
			for (int i = 0; i < ia.Length; i += 3)
				s.PutMessage(ia[i], new MidiMsgNote(0, 0, (byte)ia[i + 1], ia[i + 2], 100, -1, 0));
			return s;
		}

		static List<DrawItemInfo> Items(MeasureDrawInfo m)
		{
			List<DrawItemInfo> l = new List<DrawItemInfo>();
			for (int i = 0; i < m.NumTimeGroups(); i++)
				l.AddRange(m.GetTimeGroup(i));
			return l;
		}

		//	Bar i's items: N (~N tied on from the note before) or R, and the duration type
		static string Bar(StaffDraw o, int i)
		{
			string s = "";
			foreach (DrawItemInfo d in Items(o.oMeasures[i]))
				s += (d is NoteDrawItem n ? (n.GetEndTieIndex() < 0 ? "N" : "~N") + n.GetDurationType() : "R" + ((RestDrawItem)d).GetDurationType()).Replace("NDT_", "") + " ";
			return s;
		}

		[Fact]
		public void BarLaysOutDurationTypesAndFillingRests()
		{
			StaffDraw o = Layout(MakeSong(0, 72, 384, 384, 74, 192, 576, 76, 288, 864, 77, 96,
				960, 79, 128, 1088, 77, 128, 1216, 76, 128, 1536 + 384, 72, 384));
			Assert.Equal("N4 N8 N8D N16 N12 N12 N12 R8 ", Bar(o, 0));
			Assert.Equal("R4 N4 R2 ", Bar(o, 1));
			Assert.Equal(NoteDurationType.NDT_1, ((RestDrawItem)Items(o.oMeasures[2])[0]).GetDurationType());
		}

		[Fact]
		public void RestsAddUpToTheGap()
		{
			StaffDraw o = Layout(MakeSong(576, 72, 384, 1536, 72, 128, 1792, 72, 128));
			Assert.Equal("R4 R8 N4 R8 R4 ", Bar(o, 0));			//	a dotted quarter's gap takes plain rests
			Assert.Equal("N12 R12 N12 R4 R2 ", Bar(o, 1));		//	a triplet eighth's gap a triplet rest
		}

		[Fact]
		public void LengthOfNoSingleValueIsTiedOnInItsBar()
		{
			Song s = MakeSong(0, 72, 960, 1536, 72, 2688);
			s.SetTimeSig(1, 7, 8);
			StaffDraw o = Layout(s);
			Assert.Equal("N2 ~N8 R8 R4 ", Bar(o, 0));		//	five eighths
			Assert.Equal("N2D ~N8 ", Bar(o, 1));			//	a 7/8 bar,
			Assert.Equal("~N2D ~N8 ", Bar(o, 2));			//	and one tied into the next
		}

		[Fact]
		public void NoteHeldFromBeforeTheViewIsDrawnTied()
		{
			StaffDraw o = Layout(MakeSong(0, 72, 4608));
			o.LeftEdgeTime = 1536;
			o.Layout(new DrawRect(0, 0, 800, 300));
			Assert.Equal("~N1 ~N1 R1 ", Bar(o, 0) + Bar(o, 1) + Bar(o, 2));
		}

		[Fact]
		public void AccidentalsFollowKeyAndBar()
		{
			Song s = MakeSong(0, 65, 192, 384, 66, 192, 768, 66, 192, 1344, 71, 192, 1536, 66, 192);
			s.PutToTop();
			s.PutMessage(1152, new MidiMsgNote(0, 0, 70, 192, 100, -1, 0, 0, MidiMsgNote.AccidentalType.AT_FLAT));
			s.SetKeySig(0, TimeAndKeySignature.Flats.KEY_D, TimeAndKeySignature.MajorMinor.MAJOR);
			StaffDraw o = Layout(s);
			List<NoteDrawItem> l = new List<NoteDrawItem>();
			string sShown = "";
			for (int i = 0; i < 2; i++)
				foreach (DrawItemInfo d in Items(o.oMeasures[i]))
					if (d is NoteDrawItem n)
					{
						l.Add(n);
						sShown += n.GetSharpFlatDisplayType() + (o.AccidentalShown(n) ? "+ " : "- ");
					}
			Assert.Equal("SN_NATURAL+ SN_SHARP+ SN_SHARP- SN_FLAT+ SN_NATURAL+ SN_SHARP- ", sShown);
			Assert.Equal(l[4].GetNoteStaffDrawPos(), l[3].GetNoteStaffDrawPos());		//	B flat on B's line
		}

		[Fact]
		public void PitchAndStaffPositionRoundTrip()
		{
			Song s = new Song();
			s.SetKeySig(0, TimeAndKeySignature.Flats.KEY_G, TimeAndKeySignature.MajorMinor.MAJOR);
			int[] iaInG = { 43, 48, 50, 52, 54, 55, 57, 59, 60, 62, 64, 66, 67, 69, 71, 72, 79 };
			foreach (ClefEnumType e in new[] { ClefEnumType.TREBLE_CLEF_UP_STEM, ClefEnumType.BASS_CLEF_UP_STEM, ClefEnumType.GRAND_CLEF })
			{
				StaffDraw o = Layout(s, e);
				foreach (int iPitch in iaInG)
				{
					int iValue = 0;
					Assert.True(o.YToMIDIValue((int)Math.Round(o.MIDIValueToY(iPitch)), ref iValue));
					Assert.Equal(iPitch, iValue);
				}
				int iF = 0;
				o.YToMIDIValue((int)o.MIDIValueToY(65), ref iF);
				Assert.Equal(66, iF);			//	the F line is F sharp in G
				float fStep = o.MIDIValueToY(59) - o.MIDIValueToY(60);
				Assert.Equal(e == ClefEnumType.GRAND_CLEF ? 45 : 5, fStep);		//	B3 goes to the bass staff
			}
			Assert.Equal(40, Layout(s).MIDIValueToY(64) - Layout(s).MIDIValueToY(77));		//	treble E4 to F5 lines
			StaffDraw oBass = Layout(s, ClefEnumType.BASS_CLEF_UP_STEM);
			Assert.Equal(40, oBass.MIDIValueToY(43) - oBass.MIDIValueToY(57));			//	bass G2 to A3 lines
		}

		[Fact]
		public void ClickTakesItsPitchInTheKeyOfItsBar()
		{
			Song s = new Song();
			s.SetKeySig(1, TimeAndKeySignature.Flats.KEY_D, TimeAndKeySignature.MajorMinor.MAJOR);
			NoteSubWindow w = SubWindowTests.Note(s);
			w.SetTrackType(NoteSubWindow.NoteTrackType.STAFF_VIEW);
			DrawRect na = SubWindowTests.Lay(w);
			float fX = 0;
			w.drawTrack.TimeToX(1536, ref fX);
			SubWindowTests.Click(w, na.Left + fX + 1, na.Top + w.drawTrack.MIDIValueToY(77));	//	the top F line in bar 2
			Assert.Equal("1536:78:384", SubWindowTests.Msgs(s));		//	F sharp in D major
		}

		[Fact]
		public void SevenSharpAndSevenFlatKeysPlaceTheirLastAccidental()
		{
			MeasureDrawInfo m = new MeasureDrawInfo();		//	treble; position 0 is the top line
			Assert.Equal(4, m.GetKeySigStaffLinePos((TimeAndKeySignature.Flats)7));			//	B sharp on the middle line
			Assert.Equal(7, m.GetKeySigStaffLinePos((TimeAndKeySignature.Flats)(-7)));		//	F flat in the bottom space
			Assert.Equal(9, m.GetGrandClefBassLinePos((TimeAndKeySignature.Flats)(-7)));	//	F flat under the bass staff
		}

		[Fact]
		public void TimeToXAndBackAcrossMeterChange()
		{
			Song s = new Song();
			s.SetTimeSig(1, 3, 4);
			StaffDraw o = Layout(s);
			float fX = 0, fEndOfBar0 = 0;
			MidiTime oTime = new MidiTime();
			foreach (int t in new[] { 0, 100, 1535, 1536, 1536 + 700, 1536 + 1152, 1536 + 1152 + 1000 })
			{
				Assert.True(o.TimeToX(t, ref fX));
				Assert.True(o.XToTime((int)fX, ref oTime, false, 384));
				Assert.InRange(t - oTime.ticks, 0, 16);
				if (t == 1535)
					fEndOfBar0 = fX;
			}
			o.TimeToX(1536, ref fX);
			Assert.True(fX - fEndOfBar0 > 30);			//	bar 1 opens with its 3/4
			o.TimeToX(1536 + 1152 + 500, ref fX);
			o.XToTime((int)fX, ref oTime, true, 384);
			Assert.Equal(1536 + 1152 + 480, oTime.ticks);		//	snapped within the bar
		}
	}
}
