/*
 * A command that sets the velocity, duration, note-off velocity and accidental of one note, and
 * can set them back. The constructor copies the note and reads the old values from that copy,
 * while Execute and Undo both call ChangeProperties, one with the new set and one with the old.
 * ChangeProperties finds the live note again at its time by matching it against the copy, then
 * changes the live note and the copy alike, so the copy keeps the same values as the note in the
 * song for the next lookup.
 */
using CommandPattern = RenroRel.MCommand;
using MidiMsg = RenroRel.MSong.MidiMsg;
using MidiMsgNote = RenroRel.MSong.MidiMsgNote;
using MidiMsgText = RenroRel.MSong.MidiMsgText;
using MidiDevice = RenroRel.MSong.MidiDevice;
using MidiSong = RenroRel.MSong.Song;
using MidiTime = RenroRel.MSong.MidiTime;
using MusicSF = RenroRel.MSong;
using ViewFilter = RenroRel.MSong.ViewFilter;
using MidiInstrument = RenroRel.MSong.Instrument;
using SongIter = RenroRel.MSong.SongIter;
using TimeAndKeySignature = RenroRel.MSong.TimeAndKeySignature;

namespace RenroRel
{
	/// <summary>
	/// This Command changes a note to a set velocity, duration and noteoff velocity. 
	/// </summary>
	public class MC_NoteProperties : CommandPattern.CPCommand
	{
		private MidiMsgNote pNote;
		private MidiSong pSong;
		private MidiTime oAtTime;

		private byte ucNewVelocity;
		private byte ucNewNoteOffVelocity;
		private MidiTime oNewDuration;
		private MidiMsgNote.AccidentalType eNewAccidental;

		private byte ucOldVelocity;
		private byte ucOldNoteOffVelocity;
		private MidiTime oOldDuration;
		private MidiMsgNote.AccidentalType eOldAccidental;
		private GlobalEdit oGlobalEdit;
		public MC_NoteProperties(SongIter pIterAtNote, byte ucPNewVelocity, MidiTime oPNewDuration, byte ucPNewNoteOffVelocity, MidiMsgNote.AccidentalType accidental, GlobalEdit glEdit)
			: base((int)MusicCommandEnum.MusicCmmdType.NOTE_PROPERTIES)
		{
			// A copy, not the live note, so later edits elsewhere cannot change the saved old
			// values or the key used for matching.
			pNote = (MidiMsgNote)(pIterAtNote.MsgX().MakeCopy());
			pSong = pIterAtNote.GetSong();
			oAtTime = pIterAtNote.GetCurrentTime();
			oGlobalEdit = glEdit;

			ucNewVelocity = ucPNewVelocity;
			ucNewNoteOffVelocity = ucPNewNoteOffVelocity;
			oNewDuration = oPNewDuration;
			eNewAccidental = accidental;

			ucOldVelocity = pNote.GetVelocity();
			ucOldNoteOffVelocity = pNote.GetNoteOffVelocity();
			oOldDuration = pNote.GetDuration();
			eOldAccidental = pNote.GetAccidental();
		}

		private void ChangeProperties(byte ucVelocity, MidiTime oDuration, byte ucNoteOffVelocity, MidiMsgNote.AccidentalType accidental)
		{
			// No view filter is given, so the note is found whatever the current view shows.
			SongIter pSongIter = new SongIter(pSong, null, oGlobalEdit, false);
			pSongIter.GoToClosestTimeAfter(oAtTime);
			// If there is no time at or after oAtTime, or no message there matches, nothing
			// changes and no error is raised.
			if (pSongIter.TimeNotEnd())
			{
				MidiMsgNote pNewNote = (MidiMsgNote)(pSongIter.GetMessageThatMatches(pNote));
				if (pNewNote != null)
				{
					pNewNote.ChangeVelocity(ucVelocity);
					pNewNote.ChangeDuration(oDuration);
					pNewNote.ChangeNoteOffVelocity(ucNoteOffVelocity);
					pNewNote.SetAccidental(accidental);

					// The copy gets the same values as the live note, so a later Undo or redo
					// compares against the note as it now stands.
					pNote.ChangeVelocity(ucVelocity);
					pNote.ChangeDuration(oDuration);
					pNote.ChangeNoteOffVelocity(ucNoteOffVelocity);
					pNote.SetAccidental(accidental);
				}
			}
		}

		public override string GetCommandName()
		{
			return "Note Properties";
		}

		public override bool CanUndo()
		{
			return true;
		}

		public override void Undo()
		{
			ChangeProperties(ucOldVelocity, oOldDuration, ucOldNoteOffVelocity, eOldAccidental);
		}

		public override void Execute()
		{
			ChangeProperties(ucNewVelocity, oNewDuration, ucNewNoteOffVelocity, eNewAccidental);
		}
	}
}
