using System.Collections.Generic;
using RenroRel.MCommand;
using RenroRel.MSong;
using Xunit;

namespace RenroRel.Tests
{
	public class CommandTests
	{
		static MidiMsgNote Note(int iPitch, ushort uTrack = 0) { return new MidiMsgNote(0, uTrack, (byte)iPitch, 240, 100, -1, 0); }

		//	Notes 240 ticks long, velocity 100, on track 0, channel 0 (instrument 0), given as time, pitch, time, pitch, ...
		static Song MakeSong(params int[] ia)
		{
			Song s = new Song();
			s.PutTrack(0, new Instrument(0));
			for (int i = 0; i < ia.Length; i += 2)
				s.PutMessage(ia[i], Note(ia[i + 1]));
			return s;
		}

		static Song Song4() { return MakeSong(0, 60, 480, 62, 960, 64, 1440, 65); }

		//	"time:pitch/duration/velocity" (track 1 as t1), lyrics as text, then tempos, signatures and the track count
		static string Snap(Song s)
		{
			List<string> l = new List<string>();
			SongIter it = new SongIter(s, null, null);
			for (it.TimeToTop(); it.TimeNotEnd(); it.TimeNext())
				for (it.MsgToTop(); it.MsgNotEnd(); it.MsgNext())
					l.Add(it.GetCurrentTime().ticks + ":" + (it.MsgX() is MidiMsgNote n ? (n.GetTrack() > 0 ? "t1/" : "") + n.GetPitch() + "/" + n.GetDuration().ticks + "/" + n.GetVelocity() : ((MidiMsgText)it.MsgX()).GetText()));
			foreach (SongTempo t in s.oTempos)
				l.Add("T" + t.GetAtTime().ticks + "=" + t.GetTempo());
			foreach (TimeAndKeySignature k in s.oTimeAndKeySigs)
				l.Add("S" + k.GetAtBar() + "=" + k.GetNumerator() + "/" + k.GetDenominator() + "k" + (int)k.GetFlats());
			return string.Join(" ", l) + " n" + s.NumActiveTracks();
		}

		//	The selection as a sub window holds it: on the first message at the time
		static SongIter Sel(Song s, int iTime)
		{
			SongIter it = new SongIter(s, new ViewFilter(), null, true);
			it.GoToClosestTimeAfter(iTime);
			it.MsgToTop();
			return it;
		}

		//	Execute gives sAfter; for undoable commands undo gives the song as before, and redo then undo again
		static void Check(Song s, CPCommand c, string sAfter)
		{
			CommandProcessor cp = new CommandProcessor(10);
			string sBefore = Snap(s);
			cp.Execute(c);
			Assert.Equal(sAfter, Snap(s));
			Assert.Equal(1, cp.NumCommandsExecuted());
			if (!c.CanUndo())
				return;
			cp.Undo();
			Assert.Equal(sBefore, Snap(s));
			cp.Redo();
			Assert.Equal(sAfter, Snap(s));
			cp.Undo();
			Assert.Equal(sBefore, Snap(s));
		}

		const string TS = " T0=500000 S0=4/4k0 n1";

