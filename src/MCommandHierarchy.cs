/*
 * Undoable song-editing commands, each storing its arguments when built and acting on the song
 * through a SongIter when Execute or Undo runs. Each Execute and Undo brackets its edit between
 * SongIterFromFilter and SongIterFromFilterCleanup, and uses the inherited pSongIter, pSong and
 * pSelectIter. Execute saves what Undo needs, such as a copied block, the replaced notes or a copy
 * of the message, so Undo must follow an Execute of the same object. Around most block edits the
 * view filter is switched with SetTempShowType and switched back with RestoreShowType, so the edit
 * and its undo copy cover the same messages.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using RenroRel.MSong;

namespace RenroRel
{
    /// <summary>
    /// Clears a time range, optionally for only one message type, and keeps the removed messages so
    /// Undo can mix them back in.
    /// </summary>
    public class MC_ClearBlock : MC_UndoableSongIter
    {
        /// <summary>
        /// The defaults, MIDIMSG_UNDEFINED and -1, are the pair the other commands here pass to
        /// SetTempShowType when they edit with every type shown.
        /// </summary>
        public MC_ClearBlock(RenroRel.MSong.SongIter pPSelectIter, MidiTime oPStartTime, MidiTime oPEndTime, MidiMsg.MidiMsgType ePJustOneType = MidiMsg.MidiMsgType.MIDIMSG_UNDEFINED, int iPDetailType = -1)
                :base((int)MusicCommandEnum.MusicCmmdType.CLEAR_BLOCK)
        {
            // O(1)
            pSelectIter = pPSelectIter;
            oStartTime = oPStartTime;
            oEndTime = oPEndTime;
            eJustOneType = ePJustOneType;
            iDetailType = iPDetailType;
        }

        public override bool CanUndo()
        {
            // O(1)
            return true;
        }

        public override void Undo()
        {
            // O(1)
            this.SongIterFromFilter();

            // pUndoClip is filled only by ClearBlock in Execute; while it is null, Undo changes
            // nothing.
            if (pUndoClip != null)
            {
                Instrument oInstrumentTemplate = new Instrument();
                // MIX lays the saved messages over whatever is now in the range. PASTE_VERBATIM
                // puts them back on their own tracks, and the blank Instrument and the two zeros
                // only fill the placement arguments.
                pSongIter.PasteBlock(oStartTime, RenroRel.MSong.SongIter.PasteMethod.MIX, RenroRel.MSong.SongIter.TrackAssignMethod.PASTE_VERBATIM, oInstrumentTemplate, 0, 0, pUndoClip);
            }

            this.SongIterFromFilterCleanup();
        }

        public override void Execute()
        {
            // O(N)
            this.SongIterFromFilter();

            // Sets the filter's shown type to the chosen one for the clear alone; RestoreShowType
            // puts the earlier setting back, whether or not a type was chosen.
            if (pSongIter.GetViewFilter() != null)
            {
                pSongIter.GetViewFilter().SetTempShowType(eJustOneType, iDetailType);
            }

            // The removed messages come back through the ref argument and are kept for Undo.
            pSongIter.ClearBlock(GetStartTime(), GetEndTime(), ref pUndoClip);

            if (pSongIter.GetViewFilter() != null)
            {
                pSongIter.GetViewFilter().RestoreShowType();
            }

            this.SongIterFromFilterCleanup();
        }

        public override string GetCommandName()
        {
            // O(1)
            return "Clear Block";
        }

        private SongIter GetSongIter()  { return pSongIter; }
        private MidiTime GetStartTime() { return oStartTime; }
        private MidiTime GetEndTime()   { return oEndTime; }
        private MidiMsg.MidiMsgType GetJustOneType() { return eJustOneType; }
        private int GetDetailType() { return iDetailType; }

        private MidiTime oStartTime;
        private MidiTime oEndTime;
        private MidiMsg.MidiMsgType eJustOneType;
        private int iDetailType;
        private Song pUndoClip;
    }


    /// <summary>
    /// Pastes a clip at a time once or several times, spaced by a gap in ticks, and for MIX and
    /// OVERWRITE first copies the span it will cover so Undo can restore it.
    /// </summary>
    public class MC_PasteBlock : MC_UndoableSongIter
    {
        /// <summary>
        /// Execute casts this enum to SongIter.PasteMethod by numeric value, so the members must
        /// stay in the same order as that enum's.
        /// </summary>
        public enum PasteMethod
        {
            MIX,
            OVERWRITE,
            INSERT,
        }

        /// <summary>
        /// Cast to SongIter.TrackAssignMethod by numeric value in Execute, so the member order must
        /// match that enum.
        /// </summary>
        public enum TrackAssignMethod
        {
            FORCE_TRACK_CHANNEL_INSTRUMENT,
            ASSIGN_TRACK_BY_CHANNEL_AND_INSTRUMENT,
            PASTE_VERBATIM
        }

        /// <summary>
        /// When pPPasteSong is null, Execute takes the clipboard from glEdit as the clip.
        /// </summary>
        public MC_PasteBlock(RenroRel.MSong.SongIter pPSelectIter, MidiTime oPAtTime, PasteMethod ePMethod,
                             ushort iPPlacementTrack, byte iPPlacementChannel, RenroRel.MSong.Instrument oPPlacementInstrument,
                             int iPNumCopies, int iPTicksBetweenCopies,
                             TrackAssignMethod ePAssignTrackMethod,
                             GlobalEdit glEdit,
                             Song pPPasteSong = null)
                : base((int)MusicCommandEnum.MusicCmmdType.PASTE_BLOCK)
        {
            // O(1)
            pSelectIter = pPSelectIter;
            oAtTime = oPAtTime;
            eMethod = ePMethod;
            oGlobalEdit = glEdit;
            iPlacementTrack = iPPlacementTrack;
            iPlacementChannel = iPPlacementChannel;
            oPlacementInstrument = new Instrument(oPPlacementInstrument);  // Make a copy.
            pPasteSong = pPPasteSong;
            iNumCopies = iPNumCopies;
            iTicksBetweenCopies = iPTicksBetweenCopies;
            eAssignTrackMethod = ePAssignTrackMethod;
            // Stays null for INSERT; MIX and OVERWRITE fill it in Execute with the span the paste
            // covers.
            pUndoSong = null;
        }

        public override bool CanUndo()
        {
            // O(1)
            return true;
        }

        public override void Undo()
        {
            // O(1)
            this.SongIterFromFilter();
            SongIter pIterToUse = null;

            // Chooses the same iterator as Execute, so Undo works on the same tracks the paste
            // could have written.
            if (eAssignTrackMethod == TrackAssignMethod.ASSIGN_TRACK_BY_CHANNEL_AND_INSTRUMENT)
            {
                pIterToUse = new SongIter(pSongIter.GetSong(), null, oGlobalEdit, false);
            }
            else
            {
                pIterToUse = pSongIter;
            }

            Instrument oInstrumentTemplate = new Instrument();
            if (eMethod == PasteMethod.INSERT)
            {
                // All types are shown so DeleteRange removes every message inside the inserted
                // time, not just the visible ones.
                if (pSongIter.GetViewFilter() != null)
                {
                    pSongIter.GetViewFilter().SetTempShowType(MidiMsg.MidiMsgType.MIDIMSG_UNDEFINED, -1);
                }

                // Each copy inserted the clip length at its own start, so the copies are taken
                // out from the last to the first, the clip length at each. INSERT leaves pUndoSong
                // null, so deleting the inserted time is the whole undo.
                for (int i = GetNumCopies() - 1; i >= 0; i--)
                {
                    // With a clip of 480 ticks, a gap of 0, three copies and a paste time of 1000,
                    // this deletes 480 ticks at 1960, then at 1480, then at 1000.
                    pIterToUse.DeleteRange(oAtTime + (pPasteSong.GetSongLengthWithLastNote().ticks + GetTicksBetweenCopies()) * i, pPasteSong.GetSongLengthWithLastNote());
                }

                if (pSongIter.GetViewFilter() != null)
                {
                    pSongIter.GetViewFilter().RestoreShowType();
                }
            }
            else
            {
                // MIX and OVERWRITE added no time, so Undo clears the whole pasted span and
                // discards what it took out in pClip. With three copies of 480 ticks, a gap of 20
                // and a paste time of 1000, the span runs from 1000 to 1000 + 500 × 3 = 2500.
                Song pClip = null;
                pIterToUse.ClearBlock(oAtTime, oAtTime + ((pPasteSong.GetSongLengthWithLastNote().ticks + GetTicksBetweenCopies()) * GetNumCopies()),
                             ref pClip);
                // What Execute saved is laid back with OVERWRITE onto the now empty span, on its
                // own tracks.
                if (pUndoSong != null)
                {
                    pIterToUse.PasteBlock(oAtTime, RenroRel.MSong.SongIter.PasteMethod.OVERWRITE, RenroRel.MSong.SongIter.TrackAssignMethod.PASTE_VERBATIM, oInstrumentTemplate, 0, 0, pUndoSong);
                }
            }

            this.SongIterFromFilterCleanup();
        }

        public override void Execute()
        {
            // O(N)
            if (pPasteSong == null)
            {
                // The clip is fixed at the first Execute, so a later change to the clipboard does
                // not change what a redo pastes.
                pPasteSong = oGlobalEdit.GetClipboard();
            }

            // The paste source is walked by its own unfiltered iterator from tick 0 to its end.
            // pPasteSong then refers to the song returned in pTmpSong, not the one passed in or
            // taken from the clipboard.
            if (pSongIter == null)
            {
                SongIter oIterForPasteSong = new SongIter(pPasteSong, null, oGlobalEdit, false);

                Song pTmpSong = null;
                oIterForPasteSong.CopyBlock(0, pPasteSong.GetSongLengthWithLastNote(), ref pTmpSong, true); // Makes a copy, keeps its times.
                pPasteSong = pTmpSong;
            }

            this.SongIterFromFilter();

            // INSERT needs no saved block, because Undo removes the inserted time instead.
            if (eMethod == PasteMethod.MIX ||
                eMethod == PasteMethod.OVERWRITE)
            {
                SongIter pIterToUse = null;

                // If not just overwriting into the same track, instrument, channel, but rather assigning track number by channel and instrument number,
                // then need a Song iter to represent the entire song in order to overwrite into multiple tracks.
                if (eAssignTrackMethod == TrackAssignMethod.ASSIGN_TRACK_BY_CHANNEL_AND_INSTRUMENT)
                {
                    pIterToUse = new SongIter(pSongIter.GetSong(), null, oGlobalEdit, false);
                }
                else
                {
                    pIterToUse = pSongIter;
                }

                // Everything is shown while copying, so the saved block holds every type the paste
                // may overwrite.
                if (pSongIter.GetViewFilter() != null)
                {
                    pSongIter.GetViewFilter().SetTempShowType(MidiMsg.MidiMsgType.MIDIMSG_UNDEFINED, -1);
                }

                // Covers the same span that Undo later clears, worked out with the same length
                // formula.
                pIterToUse.CopyBlock(oAtTime, oAtTime + ((pPasteSong.GetSongLengthWithLastNote().ticks + GetTicksBetweenCopies()) * GetNumCopies()),
                             ref pUndoSong, true);

                if (pSongIter.GetViewFilter() != null)
                {
                    pSongIter.GetViewFilter().RestoreShowType();
                }
            }

            // The step from one copy's start to the next is the clip length plus the gap. For
            // example, 480 + 20 gives copies at 1000, 1500 and 2000.
            MidiTime iNumTicksToCopy = pPasteSong.GetSongLengthWithLastNote() + GetTicksBetweenCopies();
            MidiTime oCurTime = new MidiTime(oAtTime.ticks);

            // With more than one copy and a step of zero or less, every copy would start at the
            // same time or move backwards, so then nothing is pasted. A single copy is pasted
            // whatever the step.
            if ((GetNumCopies() == 1) || (iNumTicksToCopy > 0))
            {
                for (int i = 0; i < GetNumCopies(); i++)
                {
                    // Each paste runs with every type shown and restores the filter at once, so
                    // the filter is never left switched between copies.
                    if (pSongIter.GetViewFilter() != null)
                    {
                        pSongIter.GetViewFilter().SetTempShowType(MidiMsg.MidiMsgType.MIDIMSG_UNDEFINED, -1);
                    }

                    // The local enums reach SongIter by value cast; note that the order of the
                    // arguments is instrument, channel, track.
                    pSongIter.PasteBlock(oCurTime, (SongIter.PasteMethod)GetMethod(), (SongIter.TrackAssignMethod)(eAssignTrackMethod),
                                           GetPlacementInstrument(), GetPlacementChannel(), GetPlacementTrack(),
                                           pPasteSong);

                    if (pSongIter.GetViewFilter() != null)
                    {
                        pSongIter.GetViewFilter().RestoreShowType();
                    }

                    oCurTime += iNumTicksToCopy;
                }
            }

            this.SongIterFromFilterCleanup();
        }

        public override string GetCommandName()
        {
            // O(1)
            return "Paste Block";
        }

        private SongIter GetSongIter() { return pSongIter; }
        private MidiTime GetAtTime() { return oAtTime; }
        private PasteMethod GetMethod() { return eMethod; }
        private ushort GetPlacementTrack() { return iPlacementTrack; }
        private byte GetPlacementChannel() { return iPlacementChannel; }
        private Instrument GetPlacementInstrument() { return oPlacementInstrument; }
        private Song GetPasteSong() { return pPasteSong; }
        private int GetNumCopies() { return iNumCopies; }
        private int GetTicksBetweenCopies() { return iTicksBetweenCopies; }

        private MidiTime oAtTime;
        private PasteMethod eMethod;
        private ushort iPlacementTrack;
        private byte iPlacementChannel;
        private Instrument oPlacementInstrument;
        private Song pPasteSong;
        private int iNumCopies;
        private int iTicksBetweenCopies;
        public TrackAssignMethod eAssignTrackMethod;
        private Song pUndoSong;
        private GlobalEdit oGlobalEdit;
    }



    /// <summary>
    /// Opens oAmountTime of empty time at oAtTime; Undo deletes the same amount at the same time,
    /// so nothing needs saving.
    /// </summary>
    public class MC_InsertSpace : MC_UndoableSongIter
    {
        public MC_InsertSpace(RenroRel.MSong.SongIter pPSelectIter, MidiTime oPAtTime, MidiTime oPAmountTime)
                :base((int)MusicCommandEnum.MusicCmmdType.INSERT_SPACE)
        {
            // O(1)
            pSelectIter = pPSelectIter;
            oAtTime = oPAtTime;
            oAmountTime = oPAmountTime;
        }

        public override bool CanUndo()
        {
            // O(1)
            return true;
        }

        public override void Undo()
        {
            // O(1)
            this.SongIterFromFilter();

            pSongIter.DeleteRange(oAtTime, oAmountTime);

            this.SongIterFromFilterCleanup();
        }

        public override void Execute()
        {
            // O(1)
            this.SongIterFromFilter();
            // Unlike the block commands here, this does not change the view filter around the
            // edit.
            pSongIter.InsertSpace(oAtTime, oAmountTime);
            this.SongIterFromFilterCleanup();
        }

        public override string GetCommandName()
        {
            // O(1)
            return "Insert Space";
        }

        private SongIter GetSongIter() { return pSongIter; }
        private MidiTime GetAtTime() { return oAtTime; }
        private MidiTime GetAmountTime() { return oAmountTime; }

        private MidiTime oAtTime;
        private MidiTime oAmountTime;
    }


    /// <summary>
    /// Deletes a stretch of time and keeps a copy of what it held; Undo reopens the gap and mixes
    /// the copy back in.
    /// </summary>
    public class MC_DeleteSpace : MC_UndoableSongIter
    {
        public MC_DeleteSpace(RenroRel.MSong.SongIter pPSelectIter, MidiTime oPAtTime, MidiTime oPAmountTime)
                :base((int)MusicCommandEnum.MusicCmmdType.DELETE_SPACE)
        {
            // O(1)
            pSelectIter = pPSelectIter;
            oAtTime = oPAtTime;
            oAmountTime = oPAmountTime;
            pUndoSong = null;
        }

        public override bool CanUndo()
        {
            // O(1)
            return true;
        }

        public override void Undo()
        {
            // O(1)
            this.SongIterFromFilter();

            // Undo does nothing at all until Execute has saved a copy, including not reopening the
            // time.
            if (pUndoSong != null)
            {
                Instrument oInstrumentTemplate = new Instrument();
                // The order matters: the gap is opened first, so the saved copy pasted at oAtTime
                // lands back in it and not on top of the music that was moved up.
                pSongIter.InsertSpace(oAtTime, oAmountTime);
                pSongIter.PasteBlock(oAtTime, RenroRel.MSong.SongIter.PasteMethod.MIX, RenroRel.MSong.SongIter.TrackAssignMethod.PASTE_VERBATIM, oInstrumentTemplate, 0, 0, pUndoSong);
            }

            this.SongIterFromFilterCleanup();
        }

        public override void Execute()
        {
            // O(N)
            this.SongIterFromFilter();

            if (pSongIter.GetViewFilter() != null)
            {
                // All types are shown so the copy and the delete act on every message in the
                // range, not only the visible ones.
                pSongIter.GetViewFilter().SetTempShowType(MidiMsg.MidiMsgType.MIDIMSG_UNDEFINED, -1);
            }

            // The last tick copied is oAtTime + amount - 1. For example, at 960 with 480 ticks,
            // ticks 960 to 1439 are copied, matching the span DeleteRange removes.
            pSongIter.CopyBlock(oAtTime, oAtTime + GetAmountTime() - 1, ref pUndoSong, true);

            pSongIter.DeleteRange(oAtTime, oAmountTime);

            if (pSongIter.GetViewFilter() != null)
            {
                pSongIter.GetViewFilter().RestoreShowType();
            }

            this.SongIterFromFilterCleanup();
        }

        public override string GetCommandName()
        {
            // O(1)
            return "Delete Space";
        }

        private SongIter GetSongIter() { return pSongIter; }
        private MidiTime GetAtTime() { return oAtTime; }
        private MidiTime GetAmountTime() { return oAmountTime; }

        private MidiTime oAtTime;
        private MidiTime oAmountTime;
        private Song pUndoSong;
    }


    /// <summary>
    /// Puts one message at a given time; Undo finds the message at that time and deletes it.
    /// </summary>
    public class MC_PutMsgAtTime : MC_UndoableSongIter
    {
        public MC_PutMsgAtTime(RenroRel.MSong.SongIter pPSelectIter, MidiTime oPAtTime, MidiMsg pPMsg)
                : base((int)MusicCommandEnum.MusicCmmdType.ADD_MSG_AT_TIME)
        {
            // O(1)
            oAtTime = oPAtTime;
            pSelectIter = pPSelectIter;
            pMsg = pPMsg;
        }

        public override bool CanUndo()
        {
            // O(1)
            return true;
        }

        public override void Undo()
        {
            // O(1)
            this.SongIterFromFilter();
            // Shows every type, as the callers do only around Execute, so undo finds the lyric,
            // slur or cue it put.
            pSongIter.GetViewFilter().SetTempShowType(MidiMsg.MidiMsgType.MIDIMSG_UNDEFINED, -1);
            pSongIter.GoToClosestTimeAfter(oAtTime);
            // Deletes only when a time at or after oAtTime exists; otherwise Undo leaves the song
            // as it is.
            if (pSongIter.TimeNotEnd())
            {
                // Receives the amount of time removed by the delete, which is not used here.
                MidiTime oAmtTimeDeleted = new MidiTime(0);
                pSongIter.DeleteCurrentMsgWithPointer(pMsg, false, ref oAmtTimeDeleted);
            }
            pSongIter.GetViewFilter().RestoreShowType();
            this.SongIterFromFilterCleanup();
        }

        public override void Execute()
        {
            // O(N)
            this.SongIterFromFilter();

            // The song is told about the message's track, channel and instrument before the
            // message is added.
            pSong.NotifyTrackActivity(pMsg.GetTrack(), pMsg.GetChannel(), new Instrument(pMsg.GetInstrument()));

            pSongIter.PutMessageAtTime(pMsg, oAtTime);
            // Moves the selection to the new message's time and runs IsMsgAtTime on it; the result
            // is not used here.
            pSelectIter.GoToClosestTimeAfter(oAtTime);
            pSelectIter.IsMsgAtTime(pMsg);
            // From here on the command holds a separate copy, so the next Execute puts a new
            // object rather than the one now in the song.
            pMsg = pMsg.MakeCopy();

            this.SongIterFromFilterCleanup();
        }

        public override string GetCommandName()
        {
            // O(1)
            return "Put Item";
        }

        public SongIter GetSongIter() { return pSongIter; }
        public MidiTime GetAtTime() { return oAtTime; }
        public MidiMsg GetMsg() { return pMsg; }

        private MidiMsg pMsg;
        private MidiTime oAtTime;
    }


    /// <summary>
    /// Base for commands that change the notes at one time: it records the selected note's pitch
    /// and time, and Undo puts back the notes that the subclass's Execute stored with SetOldNotes.
    /// </summary>
    public class MC_SaveNotesBase : MC_UndoableSongIter
    {
        public List<MidiMsgNote> pOldNotes;
        public byte ucNotePitchOn;
        public MidiTime oAtTime;

        public MC_SaveNotesBase(int iPType, RenroRel.MSong.SongIter pPSelectIter)
                : base(iPType)
        {
            // O(N)
            pSelectIter = pPSelectIter;
            // The selected message must be a note; the cast throws InvalidCastException for any
            // other message class.
            ucNotePitchOn = ((MidiMsgNote)pSelectIter.MsgX()).GetPitch();
            pOldNotes = null;
            oAtTime = pSelectIter.GetCurrentTime();
        }

        public override bool CanUndo()
        {
            // O(1)
            return true;
        }

        public override void Undo()
        {
            // O(R)
            this.SongIterFromFilter();
            // GetOldNotes hands over the list and clears it, so a second Undo with no Execute in
            // between finds null and does nothing.
            pOldNotes = GetOldNotes();
            if (pOldNotes != null)
            {
                pSongIter.GoToClosestTimeAfter(oAtTime);
                if (pSongIter.TimeNotEnd())
                {
                    pSongIter.ReplaceNotes(pOldNotes);
                    // The selection is the cursor, unless the command has let it go.
                    SongIter oCursor = (pSelectIter != null) ? pSelectIter : pSongIter;
                    oCursor.GoToClosestTimeAfter(oAtTime);
                    // Walks forward to the first note whose pitch equals the one selected at
                    // construction. For example, with pitch 60 selected before a chord change, the
                    // cursor ends on the restored note with pitch 60.
                    while (oCursor.MsgNotEnd() == true)
                    {
                        if (oCursor.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
                        {
                            if (((MidiMsgNote)oCursor.MsgX()).GetPitch() == GetNotePitchOn())
                            {
                                break;
                            }
                        }
                        oCursor.MsgNext();
                    }
                    // When no note matched, the cursor is sent to the top with MsgToTop rather
                    // than left at the end.
                    if (!oCursor.MsgNotEnd())
                    {
                        oCursor.MsgToTop();
                    }
                }
            }
            this.SongIterFromFilterCleanup();
        }

        public SongIter GetSongIter()
        {
            return pSongIter;
        }

        /// <summary>
        /// Subclasses store here the list returned by their chord operation; a null list leaves
        /// Undo with nothing to do.
        /// </summary>
        public void SetOldNotes(List<MidiMsgNote> pPOldNotes)
        {
            pOldNotes = pPOldNotes;
        }

        public List<MidiMsgNote> GetOldNotes()
        {
            List<MidiMsgNote> pRetVal = pOldNotes;
            pOldNotes = null;
            return pRetVal;
        }

        public byte GetNotePitchOn()
        {
            return ucNotePitchOn;
        }
    }
    /// <summary>
    /// Changes the chord at the selected note, in the direction iDirection, using the given Chords
    /// set; the notes it replaces are saved for Undo.
    /// </summary>
    public class MC_ChordIter : MC_SaveNotesBase
    {
        public MC_ChordIter(RenroRel.MSong.SongIter pPSongIter, int iPDirection, RenroRel.MSong.Chords oChords)
                : base((int)MusicCommandEnum.MusicCmmdType.CHORD_ITER, pPSongIter)
        {
            // O(1)
            oGlChords = oChords;
            iDirection = iPDirection;
            pOldNotes = null;
            // A copy of the selected message lets Execute find the same message again with
            // GetMessageThatMatches after other edits.
            pMsgAtPos = pSelectIter.MsgX().MakeCopy();
        }

        public override string GetCommandName()
        {
            // O(1)
            return "Chord";
        }

        public override void Execute()
        {
            // O(R)
            this.SongIterFromFilter();
            pSongIter.GoToClosestTimeAfter(oAtTime);
            pSongIter.GetMessageThatMatches(pMsgAtPos);
            // Only when a time was found is the chord changed and the selection moved to the
            // matching message.
            if (pSongIter.TimeNotEnd())
            {
                SetOldNotes(pSongIter.ChordIter(GetDirection(), oGlChords));
                pSelectIter.GetMessageThatMatches(pMsgAtPos);
            }
            this.SongIterFromFilterCleanup();
        }

        private int GetDirection()
        {
            return iDirection;
        }

        private int iDirection;
        private RenroRel.MSong.MidiMsg pMsgAtPos;
        private RenroRel.MSong.Chords oGlChords;
    }

    /// <summary>
    /// Inverts the chord at the selected note upwards and saves the replaced notes for Undo; it
    /// shares its command type with MC_ChordInvertDown.
    /// </summary>
    public class MC_ChordInvertUp : MC_SaveNotesBase
    {
        public MC_ChordInvertUp(RenroRel.MSong.SongIter pPSongIter) : base((int)MusicCommandEnum.MusicCmmdType.CHORD_INVERT, pPSongIter)
        {
            // O(1)
            pOldNotes = null;
            // The copy lets Execute find the selected message again by matching.
            pMsgAtPos = pSelectIter.MsgX().MakeCopy();
        }

        public override string GetCommandName()
        {
            // O(1)
            return "Chord Invert Up";
        }
        public override void Execute()
        {
            // O(1)
            this.SongIterFromFilter();
            pSongIter.GoToClosestTimeAfter(oAtTime);
            pSongIter.GetMessageThatMatches(pMsgAtPos);
            if (pSongIter.TimeNotEnd())
            {
                SetOldNotes(pSongIter.ChordInvertUp());
            }
            this.SongIterFromFilterCleanup();
        }

        private RenroRel.MSong.MidiMsg pMsgAtPos;
    }

    /// <summary>
    /// Inverts the chord at the selected note downwards and saves the replaced notes for Undo.
    /// </summary>
    public class MC_ChordInvertDown : MC_SaveNotesBase
    {
        public MC_ChordInvertDown(RenroRel.MSong.SongIter pPSongIter) : base((int)MusicCommandEnum.MusicCmmdType.CHORD_INVERT, pPSongIter)
        {
            // O(1)
            pOldNotes = null;
            pMsgAtPos = pSelectIter.MsgX().MakeCopy();
        }

        public override string GetCommandName()
        {
            // O(1)
            return "Chord Invert Down";
        }
        public override void Execute()
        {
            // O(1)
            this.SongIterFromFilter();
            pSongIter.GoToClosestTimeAfter(oAtTime);
            pSongIter.GetMessageThatMatches(pMsgAtPos);
            if (pSongIter.TimeNotEnd())
            {
                SetOldNotes(pSongIter.ChordInvertDown());
            }
            this.SongIterFromFilterCleanup();
        }

        private RenroRel.MSong.MidiMsg pMsgAtPos;
    }

    /// <summary>
    /// Applies ChordAnchor with a note offset to the chord at the selected note and saves the
    /// replaced notes for Undo.
    /// </summary>
    public class MC_ChordAnchor : MC_SaveNotesBase
    {
        public MC_ChordAnchor(RenroRel.MSong.SongIter pSongIter, int noteOffset) : base((int)MusicCommandEnum.MusicCmmdType.CHORD_ANCHOR, pSongIter)
        {
            // O(1)
            pMsgAtPos = pSelectIter.MsgX().MakeCopy();
            iNewNoteOffset = noteOffset;
        }

        public override string GetCommandName()
        {
            // O(1)
            return "Chord Anchor";
        }
        public override void Execute()
        {
            // O(1)
            this.SongIterFromFilter();
            pSongIter.GoToClosestTimeAfter(oAtTime);
            pSongIter.GetMessageThatMatches(pMsgAtPos);
            if (pSongIter.TimeNotEnd())
            {
                SetOldNotes(pSongIter.ChordAnchor(GetNewNoteOffset()));
            }
            this.SongIterFromFilterCleanup();
        }

        private int GetNewNoteOffset()
        {
            return iNewNoteOffset;
        }

        private RenroRel.MSong.MidiMsg pMsgAtPos;
        private int iNewNoteOffset;
    }
    /// <summary>
    /// Inserts a message before the selected time with a delta time; Undo deletes oDeltaTime of
    /// time at the recorded time.
    /// </summary>
    public class MC_InsertMsg : MC_UndoableSongIter
    {
        public MC_InsertMsg(RenroRel.MSong.SongIter pPSelectIter, MidiMsg pPMsg, MidiTime oPDeltaTime)
                : base((int)MusicCommandEnum.MusicCmmdType.INSERT_MSG)
        {
            // O(1)
            oDeltaTime = oPDeltaTime;
            pSelectIter = pPSelectIter;
            pMsg = pPMsg;
            // The time is taken from the selection when the command is built, not when it runs, so
            // redo and undo use the same place.
            oAtTime = pSelectIter.GetCurrentTime();
        }

        public override bool CanUndo()
        {
            // O(1)
            return true;
        }

        public override void Undo()
        {
            // O(1)
            this.SongIterFromFilter();
            pSongIter.DeleteRange(oAtTime, oDeltaTime);
            this.SongIterFromFilterCleanup();
        }

        public override void Execute()
        {
            // O(N)
            this.SongIterFromFilter();

            pSong.NotifyTrackActivity(pMsg.GetTrack(), pMsg.GetChannel(), new Instrument(pMsg.GetInstrument()));

            pSongIter.GoToClosestTimeAfter(oAtTime);
            // Inserts only if a time at or after oAtTime exists; Undo still deletes the range
            // either way.
            if (pSongIter.TimeNotEnd())
            {
                pSongIter.InsertMsgBefore(oDeltaTime, pMsg);
                // The command keeps a separate copy, so a redo inserts a new object and not the
                // one now in the song.
                pMsg = pMsg.MakeCopy();
            }

            this.SongIterFromFilterCleanup();
        }

        public override string GetCommandName()
        {
            // O(1)
            return "Insert Item";
        }

        private SongIter GetSongIter() { return pSongIter; }
        private MidiMsg GetMsg() { return pMsg; }
        private MidiTime GetDeltaTime() { return oDeltaTime; }

        private MidiMsg pMsg;
        private MidiTime oDeltaTime;
        private MidiTime oAtTime;
    }

    /// <summary>
    /// Adds a message at the selected time, saves the notes it replaces, and then lets go of the
    /// selection.
    /// </summary>
    class MC_AddMultipleMsg : MC_SaveNotesBase
    {
        /// <summary>
        /// The base constructor reads the selection's pitch, so the selection must be on a note
        /// here too.
        /// </summary>
        public MC_AddMultipleMsg(RenroRel.MSong.SongIter pPSelectIter, MidiMsg pPMsg)
                : base((int)MusicCommandEnum.MusicCmmdType.ADD_MULTIPLE_MSG, pPSelectIter)
        {
            // O(N)
            pSelectIter = pPSelectIter;
            pMsg = pPMsg;
        }

        public override void Execute()
        {
            // O(N)
            this.SongIterFromFilter();

            pSongIter.GoToClosestTimeAfter(oAtTime);

            if (pSongIter.TimeNotEnd())
            {
                pSong.NotifyTrackActivity(pMsg.GetTrack(), pMsg.GetChannel(), new Instrument(pMsg.GetInstrument()));

                // AddMessageWithOldNoteSave returns the notes that were there before, and these
                // are what Undo puts back.
                SetOldNotes(pSongIter.AddMessageWithOldNoteSave(pMsg));
                pMsg = pMsg.MakeCopy();
                if (pSelectIter != null)
                {
                    pSelectIter.GetMessageThatMatches(pMsg);
                    // With pSelectIter null, the base Undo moves pSongIter instead of the
                    // selection.
                    pSelectIter = null;
                }
            }

            this.SongIterFromFilterCleanup();
        }

        public override string GetCommandName()
        {
            // O(1)
            return "Add Multiple Note";
        }

        private MidiMsg GetMsg() { return pMsg; }

        private MidiMsg pMsg;
    }


    /// <summary>
    /// Transposes a time range by a number of half steps; Undo transposes the same range by the
    /// negative amount, for example +3 then -3.
    /// </summary>
    public class MC_Transpose : MC_UndoableSongIter
    {

        public MC_Transpose(RenroRel.MSong.SongIter pPSelectIter, MidiTime oPStartTime, MidiTime oPEndTime, int iPHalfStepAdjust)
                :base((int)MusicCommandEnum.MusicCmmdType.TRANSPOSE_BLOCK)
        {
            // O(1)
            pSelectIter = pPSelectIter;
            oStartTime = oPStartTime;
            oEndTime = oPEndTime;
            iHalfStepAdjust = iPHalfStepAdjust;
        }

        public override bool CanUndo()
        {
            // O(1)
            return true;
        }

        public override void Undo()
        {
            // O(1)
            this.SongIterFromFilter();

            pSongIter.TransposeBlock(GetStartTime(), GetEndTime(), -GetHalfStepAdjust());

            this.SongIterFromFilterCleanup();
        }

        public override void Execute()
        {
            // O(R)
            this.SongIterFromFilter();

            pSongIter.TransposeBlock(GetStartTime(), GetEndTime(), GetHalfStepAdjust());

            this.SongIterFromFilterCleanup();
        }

        public override string GetCommandName()
        {
            // O(1)
            return "Transpose";
        }

        private SongIter GetSongIter()  { return pSongIter; }
        private MidiTime GetStartTime() { return oStartTime; }
        private MidiTime GetEndTime()   { return oEndTime; }
        private int GetHalfStepAdjust() { return iHalfStepAdjust; }

        private MidiTime oStartTime;
        private MidiTime oEndTime;
        private int iHalfStepAdjust;
    }


    class MC_SelectionProperties : MC_UndoableSongIter
    {
        /// <summary>
        /// iPCresendo, iPNewVelocity and iPNewChannel are kept as int and cut to byte only when
        /// Execute runs.
        /// </summary>
        public MC_SelectionProperties(RenroRel.MSong.SongIter pPSelectIter, MidiTime oPStartTime, MidiTime oPEndTime,
                                      bool bPVelocityByPercent, int iPNewVelocity,
                                      int iPCresendo, Instrument oPNewInstrument, int iPNewChannel)
                :base((int)MusicCommandEnum.MusicCmmdType.SELECTION_PROPERTIES)
        {
            // O(1)
            pSelectIter = pPSelectIter;
            oStartTime = oPStartTime;
            oEndTime = oPEndTime;
            bVelocityByPercent = bPVelocityByPercent;
            iNewVelocity = iPNewVelocity;
            iCresendo = iPCresendo;
            oNewInstrument = oPNewInstrument;
            iNewChannel = iPNewChannel;
            pUndoSong = null;
        }

        public override bool CanUndo()
        {
            return true;
        }

        public override void Undo()
        {
            // O(1)
            this.SongIterFromFilter();

            // Lays the saved selection back with OVERWRITE onto the range, on its own tracks, over
            // the changed messages.
            if (pUndoSong != null)
            {
                Instrument oInstrumentTemplate = new Instrument();
                pSongIter.PasteBlock(oStartTime, RenroRel.MSong.SongIter.PasteMethod.OVERWRITE, RenroRel.MSong.SongIter.TrackAssignMethod.PASTE_VERBATIM, oInstrumentTemplate, 0, 0, pUndoSong);
            }

            this.SongIterFromFilterCleanup();
        }

        public override void Execute()
        {
            // O(N) to copy the selection for undo.
            this.SongIterFromFilter();

            if (pSongIter.GetViewFilter() != null)
            {
                // All types are shown so the undo copy holds every message the change can touch.
                pSongIter.GetViewFilter().SetTempShowType(MidiMsg.MidiMsgType.MIDIMSG_UNDEFINED, -1);
            }

            pSongIter.CopyBlock(oStartTime, oEndTime, ref pUndoSong, true);

            if (pSongIter.GetViewFilter() != null)
            {
                pSongIter.GetViewFilter().RestoreShowType();
            }

            // O(N) to change the selection, to new velocity, new start time
            pSongIter.SelectionChangeProperties(GetStartTime(), GetEndTime(), bVelocityByPercent, (byte)iNewVelocity, (byte)iCresendo,
                                                oNewInstrument, (byte)iNewChannel);

            this.SongIterFromFilterCleanup();
        }

        public override string GetCommandName()
        {
            // O(1)
            return "Selection Properties";
        }

        private SongIter GetSongIter() { return pSongIter; }
        private MidiTime GetStartTime() { return oStartTime; }
        private MidiTime GetEndTime() { return oEndTime; }
        private int GetNewVelocity() { return iNewVelocity; }
        private int GetCresendo() { return iCresendo; }
        private Instrument GetNewInstrument() { return oNewInstrument; }
        private int GetNewChannel() { return iNewChannel; }

        private MidiTime oStartTime;
        private MidiTime oEndTime;
        private bool bVelocityByPercent;
        private int iNewVelocity;
        private int iCresendo;
        private Instrument oNewInstrument;
        private int iNewChannel;
        private Song pUndoSong;
    }
}
