/*
 * Exercises the Song model and its SongIter cursor. The checks cover bar, beat and tick conversion
 * across a meter change, tempo-map lookups, and scale steps in a key. They also cover time order
 * of put messages, block copy, cut, paste, clear, transpose and align, view filtering, and the
 * text formats held in cue points. MakeSong builds songs of 240-tick notes on track 0, and Notes
 * prints each message as time with pitch or text in the order a SongIter walks them. Most checks
 * are therefore one string comparison.
 */
using System.Collections.Generic;
using RenroRel.MSong;
using Xunit;

namespace RenroRel.Tests
{
	public class SongModelTests
	{
		//	Notes 240 ticks long on track 0, channel 0, given as time, pitch, time, pitch, ...
		static Song MakeSong(params int[] ia)
		{
			Song s = new Song();
			for (int i = 0; i < ia.Length; i += 2)
				s.PutMessage(ia[i], new MidiMsgNote(0, 0, (byte)ia[i + 1], 240, 100, -1, 0));
			return s;
		}

		//	"time:pitch ..." of every note, in song order
		static string Notes(Song s, ViewFilter f = null)
		{
			List<string> l = new List<string>();
			SongIter it = new SongIter(s, f, null);
			for (it.TimeToTop(); it.TimeNotEnd(); it.TimeNextFiltered())
				for (it.MsgToTop(); it.MsgNotEnd(); it.MsgNext())
					l.Add(it.GetCurrentTime().ticks + ":" + (it.MsgX() is MidiMsgNote n ? n.GetPitch().ToString() : ((MidiMsgText)it.MsgX()).GetText()));
			return string.Join(" ", l);
		}

		[Fact]
		public void BarBeatTickConversionsFollowMeterChange()
		{
			Song s = new Song();			//	4/4, 384 ticks per quarter
			s.SetTimeSig(8, 3, 4);
			MidiTime t = new MidiTime();
			Assert.True(s.BarTimeToTicks(10, 1, 0, ref t));
			// Bars 0 to 7 are 4/4 at 1536 ticks and bars 8 and 9 are 3/4 at 1152, so bar 10 starts
			// at 14592. Beats count from 0, so beat 1 adds 384.
			Assert.Equal(8 * 1536 + 2 * 1152 + 384, t.ticks);
			Assert.False(s.BarTimeToTicks(10, 3, 0, ref t));		//	no beat 3 in 3/4

			int iBars = 0, iBeats = 0, iTicks = 0;
			MidiTime oIntoBar = new MidiTime();
			s.TicksToBarTime(8 * 1536 + 2 * 1152 + 384 + 5, ref iBars, ref iBeats, ref iTicks, ref oIntoBar);
			// The 5 extra ticks come back as tick 5 of beat 1, or 389 ticks into bar 10.
			Assert.Equal(new[] { 10, 1, 5, 389 }, new[] { iBars, iBeats, iTicks, oIntoBar.ticks });

			// Of 40 beats, 32 fill bars 0 to 7 and 6 fill the two 3/4 bars, leaving bar 10 beat 2.
			s.BeatsToBarAndBeats(40, ref iBars, ref iBeats);
			Assert.Equal(new[] { 10, 2 }, new[] { iBars, iBeats });
		}

		[Fact]
		public void TempoMapLookupsAndSeconds()
		{
			Song s = new Song();
			int iIndex = -1;
			s.SetTempo(768, 250000, false, ref iIndex);			//	appended
			// A new song holds its default tempo of 500000 at index 0, so the change at 768 is
			// appended at index 1. The change at 384 then takes index 1, sorting before it.
			Assert.Equal(1, iIndex);
			s.SetTempo(384, 400000, false, ref iIndex);			//	inserted before it
			Assert.Equal(1, iIndex);
			// Each lookup takes the last change at or before the tick, so 383 still gets the
			// default.
			Assert.Equal(500000u, s.GetTempoAt(383));
			Assert.Equal(400000u, s.GetTempoAt(767));
			Assert.Equal(250000u, s.GetTempoAt(5000));

			double dSeconds = 0;
			// 384 ticks at .5 s a quarter, 384 at .4 s, then 768 ticks, which is two quarters, at
			// .25 s.
			s.TicksToSeconds(1536, ref dSeconds);				//	.5 + .4 + .5
			Assert.Equal(1.4, dSeconds, 6);
		}