		[Fact]
		public void PutInsertAddDeleteAndMoveANote()
		{
			Song s = Song4();
			Check(s, new MC_PutMsgAtTime(Sel(s, 0), 720, Note(67)), "0:60/240/100 480:62/240/100 720:67/240/100 960:64/240/100 1440:65/240/100" + TS);
			//	Undo takes out the note put, not an equal pitch of another length
			Check(s, new MC_PutMsgAtTime(Sel(s, 0), 480, new MidiMsgNote(0, 0, 62, 120, 100, -1, 0)), "0:60/240/100 480:62/240/100 480:62/120/100 960:64/240/100 1440:65/240/100" + TS);
			Check(s, new MC_InsertMsg(Sel(s, 480), Note(67), 240), "0:60/240/100 480:67/240/100 720:62/240/100 1200:64/240/100 1680:65/240/100" + TS);
			Check(s, new MC_AddMultipleMsg(Sel(s, 480), Note(66)), "0:60/240/100 480:62/240/100 480:66/240/100 960:64/240/100 1440:65/240/100" + TS);
			Check(s, new MC_DeleteMsg(Sel(s, 480)), "0:60/240/100 720:64/240/100 1200:65/240/100" + TS);
			Check(s, new MC_ClearMsg(Sel(s, 480)), "0:60/240/100 960:64/240/100 1440:65/240/100" + TS);
			Check(s, new MC_MoveMsg(Sel(s, 480), 120, false), "0:60/240/100 600:62/240/100 960:64/240/100 1440:65/240/100" + TS);
			//	A move before time 0 is refused, and its undo leaves the note too
			Check(s, new MC_MoveMsg(Sel(s, 0), -120, false), "0:60/240/100 480:62/240/100 960:64/240/100 1440:65/240/100" + TS);
			//	A deleted note closes no more time than its own length
			s = MakeSong(0, 60, 960, 62);
			((MidiMsgNote)Sel(s, 960).MsgX()).ChangeDuration(480);
			Check(s, new MC_DeleteMsg(Sel(s, 0)), "720:62/480/100" + TS);
			//	Undo of a delete gives back the time it closed before a message the filter hides
			s = MakeSong(0, 60);
			s.PutMessage(960, new MidiMsgText(0, MidiMsgText.TextType.TT_LYRIC, "la"));
			SongIter it = Sel(s, 0);
			it.GetViewFilter().SetShowOnlyType(MidiMsg.MidiMsgType.MIDIMSG_NOTE);
			Check(s, new MC_DeleteMsg(it), "720:la" + TS);
			//	A lyric put through the widened filter, as Add Lyric does: undo takes it out, redo puts back one
			CommandProcessor cp = new CommandProcessor(10);
			it.GetViewFilter().SetTempShowType(MidiMsg.MidiMsgType.MIDIMSG_UNDEFINED, -1);
			cp.Execute(new MC_PutMsgAtTime(it, 480, new MidiMsgText(0, MidiMsgText.TextType.TT_LYRIC, "lo")));
			it.GetViewFilter().RestoreShowType();
			cp.Undo();
			Assert.Equal("0:60/240/100 960:la" + TS, Snap(s));
			cp.Redo();
			Assert.Equal("0:60/240/100 480:lo 960:la" + TS, Snap(s));
		}

		[Fact]
		public void PitchDrumPitchPropertiesAndLyric()
		{
			Song s = Song4();
			Check(s, new MC_ChangePitch(Sel(s, 480), 62, 63, null), "0:60/240/100 480:63/240/100 960:64/240/100 1440:65/240/100" + TS);
			Check(s, new MC_NoteProperties(Sel(s, 480), 50, 120, 0, MidiMsgNote.AccidentalType.AT_SHARP, null), "0:60/240/100 480:62/120/50 960:64/240/100 1440:65/240/100" + TS);
			Check(s, new MC_ChangeDrumPitch(s, null, 60, 62), "0:62/240/100 480:62/240/100 960:64/240/100 1440:65/240/100" + TS);
			MidiMsgText oLyric = new MidiMsgText(0, MidiMsgText.TextType.TT_LYRIC, "la");
			s.PutMessage(960, oLyric);
			Check(s, new MC_ChangeLyric(oLyric, "lo"), "0:60/240/100 480:62/240/100 960:64/240/100 960:lo 1440:65/240/100" + TS);
		}

		[Fact]
		public void ChordCycleInvertAndAnchor()
		{
			Chords oChords = new Chords();
			oChords.ReadInChords();
			Song s = MakeSong(0, 60, 480, 62);
			Check(s, new MC_ChordIter(Sel(s, 480), 1, oChords), "0:60/240/100 480:62/240/100 480:66/240/100 480:69/240/100" + TS);
			Check(s, new MC_ChordAnchor(Sel(s, 480), 7), "0:60/240/100 480:62/240/100 480:69/240/100" + TS);
			//	Undo keeps the notes of other tracks at that time
			s.PutMessage(480, Note(50, 1));
			Check(s, new MC_ChordIter(Sel(s, 480), 1, oChords), "0:60/240/100 480:t1/50/240/100 480:62/240/100 480:66/240/100 480:69/240/100" + TS);
			s = MakeSong(0, 60, 0, 64, 0, 67);
			Check(s, new MC_ChordInvertUp(Sel(s, 0)), "0:72/240/100 0:64/240/100 0:67/240/100" + TS);
			Check(s, new MC_ChordInvertDown(Sel(s, 0)), "0:60/240/100 0:64/240/100 0:55/240/100" + TS);
			//	Undo puts the selection back on its note, not on the lyric the notes moved past
			s = MakeSong(0, 60);
			s.PutMessage(0, new MidiMsgText(0, MidiMsgText.TextType.TT_LYRIC, "la"));
			SongIter it = Sel(s, 0);
			CommandProcessor cp = new CommandProcessor(10);
			cp.Execute(new MC_ChordAnchor(it, 7));
			cp.Undo();
			Assert.Equal(60, ((MidiMsgNote)it.MsgX()).GetPitch());
			//	Pitches stay in 0..127: no note an octave below 5, no pattern reaching past 127
			s = MakeSong(0, 5);
			Check(s, new MC_ChordAnchor(Sel(s, 0), -12), "0:5/240/100" + TS);
			s = MakeSong(0, 120, 0, 124, 0, 127);
			Check(s, new MC_ChordIter(Sel(s, 0), 1, oChords), "0:120/240/100 0:123/240/100 0:127/240/100" + TS);
		}

