/*
 * Checks that MIDI files are read, written and timed correctly. Hand-made bytes are opened both
 * directly and inside a RIFF wrapper. A song built in code is saved and read back, and a song's
 * tempo map is turned into playback notify times. Dump renders a song as a sorted text listing
 * followed by its tempo and signature lists, so two songs compare as two equal strings. Open wraps
 * MAppGuts.OpenSong and fails the test if the open fails.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RenroRel.MCommand;
using RenroRel.MSong;
using RenroRel.Writer;
using Xunit;

namespace RenroRel.Tests
{
	public class SongIOTests
	{
		/// <summary>
		/// Files land in the system temp folder under fixed names, so each run overwrites the file
		/// an earlier run left.
		/// </summary>
		static string Tmp(string sName) { return Path.Combine(Path.GetTempPath(), "songio_" + sName); }

		//	Every message as "time track channel ...", sorted, then tempos and time/key stores
		static string Dump(Song s)
		{
			// Lines are collected first and sorted below, so messages at one time compare equal
			// whatever order the reader stored them in. The sort is by string, not by number,
			// which is enough because both sides of each comparison are sorted alike.
			List<string> l = new List<string>();
			// With no filter and no edit context, every track and message type is walked.
			SongIter it = new SongIter(s, null, null);
			for (it.TimeToTop(); it.TimeNotEnd(); it.TimeNextFiltered())
				for (it.MsgToTop(); it.MsgNotEnd(); it.MsgNext())
				{
					MidiMsg m = it.MsgX();
					// A note prints every field a save could lose. A message of any other type
					// prints only its type name, so a change of type still shows as a difference.
					string sMsg = m is MidiMsgNote n ? "N" + n.GetPitch() + "," + n.GetVelocity() + "," + n.GetDuration().ticks + "," + n.GetNoteOffVelocity() + "," + n.GetAccidental() + "," + n.GetBankSelect() + "," + n.GetInstrument()
						: m is MidiMsgControlChange c ? "C" + c.GetControllerNumber() + "=" + c.GetControlPos()
						: m is MidiMsgText t ? "T" + t.GetTextType() + ":" + t.GetText()
						: m is MidiMsgChannelAftertouch a ? "A" + a.GetEffectAmount() : m.GetType().Name;
					// Each line reads ticks, track, channel, then the message, e.g. "96 1 1
					// N64,80,192,...".
					l.Add(it.GetCurrentTime().ticks + " " + m.GetTrack() + " " + m.GetChannel() + " " + sMsg);
				}
			l.Sort();
			// Tempo and signature lines are appended after the sort, so they keep their list
			// order.
			l.AddRange(s.GetTempoArray().Select(o => "tempo " + o.GetAtTime().ticks + "=" + o.GetTempo()));
			l.AddRange(s.oTimeAndKeySigs.Select(o => "sig " + o.GetAtBar() + " " + o.GetNumerator() + "/" + o.GetDenominator() + " " + o.GetFlats() + " " + o.GetMajorMinor()));
			return string.Join("\n", l);
		}

		static Song Open(string sFile)
		{
			Song s = null;
			// OpenSong reports success by its return value and hands the song back through the ref
			// parameter.
			Assert.True(new MAppGuts().OpenSong(sFile, ref s));
			return s;
		}

		//	Format 1, 96 ticks: a 3/4, 2-flat minor tempo track with a tempo change at 192, a track holding
		//		only aftertouch, and a track with a lyric and two notes, in running status and ended by
		//		note-on velocity 0
		static readonly byte[] ucaFile = {
			0x4D, 0x54, 0x68, 0x64, 0, 0, 0, 6, 0, 1, 0, 3, 0, 96,
			0x4D, 0x54, 0x72, 0x6B, 0, 0, 0, 33,
			0, 0xFF, 0x58, 4, 3, 2, 24, 8, 0, 0xFF, 0x59, 2, 0xFE, 1, 0, 0xFF, 0x51, 3, 0x07, 0xA1, 0x20,
			0x81, 0x40, 0xFF, 0x51, 3, 0x0F, 0x42, 0x40, 0, 0xFF, 0x2F, 0,
			0x4D, 0x54, 0x72, 0x6B, 0, 0, 0, 7, 0, 0xD0, 50, 0, 0xFF, 0x2F, 0,
			0x4D, 0x54, 0x72, 0x6B, 0, 0, 0, 24,
			0, 0xFF, 0x05, 2, (byte)'l', (byte)'a', 0, 0x91, 60, 64, 0x60, 60, 0, 0, 64, 80, 0x81, 0x40, 64, 0, 0, 0xFF, 0x2F, 0 };

		[Fact]
		public void OpensHandWrittenFileAndRmiWrapper()
		{
			File.WriteAllBytes(Tmp("a.mid"), ucaFile);
			Song s = Open(Tmp("a.mid"));
			Assert.Equal(96, s.GetTicksPerQuarter());
			// The aftertouch-only track reads as track 0 and the note track as track 1, while the
			// tempo changes show only in the tempo list. Note lengths 96 and 192 come from pairing
			// each note-on with the later note-on of velocity 0.
			Assert.Equal("0 0 0 A50\n0 1 1 N60,64,96,0,AT_DEFAULT,-1,0\n0 1 255 TTT_LYRIC:la\n96 1 1 N64,80,192,0,AT_DEFAULT,-1,0\n" +
				"tempo 0=500000\ntempo 192=1000000\nsig 0 3/4 KEY_Bf NATURAL_MINOR", Dump(s));

			// The wrapper is 20 bytes: "RIFF", four spaces in the size field, "RMID", "data", then
			// the data length in bytes 16 to 19. Only the low byte of that length is set, and the
			// file that follows starts at byte 20.
			byte[] ucaRiff = new byte[20 + ucaFile.Length];
			System.Text.Encoding.ASCII.GetBytes("RIFF    RMIDdata").CopyTo(ucaRiff, 0);
			ucaRiff[16] = (byte)ucaFile.Length;
			ucaFile.CopyTo(ucaRiff, 20);
			File.WriteAllBytes(Tmp("a.rmi"), ucaRiff);
			// The wrapped file must give exactly the dump of the plain one.
			Assert.Equal(Dump(s), Dump(Open(Tmp("a.rmi"))));
		}

		[Fact]
		public void MissingOrTruncatedFileFails()
		{
			// Dropping the last 6 bytes cuts the file off before its end.
			File.WriteAllBytes(Tmp("t.mid"), ucaFile.Take(ucaFile.Length - 6).ToArray());
			Song s = new Song();
			Assert.False(new MAppGuts().OpenSong(Tmp("t.mid"), ref s));
			// A failed open sets the song to null, even though a song was passed in.
			Assert.Null(s);
			// A file that does not exist fails the same way.
			Assert.False(new MAppGuts().OpenSong(Tmp("none.mid"), ref s));
		}

		[Fact]
		public void SavedSongReadsBackEqual()
		{
			Song s = new Song();
			s.SetTitle("Tune");
			// No author is set, so the author must read back as an empty string.
			s.SetInstructions("Slowly");		//	no author
			s.SetCopyright("(c) Me");
			s.AddTrackZeroMessage(new MidiMsgText(0, MidiMsgText.TextType.TT_COMMENT, "zero"));
			int iIndex = 0;
			s.SetTempo(0, 600000, false, ref iIndex);
			s.SetTempo(900, 40000, false, ref iIndex);		//	under 0x10000
			s.SetTimeSig(1, 6, 8);
			s.SetKeySig(2, TimeAndKeySignature.Flats.KEY_D, TimeAndKeySignature.MajorMinor.HARMONIC_MINOR);
			for (int i = 0; i < 3; i++)
				s.PutTrack(0, new Instrument());
			s.PutMessage(0, new MidiMsgNote(0, 0, 60, 200, 90, -1, 0, 30, MidiMsgNote.AccidentalType.AT_SHARP));
			s.PutMessage(0, new MidiMsgNote(0, 0, 64, 384, 70, -1, 0));
			s.PutMessage(0, new MidiMsgText(0, MidiMsgText.TextType.TT_LYRIC, "la"));
			// 100 * 128 + 5 = 12805 needs more than 7 bits, so both halves of the value must
			// survive the round trip.
			s.PutMessage(100, new MidiMsgControlChange(0, 0, 7, 100 * 128 + 5));		//	14-bit
			s.PutMessage(120, new MidiMsgControlChange(0, 0, 255, 9000));				//	pitch wheel
			s.PutMessage(150, new MidiMsgControlChange(0, 0, 64, 127));
			s.PutMessage(200, new MidiMsgNote(0, 0, 60, 100, 91, -1, 0));
			// PutToTop comes before each message put at an earlier time than the last one put,
			// here 10 after 200.
			s.PutToTop();
			s.PutMessage(10, new MidiMsgChannelAftertouch(1, 1, 50));					//	aftertouch only
			s.PutToTop();
			s.PutMessage(50, new MidiMsgNote(2, 2, 40, 1000, 100, 300, 20));
			// 130 data bytes are more than 127, so the meta event's length takes two bytes in the
			// MIDI variable-length form.
			byte[] ucaMeta = Enumerable.Range(0, 130).Select(i => (byte)i).ToArray();
			s.PutMessage(60, new MidiMsgNSMetaEvent(2, 0x7F, 130, ucaMeta));

			MAppGuts guts = new MAppGuts();
			Assert.True(guts.SaveSong(Tmp("s.mid"), s));
			Song o = Open(Tmp("s.mid"));
			Assert.Equal(Dump(s), Dump(o));
			Assert.Equal(new object[] { "Tune", "", "Slowly", "(c) Me", 1, "zero" },
				new object[] { o.GetTitle(), o.GetAuthor(), o.GetInstructions(), o.GetCopyright(), o.GetNumTrackZeroMessages(), ((MidiMsgText)o.GetTrackZeroMessage(0)).GetText() });

			//	Saved again, the file is the same: nothing is lost or doubled
			Assert.True(guts.SaveSong(Tmp("s2.mid"), o));
			// The two files must match byte for byte, which only holds if reading and saving again
			// adds and drops nothing.
			Assert.Equal(File.ReadAllBytes(Tmp("s.mid")), File.ReadAllBytes(Tmp("s2.mid")));
		}

		[Fact]
		public void PlaybackTimesFollowTempoChanges()
		{
			Song s = new Song();								//	384 ticks, 500000 from 0
			int iIndex = 0;
			s.SetTempo(384, 250000, false, ref iIndex);
			s.SetTempo(768, 1000000, false, ref iIndex);
			s.PutTrack(0, new Instrument());
			s.PutMessage(0, new MidiMsgNote(0, 0, 60, 10, 90, -1, 0));
			s.PutMessage(500, new MidiMsgNote(0, 0, 60, 10, 90, -1, 0));
			SongIO io = new SongIO();
			// The notify arrays are read in parallel: the index of tick 500 in aMIDINotifyTimes
			// picks its entry in aDirectXRefNotifyTimes.
			io.SaveSongToMemory(new MIDIToMemoryWriter(384), s, 0, 100000, false);
			int i = System.Array.IndexOf(io.aMIDINotifyTimes, 500, 0, io.numNotifications);
			// 384 ticks at 500000 a quarter take 0.5 s, then 116 ticks at 250000 take 116/384 *
			// 0.25 ≈ 0.0755 s, 0.5755 s in all.
			Assert.Equal(5755, io.aDirectXRefNotifyTimes[i]);	//	.5 s + 116 ticks at .25 s a quarter, in 1/10000 s
		}
	}
}