		[Fact]
		public void KeySignatureChangeAndScaleStep()
		{
			Song s = new Song();
			s.SetKeySig(0, (TimeAndKeySignature.Flats)(-7), TimeAndKeySignature.MajorMinor.MAJOR);	//	C flat major
			TimeAndKeySignature k;
			s.TimeKeyAt(0, out k);
			// The value -7, cast to Flats, is stored and read back as given.
			Assert.Equal(-7, (int)k.GetFlats());

			k = new TimeAndKeySignature(0, TimeAndKeySignature.Flats.KEY_D, TimeAndKeySignature.MajorMinor.MAJOR, 4, 4);
			// In D major, stepping up from 61 gives 62 and from 62 gives 64; stepping down from 62
			// gives 61 and from 73 gives 71. Each step lands on a note of the scale.
			Assert.Equal(new byte[] { 62, 64, 61, 71 }, new[] { k.GetNextNote(1, 61), k.GetNextNote(1, 62), k.GetNextNote(-1, 62), k.GetNextNote(-1, 73) });
			k.SetMajorMinor(TimeAndKeySignature.MajorMinor.HARMONIC_MINOR);		//	B harmonic minor: A sharp, no A
			// Stepping up from 67 passes over 69, which this scale lacks, and lands on 70.
			Assert.Equal(new byte[] { 70, 67 }, new[] { k.GetNextNote(1, 67), k.GetNextNote(-1, 70) });
		}

		[Fact]
		public void MessagesKeepTimeOrderWhereverPut()
		{
			Song s = MakeSong(0, 60, 480, 62);
			s.PutToTop();
			s.PutMessage(240, new MidiMsgNote(0, 0, 61, 240, 100, -1, 0));
			SongIter it = new SongIter(s, null, null);
			// PutMessageAtTime places each message by its time, so the note put at 360 after the
			// one at 960 still sorts between 240 and 480.
			it.PutMessageAtTime(new MidiMsgNote(0, 0, 63, 240, 100, -1, 0), 960);
			it.PutMessageAtTime(new MidiMsgNote(0, 0, 64, 240, 100, -1, 0), 360);
			Assert.Equal("0:60 240:61 360:64 480:62 960:63", Notes(s));
			// The length is the start of the last message, 960; counting that note's 240 ticks it
			// is 1200.
			Assert.Equal(960, s.GetSongLength().ticks);
			Assert.Equal(1200, s.GetSongLengthWithLastNote().ticks);

			// No message starts at 300, so the cursor goes to the next time, 360, or the previous
			// one, 240.
			it.GoToClosestTimeAfter(300);
			Assert.Equal(360, it.GetCurrentTime().ticks);
			it.GoToClosestTimeBefore(300);
			Assert.Equal(240, it.GetCurrentTime().ticks);
			int iPos = 0;
			// At 240 a note of pitch 61 starts; the note of pitch 60 starts at 0, so it is not
			// found here.
			Assert.True(it.IsPitchAtTime(ref iPos, 61, 255));
			Assert.False(it.IsPitchAtTime(ref iPos, 60, 255));
		}

		[Fact]
		public void CopyAndCutTakeTheBlockFromItsFirstNote()
		{
			Song s = MakeSong(240, 60, 720, 62, 1200, 64), oCopy = null, oCut = null;
			SongIter it = new SongIter(s, null, null);
			// The block 0 to 960 holds the notes at 240 and 720, and the copy shifts them so the
			// first one sits at 0.
			it.CopyBlock(0, 960, ref oCopy);
			Assert.Equal("0:60 480:62", Notes(oCopy));
			it.CutBlock(0, 960, ref oCut);
			Assert.Equal("0:60 480:62", Notes(oCut));
			// The last cut note starts at 720 and ends at 960, so the note at 1200 moves back by
			// 960.
			Assert.Equal("240:64", Notes(s));				//	the gap up to the last cut note's end is closed
		}