		[Fact]
		public void CopyCutPasteAndClearBlocks()
		{
			Song s = Song4();
			GlobalEdit ge = new GlobalEdit();
			string sSong = Snap(s);
			Check(s, new MC_CopyBlock(Sel(s, 0), 0, 700, ge), sSong);
			Assert.Equal("0:60/240/100 480:62/240/100 T0=500000 S0=4/4k0 n1", Snap(ge.GetClipboard()));
			//	Two copies 120 apart: the second lands after the original note the first pushed to 1200
			Check(s, new MC_PasteBlock(Sel(s, 0), 480, MC_PasteBlock.PasteMethod.INSERT, 0, 0, new Instrument(0), 2, 120, MC_PasteBlock.TrackAssignMethod.FORCE_TRACK_CHANNEL_INSTRUMENT, ge),
				"0:60/240/100 480:60/240/100 960:62/240/100 1200:62/240/100 1320:60/240/100 1800:62/240/100 2400:64/240/100 2880:65/240/100" + TS);
			Check(s, new MC_PasteBlock(Sel(s, 0), 480, MC_PasteBlock.PasteMethod.MIX, 0, 0, new Instrument(0), 2, 120, MC_PasteBlock.TrackAssignMethod.FORCE_TRACK_CHANNEL_INSTRUMENT, ge),
				"0:60/240/100 480:62/240/100 480:60/240/100 960:64/240/100 960:62/240/100 1320:60/240/100 1440:65/240/100 1800:62/240/100" + TS);
			//	A song pasted whole (a take) keeps the time before its first note
			Check(s, new MC_PasteBlock(Sel(s, 0), 480, MC_PasteBlock.PasteMethod.MIX, 0, 0, new Instrument(0), 1, 0, MC_PasteBlock.TrackAssignMethod.FORCE_TRACK_CHANNEL_INSTRUMENT, ge, MakeSong(240, 70)),
				"0:60/240/100 480:62/240/100 720:70/240/100 960:64/240/100 1440:65/240/100" + TS);
			Check(s, new MC_CutBlock(Sel(s, 0), 240, 1000, ge), "0:60/240/100 480:65/240/100" + TS);
			Assert.Equal("0:62/240/100 480:64/240/100 T0=500000 S0=4/4k0 n1", Snap(ge.GetClipboard()));
			Check(s, new MC_ClearBlock(Sel(s, 0), 400, 1000), "0:60/240/100 1440:65/240/100" + TS);
			//	A range with no message cuts no time; a clear leaves later notes under a long one
			Check(s, new MC_CutBlock(Sel(s, 0), 100, 200, ge), Snap(s));
			//	A cut note lasting past the range closes time only up to the next point, which stays, and a
			//		lyric there comes back to its time on undo though the view shows notes only
			s = MakeSong(0, 60, 480, 62);
			((MidiMsgNote)Sel(s, 0).MsgX()).ChangeDuration(960);
			s.PutMessage(240, new MidiMsgText(0, MidiMsgText.TextType.TT_LYRIC, "la"));
			SongIter it = Sel(s, 0);
			it.GetViewFilter().SetShowOnlyType(MidiMsg.MidiMsgType.MIDIMSG_NOTE);
			Check(s, new MC_CutBlock(it, 0, 239, ge), "0:la 240:62/240/100" + TS);
			s = Song4();
			((MidiMsgNote)Sel(s, 0).MsgX()).ChangeDuration(960);
			Check(s, new MC_ClearBlock(Sel(s, 0), 0, 0), "480:62/240/100 960:64/240/100 1440:65/240/100" + TS);
			//	Putting a cleared lyric back leaves the track's instrument
			s = MakeSong(480, 60);
			s.oTracks[0].SetDefaultInstrument(new Instrument(5));
			s.PutMessage(0, new MidiMsgText(0, MidiMsgText.TextType.TT_LYRIC, "la"));
			Check(s, new MC_ClearBlock(Sel(s, 0), 0, 0), "480:60/240/100" + TS);
			Assert.Equal(5, s.oTracks[0].GetDefaultInstrument().instrument);
		}

