using System;
using System.Collections.Generic;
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
    /// This Command changes a note to a particular pitch. 
    /// </summary>
    public class MC_ChangePitch : CommandPattern.CPCommand
    {
        /// <summary>
        /// This is a copy made at construction. It serves only as the pattern GetMessageThatMatches
        /// uses to find the live note again, so it has to be kept in step with every change made to
        /// that note.
        /// </summary>
        private MidiMsgNote pNote;
        private byte ucNewPitch;
        private byte ucOldPitch;
        private MidiMsgNote.AccidentalType eOldAccidental;
        private MidiSong pSong;
        private MidiTime oAtTime;
        private SongIter pSelectIter;
        private GlobalEdit oGlobalEdit;
        //note that we save the message and not just its pointer, because we want it deleted from the SongIterator
        //if it goes out of selection or is deleted itself.
        public MC_ChangePitch(SongIter pPSelectIter, byte ucPOldPitch, byte ucPNewPitch, GlobalEdit glEdit)
            : base((int)MusicCommandEnum.MusicCmmdType.CHANGE_PITCH)
        {
            pSelectIter = pPSelectIter;
            pNote = (MidiMsgNote)pSelectIter.MsgX().MakeCopy();
            ucOldPitch = ucPOldPitch;
			// The accidental is read from the copy before any change, so Undo restores the
			// spelling the note had when the command was built. Execute always resets it to
			// AT_DEFAULT.
			eOldAccidental = pNote.GetAccidental();
            ucNewPitch = ucPNewPitch;
            pSong = pSelectIter.GetSong();
            oAtTime = pSelectIter.GetCurrentTime();
            oGlobalEdit = glEdit;
        }

		/// <summary>
		/// This re-finds the live note by searching from oAtTime for a message matching the saved
		/// copy. If the search runs off the end or nothing matches, neither the song nor the copy
		/// changes.
		/// </summary>
		public void ChangePitch(byte ucSetToPitch, bool bUndo)
		{
			SongIter pSongIter = new SongIter(pSong, null, oGlobalEdit, false);
			pSongIter.GoToClosestTimeAfter(oAtTime);
			if (pSongIter.TimeNotEnd())
			{
				MidiMsgNote pNewNote = (MidiMsgNote)(pSongIter.GetMessageThatMatches(pNote));
				if (pNewNote != null)
				{
					pNewNote.ChangePitch(ucSetToPitch);
					if (bUndo)
					{
						pNewNote.SetAccidental(eOldAccidental);
					}
					else
					{
						pNewNote.SetAccidental(MidiMsgNote.AccidentalType.AT_DEFAULT);
					}
					// The copy is updated after the live note. If it kept the old pitch, the next
					// Undo or Execute would look for a note that no longer exists.
					pNote.ChangePitch(ucSetToPitch);
					if (!bUndo)
					{
						pNote.SetAccidental(MidiMsgNote.AccidentalType.AT_DEFAULT);
					}
					
					//if the note we changed is the note that the SongIter is pointing to, re-select it to true up the SongIter. Does not have
					//to refilter as it does not alter the Note length or start position.
					if (pSelectIter != null)
					{ 
						pSelectIter.GetMessageThatMatches(pNote);
						// Clearing the field means only the first successful Execute or Undo
						// re-selects the note in the caller's iterator.
						pSelectIter = null;
					}
				}
			}
		}


        public override string GetCommandName()
        {
            return "Pitch Change";
        }

        public override bool CanUndo()
        {
            return true;
        }

        public override void Undo()
        { 			  
			ChangePitch(this.ucOldPitch, true);
		}

        public override void Execute()
        {
			ChangePitch(this.ucNewPitch, false);
        }

        public MidiMsgNote GetNote()
        {
            return this.pNote;
        }

        public byte GetNewPitch()
        {
            return this.ucNewPitch;
        }

        public byte GetOldPitch()
        {
            return this.ucOldPitch;
        }
    }

    /// <summary>
    /// This Command changes a whole song section in a particular drum pitch set into a new drum track type. 
    /// </summary>
    public class MC_ChangeDrumPitch : CommandPattern.CPCommand
    {
        private byte originalPitch;
        private byte setToPitch;
        private MidiSong song;
        private ViewFilter viewFilt;

        /// <summary>
        /// The filter is kept by reference, not copied. Any later change to that filter object also
        /// changes what redo works on.
        /// </summary>
        public MC_ChangeDrumPitch(MidiSong sng, ViewFilter theViewFilt, byte origPitch, byte newPitch)
            : base((int)MusicCommandEnum.MusicCmmdType.CHANGE_DRUM_TYPE)
        {
            originalPitch = origPitch;
            setToPitch = newPitch;
            song = sng;
            viewFilt = theViewFilt;            
        }

        public override string GetCommandName()
        {
            return "Change Drum Type";
        }

        public override bool CanUndo()
        {
            return true;
        }

        public override void Undo()
        {
            // Only the notes Execute changed are turned back, found again at their times; notes
            // that had the new pitch before stay.
            SongIter pSongIter = new SongIter(song, null, null, false);
            for (int i = 0; i < changedNotes.Count; i++)
            {
                pSongIter.GoToClosestTimeAfter(changedTimes[i]);
                if (pSongIter.TimeNotEnd() && pSongIter.GetMessageThatMatches(changedNotes[i]) != null)
                    ((MidiMsgNote)pSongIter.MsgX()).ChangePitch(originalPitch);
            }
        }

        public override void Execute()
        {
            SongIter pSongIter = new SongIter(song, viewFilt, null, false);
            // The notes about to change are kept, with the new pitch, for Undo.
            changedTimes.Clear();
            changedNotes.Clear();
            for (pSongIter.TimeToTop(); pSongIter.TimeNotEnd(); pSongIter.TimeNextFiltered())
                for (pSongIter.MsgToTop(); pSongIter.MsgNotEnd(); pSongIter.MsgNext())
                    if (pSongIter.MsgX() is MidiMsgNote pNote && pNote.GetPitch() == originalPitch)
                    {
                        changedTimes.Add(pSongIter.GetCurrentTime());
                        changedNotes.Add((MidiMsgNote)pNote.MakeCopy());
                        changedNotes[changedNotes.Count - 1].ChangePitch(setToPitch);
                    }
            pSongIter.ChangePitchThroughout((MidiTime)0, song.GetSongLength(), originalPitch, setToPitch);   
        }        

        private List<MidiTime> changedTimes = new List<MidiTime>();
        private List<MidiMsgNote> changedNotes = new List<MidiMsgNote>();
    }
}