		[Fact]
		public void PasteInsertsAndMakesMissingTracks()
		{
			Song s = MakeSong(0, 60, 240, 62), oClip = new Song();
			oClip.PutMessage(0, new MidiMsgNote(1, 3, 70, 240, 100, -1, 5));
			oClip.PutMessage(120, new MidiMsgNote(1, 3, 71, 120, 100, -1, 5));
			SongIter it = new SongIter(s, null, new GlobalEdit());
			// The clip ends with its second note at 120 + 120 = 240, so INSERT pushes the note at
			// 240 on to 480.
			it.PasteBlock(240, SongIter.PasteMethod.INSERT, SongIter.TrackAssignMethod.PASTE_VERBATIM, new Instrument(), 0, 0, oClip);
			Assert.Equal("0:60 240:70 360:71 480:62", Notes(s));
			// The clip's notes are on track 3, so a verbatim paste makes tracks 1 to 3, and track
			// 3 takes the pasted instrument 5.
			Assert.Equal(4, s.NumActiveTracks());
			Assert.Equal(5, s.oTracks[3].GetDefaultInstrument().instrument);

			//	A copy of a cursor pastes from the clipboard too
			GlobalEdit ge = new GlobalEdit();
			ge.SetClipboard(oClip);
			// No song is passed, so the paste reads the GlobalEdit clipboard. MIX lays the notes
			// at 0 and 120 among the others without moving anything.
			new SongIter(new SongIter(s, null, ge)).PasteBlock(0, SongIter.PasteMethod.MIX, SongIter.TrackAssignMethod.PASTE_VERBATIM, new Instrument(), 0, 0);
			Assert.Equal("0:60 0:70 120:71 240:70 360:71 480:62", Notes(s));
		}

		[Fact]
		public void ClearLeavesTheHole()
		{
			Song s = MakeSong(0, 60, 240, 62, 240, 64, 720, 65), oUndo = null;
			// Both notes at 240 go into the undo song, placed from 0, and the note at 720 keeps
			// its time.
			new SongIter(s, null, null).ClearBlock(240, 480, ref oUndo);
			Assert.Equal("0:60 720:65", Notes(s));
			Assert.Equal("0:62 0:64", Notes(oUndo));
		}

		[Fact]
		public void InsertAndDeleteSpaceShiftLaterPoints()
		{
			Song s = MakeSong(0, 60, 240, 62);
			SongIter it = new SongIter(s, null, null);
			// The note at exactly 240 moves too, so a point at the insert time counts as later.
			it.InsertSpace(240, 120);
			Assert.Equal("0:60 360:62", Notes(s));
			it.DeleteRange(240, 120);
			Assert.Equal("0:60 240:62", Notes(s));
		}

		[Fact]
		public void TransposeClampsToMidiRange()
		{
			Song s = MakeSong(0, 60, 240, 120, 480, 50);
			// The note at 240 lies inside the block, and 120 + 12 = 132 is held at 127; the note
			// at 480 lies outside.
			new SongIter(s, null, null).TransposeBlock(0, 240, 12);
			Assert.Equal("0:72 240:127 480:50", Notes(s));
		}

		[Fact]
		public void AlignSnapsEachStartToTheNearestGridLine()
		{
			Song s = MakeSong(250, 60, 430, 62);
			// On a 120 grid, 250 is 10 from 240, and 430 is 50 from 480 but 70 from 360.
			new SongIter(s, null, null).AlignBlock(0, 1000, 120, true, false);
			Assert.Equal("240:60 480:62", Notes(s));

			//	A length is cut where its pitch comes again, counting the time of a hidden track's point between
			s = MakeSong(0, 60, 200, 60);
			s.PutMessage(100, new MidiMsgNote(1, 1, 70, 240, 100, -1, 0));
			ViewFilter f = new ViewFilter();
			f.SetAllTracks(false);
			f.SetTrackShown(0, true);
			SongIter it = new SongIter(s, f, null);
			// Start snapping is off and length fitting is on, so the first note's 240 ticks end at
			// 200, where pitch 60 starts again.
			it.AlignBlock(0, 1000, 120, false, true);
			it.TimeToTop();
			it.MsgToTop();
			Assert.Equal(200, it.MsgX().GetDuration().ticks);
		}

