using System.Collections.Generic;
using System.IO;
using RenroRel.MCommand;
using RenroRel.MSong;
using RenroRel.UI;
using Xunit;

namespace RenroRel.Tests
{
	//	SongUI as the main window joins it, with plain delegates in place of the window. Notes are
	//	not played (no audio helper here), so the sub-window tests that count plays wait.
	[Collection("PlayOnHesitation")]
	public class SongUITests
	{
		static void QuarterButton(out int i, out bool d, out bool t) { i = 4; d = false; t = false; }

		static SongUI MakeUI(List<string> log)
		{
			return new SongUI(i => { }, () => { }, n => { }, (i, d, t) => { }, QuarterButton, (i, p) => { }, (l, n) => { },
							s => { }, (s, p) => { }, (m, t, h) => log.Add(m), (m, t, h) => { log.Add(m); return 0; },
							(m, l) => { }, () => { }, () => { }, new GlobalEdit());
		}

		static int NumNotes(Song s, int iTrack)
		{
			int n = 0;
			SongIter it = new SongIter(s, null, null);
			for (it.TimeToTop(); it.TimeNotEnd(); it.TimeNext())
				for (it.MsgToTop(); it.MsgNotEnd(); it.MsgNext())
					if (it.MsgX() is MidiMsgNote note && note.GetTrack() == iTrack)
						n++;
			return n;
		}

		[Fact]
		public void NewSongKeysUndoAndFreshHistory()
		{
			List<string> log = new List<string>();
			SongUI ui = MakeUI(log);
			Properties.Settings.Default.PlayOnHesitation = false;
			ui.NewSong();
			Assert.True(ui.SongIsOpen());
			Assert.Equal(1, ui.song.NumActiveTracks());
			Assert.False(ui.ChangedSinceLastSave());
			ui.ExecuteKeyCommand(KeyCommand.KC_ADD_NOTE_ONTO_END);
			ui.ExecuteKeyCommand(KeyCommand.KC_ADD_NOTE_ONTO_END);
			Assert.Equal(2, NumNotes(ui.song, 0));
			Assert.True(ui.ChangedSinceLastSave());
			ui.ExecuteKeyCommand(KeyCommand.KC_UNDO);
			Assert.Equal(1, NumNotes(ui.song, 0));
			//	The save question is answered No; the new song has its own history
			ui.NewSong();
			Assert.Single(log);
			Assert.False(ui.CanUndo());
			Assert.False(ui.CanRedo());
			Assert.False(ui.ChangedSinceLastSave());
			Assert.Equal(0, NumNotes(ui.song, 0));
			//	Removing a selected controller view selects its track's window
			ui.ControllerViewToggle();
			ui.SetSelectedSubWindow(1);
			ui.ControllerViewToggle();
			Assert.Equal(0, ui.iSelectedSubWindow);
			Properties.Settings.Default.PlayOnHesitation = true;
		}

		[Fact]
		public void TransportKeysWithNoSongOpenDoNothing()
		{
			SongUI ui = MakeUI(new List<string>());
			foreach (KeyCommand k in new[] { KeyCommand.KC_RECORD, KeyCommand.KC_REWIND, KeyCommand.KC_FAST_FORWARD, KeyCommand.KC_FAST_FORWARD_TO_END })
				ui.ExecuteKeyCommand(k);
			Assert.False(ui.SongIsOpen());
		}

