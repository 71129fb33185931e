using System.Collections.Generic;
using System.Linq;
using RenroRel.MSong;
using WaveToNoteResult;
using Xunit;

namespace RenroRel.Tests
{
	public class VoiceToNoteTests
	{
		//	Properties.Settings is internal to the program
		static void Setting(string sName, object o)
		{
			object d = typeof(Song).Assembly.GetType("RenroRel.Properties.Settings").GetProperty("Default").GetValue(null);
			d.GetType().GetProperty("Item", new[] { typeof(string) }).SetValue(d, o, new object[] { sName });
		}

		//	"time:pitch/length" of each note, "time:ccN=value" of each controller, in song order
		static string[] Msgs(Song s)
		{
			var l = new List<string>();
			SongIter it = new SongIter(s, null, null);
			for (it.TimeToTop(); it.TimeNotEnd(); it.TimeNextFiltered())
				for (it.MsgToTop(); it.MsgNotEnd(); it.MsgNext())
					l.Add(it.GetCurrentTime().ticks + ":" + (it.MsgX() is MidiMsgNote n ? n.GetPitch() + "/" + n.GetDuration().ticks
						: "cc" + ((MidiMsgControlChange)it.MsgX()).GetControllerNumber() + "=" + ((MidiMsgControlChange)it.MsgX()).GetControlPos()));
			return l.ToArray();
		}

		//	As VoiceToNPostWin builds the song from the detected notes
		[Fact]
		public void NotesLandOnTheSongTicksUnderEachRestPolicy()
		{
			var w = new WaveToNote.WaveToNote();
			w._uSamplesPerSecond = 1000;
			w._aFreqAnalysisSegments = new List<FrequencyAnalysisSegment> { new FrequencyAnalysisSegment { uSampledSize = 500 } };
			w._aWMNotes = new List<WMNote> {
				new WMNote { uMicrosecondsAtTime = 1000000, uMicrosecondDuration = 500000, ucPitch = 60 },
				new WMNote { uMicrosecondsAtTime = 2000000, uMicrosecondDuration = 250000, ucPitch = 62 } };
			//	480 ticks per quarter at 100 bpm: 800 ticks a second
			string[] expected = { "800:60/400 1600:62/200", "0:60/400 800:62/200", "0:60/400 400:62/200" };
			Song s;
			Setting("WTNQuantize", false);		//	the notes keep their sung times
			for (int iPolicy = 0; iPolicy < 3; iPolicy++)
			{
				Setting("WTNDeleteRests", iPolicy);		//	the "Delete rests" combo: None, Short, All
				Assert.True(NotesToSong.ConvertNotesToSong(w, 480, 1.0 / 4, out s, 600000, 0, 0, new Instrument()));
				Assert.Equal(480, s.GetTicksPerQuarter());
				Assert.Equal(expected[iPolicy], string.Join(" ", Msgs(s)));
			}
			//	The pitch-bend range set-up ends one tick after each note's start by deselecting the parameter
			Setting("WTNIncludePitchBend", true);
			NotesToSong.ConvertNotesToSong(w, 480, 1.0 / 4, out s, 600000, 0, 0, new Instrument());
			Setting("WTNIncludePitchBend", false);
			Setting("WTNDeleteRests", 1);
			Assert.Equal(new[] { "1:cc101=127", "1:cc100=127", "401:cc101=127", "401:cc100=127" }, Msgs(s).Where(m => m.EndsWith("=127")));
			//	Quantize aligns the sung starts and lengths to the snap grid, here a half note (960 ticks)
			Setting("WTNDeleteRests", 0);
			Setting("WTNQuantize", true);
			NotesToSong.ConvertNotesToSong(w, 480, 1.0 / 2, out s, 600000, 0, 0, new Instrument());
			Setting("WTNDeleteRests", 1);
			Assert.Equal("960:60/960 1920:62/960", string.Join(" ", Msgs(s)));
		}
	}
}