		[Fact]
		public void ViewFilterPicksTracksChannelsTypesAndKeepsDetail()
		{
			Song s = MakeSong(0, 60);
			s.PutMessage(0, new MidiMsgNote(1, 1, 61, 240, 100, -1, 0));
			s.PutMessage(0, new MidiMsgText(0, MidiMsgText.TextType.TT_LYRIC, "la"));
			s.PutMessage(0, new MidiMsgText(0, MidiMsgText.TextType.TT_CUE_POINT, "Audio:a.wav"));
			ViewFilter f = new ViewFilter();
			f.SetAllTracks(false);
			f.SetTrackShown(0, true);
			f.SetAllChannels(false);
			f.SetChannelShown(0, true);
			// The note on track 1 is dropped, while both text messages still show.
			Assert.Equal("0:60 0:la 0:Audio:a.wav", Notes(s, f));

			f.SetShowOnlyType(MidiMsg.MidiMsgType.MIDIMSG_TEXT);
			f.SetShowOnlyDetail((int)MidiMsgText.TextType.TT_CUE_POINT);
			SongIter it = new SongIter(s, f, null);
			// The cursor shares f, so turning show-only off through it changes what Notes sees
			// through f, and restoring it brings back the cue-point-only view.
			it.TurnOffShowOnlyNotes();
			Assert.Equal("0:60 0:la 0:Audio:a.wav", Notes(s, f));
			it.RestoreShowOnlyNotes();
			Assert.Equal("0:Audio:a.wav", Notes(s, f));

			//	After a chord step the cursor still follows the filter it shares with the view
			Chords oChords = new Chords();
			oChords.ReadInChords();
			f.SetShowAllTypes();
			it.TimeToTop();
			it.MsgToTop();
			it.ChordIter(1, oChords);
			f.SetShowOnlyType(MidiMsg.MidiMsgType.MIDIMSG_TEXT);
			it.MsgToTop();
			// The detail set earlier still limits text to cue points, so the first message is the
			// cue. This shows the cursor picked up the change made to f after the chord step.
			Assert.Equal("Audio:a.wav", ((MidiMsgText)it.MsgX()).GetText());
		}

		[Fact]
		public void TextFormatsReadBackWhatWasWritten()
		{
			string sText = null;
			// Slur text is built from start pitch, offset, end pitch, offset, direction and
			// length, and parsing must give the same six values back.
			MidiMsgText.CreateSlurText(60, -3, 67, 4, true, 720, ref sText);
			byte ucStart = 0, ucEnd = 0;
			int iStart = 0, iEnd = 0;
			bool bUp = false;
			MidiTime oDur = new MidiTime();
			new MidiMsgText(0, MidiMsgText.TextType.TT_CUE_POINT, sText).ParseSlurText(ref ucStart, ref iStart, ref ucEnd, ref iEnd, ref bUp, ref oDur);
			Assert.Equal("SLR:60 -3 67 4 True 720", "SLR:" + ucStart + " " + iStart + " " + ucEnd + " " + iEnd + " " + bUp + " " + oDur.ticks);

			MidiMsgText.CreateAccidentalText(MidiMsgNote.AccidentalType.AT_FLAT, 61, 9, ref sText);
			MidiMsgNote.AccidentalType eAcc = MidiMsgNote.AccidentalType.AT_DEFAULT;
			MidiMsgText.ParseAccidentalText(sText, ref eAcc, ref ucStart, ref ucEnd);
			Assert.Equal("ACC:", sText.Substring(0, 4));
			Assert.Equal((MidiMsgNote.AccidentalType.AT_FLAT, 61, 9), (eAcc, (int)ucStart, (int)ucEnd));

			string sFile;
			int iReps;
			// The text is "AudioLoop:", a repeat count, then the file path, and the colon inside
			// the path must not break the parse.
			Assert.True(new MidiMsgText(0, MidiMsgText.TextType.TT_CUE_POINT, "AudioLoop:3:C:\\w\\a.wav").ParseWaveText(out sFile, out iReps, false));
			Assert.Equal(("C:\\w\\a.wav", 3), (sFile, iReps));
			// A slur text is not taken as a wave text.
			Assert.False(new MidiMsgText(0, MidiMsgText.TextType.TT_CUE_POINT, "SLR:1").ParseWaveText(out sFile, out iReps));
		}
	}
}