		[Fact]
		public void OpenedSongShowsAWindowPerTrackAndDeleteTrackRemovesThatTrack()
		{
			Song s = new Song();
			for (ushort t = 0; t < 6; t++)
			{
				s.PutTrack((byte)t, new Instrument((byte)t));
				for (int i = 0; i <= t; i++)
					s.PutMessage(i * 480, new MidiMsgNote((byte)t, t, (byte)(60 + t), 240, 100, -1, (byte)t));
			}
			string sFile = Path.Combine(Path.GetTempPath(), "songui-open.mid");
			Assert.True(new MAppGuts().SaveSong(sFile, s));
			SongUI ui = MakeUI(new List<string>());
			Assert.Equal(sFile, ui.OpenSong(sFile));
			Assert.Equal(6, ui.song.NumActiveTracks());
			Assert.Equal(6 - GlobalSettings.GetIntSetting("MaxNumSubWindows"), ui.NumTrackScrollPositions());
			//	A controller view under track 0 puts track 2 in window 3
			ui.SetSelectedSubWindow(0);
			ui.ControllerViewToggle();
			ui.SetSelectedSubWindow(3);
			ui.DeleteTrack();
			Assert.Equal(5, ui.song.NumActiveTracks());
			Assert.Equal(6 - GlobalSettings.GetIntSetting("MaxNumSubWindows"), ui.NumTrackScrollPositions());
			//	Track 2 (3 notes) is gone; the later tracks moved down one
			Assert.Equal(new[] { 1, 2, 4, 5, 6 }, new[] { NumNotes(ui.song, 0), NumNotes(ui.song, 1), NumNotes(ui.song, 2), NumNotes(ui.song, 3), NumNotes(ui.song, 4) });
			Assert.True(ui.ChangedSinceLastSave());
			//	Deleting track 0 takes its controller view with it
			ui.SetSelectedSubWindow(0);
			ui.DeleteTrack();
			Assert.Equal(0, ui.NumTrackScrollPositions());
			//	A file with only a tempo track opens with one track to edit
			File.WriteAllBytes(sFile, new byte[] { 0x4D, 0x54, 0x68, 0x64, 0, 0, 0, 6, 0, 1, 0, 1, 1, 0xE0, 0x4D, 0x54, 0x72, 0x6B, 0, 0, 0, 11, 0, 0xFF, 0x51, 3, 7, 0xA1, 0x20, 0, 0xFF, 0x2F, 0 });
			Assert.Equal(sFile, ui.OpenSong(sFile));
			Assert.Equal(1, ui.song.NumActiveTracks());
			File.Delete(sFile);
		}

		[Fact]
		public void NewNoteInAMultiChannelTrackSavesOnAShownChannelAndUndoAfterSaveIsAChange()
		{
			//	One track on channels 0 and 1 reads back with default channel 255
			Song s = new Song();
			s.PutTrack(0, new Instrument((byte)0));
			s.PutMessage(0, new MidiMsgNote(0, 0, 60, 240, 100, -1, 0));
			s.PutMessage(480, new MidiMsgNote(1, 0, 62, 240, 100, -1, 0));
			string sFile = Path.Combine(Path.GetTempPath(), "songui-channels.mid");
			Assert.True(new MAppGuts().SaveSong(sFile, s));
			SongUI ui = MakeUI(new List<string>());
			Properties.Settings.Default.PlayOnHesitation = false;
			ui.OpenSong(sFile);
			ui.ExecuteKeyCommand(KeyCommand.KC_ADD_NOTE_ONTO_END);
			ui.ExecuteKeyCommand(KeyCommand.KC_ADD_NOTE_ONTO_END);
			Assert.True(ui.SongSave());
			//	An undo after the save is a change
			ui.ExecuteKeyCommand(KeyCommand.KC_UNDO);
			Assert.True(ui.ChangedSinceLastSave());
			//	The file holds both new notes, on channel 0, the first shown
			Assert.Equal(sFile, ui.OpenSong(sFile));
			Assert.Equal(4, NumNotes(ui.song, 0));
			SongIter it = new SongIter(ui.song, null, null);
			it.GoToClosestTimeAfter(ui.song.GetSongLength());
			it.MsgToTop();
			Assert.Equal(0, it.MsgX().GetChannel());
			File.Delete(sFile);
			Properties.Settings.Default.PlayOnHesitation = true;
		}
	}
}