		[Fact]
		public void SpaceTransposeQuantizeFitAndSelectionVelocity()
		{
			Song s = Song4();
			Check(s, new MC_InsertSpace(Sel(s, 0), 480, 120), "0:60/240/100 600:62/240/100 1080:64/240/100 1560:65/240/100" + TS);
			Check(s, new MC_DeleteSpace(Sel(s, 0), 240, 480), "0:60/240/100 480:64/240/100 960:65/240/100" + TS);
			Check(s, new MC_Transpose(Sel(s, 0), 0, 960, 2), "0:62/240/100 480:64/240/100 960:66/240/100 1440:65/240/100" + TS);
			Check(s, new MC_SelectionProperties(Sel(s, 0), 240, 960, false, 60, 100, new Instrument(), -1), "0:60/240/100 480:62/240/73 960:64/240/100 1440:65/240/100" + TS);
			s = MakeSong(250, 60, 430, 62);
			Check(s, new MC_Quantize(Sel(s, 0), 0, 1000, 120, true, false), "240:60/240/100 480:62/240/100" + TS);
			s = MakeSong(0, 60, 240, 62, 960, 64);
			Check(s, new MC_FitToTime(Sel(s, 0), 0, 240, 960, true), "0:60/480/100 480:62/480/100 1440:64/240/100" + TS);
			//	A range past its last note is as long as up to that note's end: 0-1439 is 1440 ticks
			s = MakeSong(0, 60, 1200, 62, 1440, 64);
			Check(s, new MC_FitToTime(Sel(s, 0), 0, 1439, 720, true), "0:60/120/100 600:62/120/100 720:64/240/100" + TS);
		}

		[Fact]
		public void TempoSignaturesTracksAndAppend()
		{
			Song s = MakeSong(0, 60, 480, 62);
			Check(s, new MC_SetTempo(s, 960, 250000, 0, false), "0:60/240/100 480:62/240/100 T0=500000 T960=250000 S0=4/4k0 n1");
			Check(s, new MC_SetTimeKeySig(s, 2, 3, 4, TimeAndKeySignature.Flats.KEY_D, TimeAndKeySignature.MajorMinor.MAJOR), "0:60/240/100 480:62/240/100 T0=500000 T960=250000 S0=4/4k0 S2=3/4k2 n1");
			s.SetTimeSig(2, 3, 4);
			Check(s, new MC_DeleteTimeKey(s, 1), "0:60/240/100 480:62/240/100 T0=500000 T960=250000 S0=4/4k0 n1");

			s.PutTrack(0, new Instrument(0));
			s.PutMessage(0, Note(70, 1));
			Check(s, new MC_DeleteTrack(s, 0), "0:70/240/100 T0=500000 T960=250000 S0=4/4k0 n1");
			//	A new resolution keeps each tempo at its place in the music
			Check(s, new MC_SongProperties(s, "", "", "", "", 480), "0:70/300/100 T0=500000 T1200=250000 S0=4/4k0 n1");

			s = Song4();
			Song oOther = MakeSong(0, 70, 480, 72);
			int iIndex = 0;
			oOther.SetTempo(384, 300000, false, ref iIndex);
			oOther.SetTimeSig(1, 3, 4);
			//	The song ends in bar 1, so the other song starts at bar 2 (tick 3072)
			Check(s, new MC_AppendSong(s, oOther), "0:60/240/100 480:62/240/100 960:64/240/100 1440:65/240/100 3072:70/240/100 3552:72/240/100 T0=500000 T3072=500000 T3456=300000 S0=4/4k0 S2=4/4k0 S3=3/4k0 n1");
		}
	}
}
