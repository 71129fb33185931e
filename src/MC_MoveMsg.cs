/*
 * Commands that change a song: moving one message in time, fitting or quantizing a block, setting
 * tempo or a time and key signature, deleting a track or a time/key entry, appending another song,
 * setting track and song properties, and clearing, copying, cutting or deleting messages. Each
 * passes its MusicCmmdType, cast to int, to the CPCommand base, captures its inputs at
 * construction and does its work in Execute on a new SongIter over the song. The undoable commands
 * keep a copy of the message or a snapshot of song data, and in Undo find the place in the song
 * again by time. MC_UndoableSongIter is the base for the clear, copy, cut and delete commands:
 * they call SongIterFromFilter at the start of Execute or Undo to get a working iterator with its
 * own view filter, and SongIterFromFilterCleanup at the end.
 */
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
    /// Moves one message by a signed tick amount and moves it back on Undo, keeping the caller's
    /// selection on the moved message when the move succeeds.
    /// </summary>
    public class MC_MoveMsg : CommandPattern.CPCommand
    {
        /// <summary>
        /// The caller's selection iterator, not a copy; both Execute and Undo re-point it after a
        /// successful move so the selection follows the message.
        /// </summary>
        private SongIter pSelectIter;
        private MidiSong pSong;
        private MidiTime oAtTime;
        /// <summary>
        /// A copy of the selected message, taken at construction. It is never put into the song; it
        /// only serves to pick out the live message at a given time through GetMessageThatMatches.
        /// </summary>
        private MidiMsg msg;
        private MidiTime oTimeMoveAmount;
        private bool bDrag;

        public MC_MoveMsg(SongIter pPSelectIter, MidiTime oPTimeMoveAmount, bool bPDrag)
            : base((int)MusicCommandEnum.MusicCmmdType.MOVE_MSG)
        {
            // The time and the message are read from the selection before anything changes,
            // because both Execute and Undo later work from these two values.
            oAtTime = pPSelectIter.GetCurrentTime();
            msg = pPSelectIter.MsgX().MakeCopy();
            oTimeMoveAmount = oPTimeMoveAmount;
            pSong = pPSelectIter.GetSong();
            pSelectIter = pPSelectIter;
            bDrag = bPDrag;
        }
        public override bool CanUndo()
        {
            return true;

        }
        public override void Undo()
        {
            SongIter pSongIter = new SongIter(pSong, null, null, false);
            // Undo looks for the message where Execute put it. Example: a message at tick 480
            // moved by 240 is searched for at tick 720 and then moved by -240.
            MidiTime oUndoStartTime = new MidiTime(oAtTime.ticks + oTimeMoveAmount.ticks);
            // A new unfiltered iterator is used, so the message can be found even if the
            // selection's view filter would hide it.
            pSongIter.GoToClosestTimeAfter(oUndoStartTime);
            // A refused move (before time 0) left the message where it was, so there is nothing to undo.
            if (pSongIter.TimeNotEnd() && pSongIter.GetCurrentTime() == oUndoStartTime)
            {
                if (pSongIter.GetMessageThatMatches(msg) != null)
                {
                    // The selection is re-pointed only if the move succeeded, and only when the
                    // iterator lands exactly on the original time. Otherwise it is left wherever
                    // GoToClosestTimeAfter put it.
                    if (pSongIter.MoveMsgInTime((MidiTime)(-oTimeMoveAmount.ticks), bDrag))
                    {
                        pSelectIter.GoToClosestTimeAfter(oAtTime);
                        if (pSelectIter.GetCurrentTime() == oAtTime)
                            pSelectIter.GetMessageThatMatches(msg);
                    }
                }
            }
        }
        public override void Execute()
        {
            SongIter pSongIter = new SongIter(pSong, null, null, false);
            // Unlike Undo, this does not require the iterator to land exactly on oAtTime;
            // GetMessageThatMatches returning null at the landed time is what stops the move.
            pSongIter.GoToClosestTimeAfter(oAtTime);
            if (pSongIter.TimeNotEnd())
            {
                if (pSongIter.GetMessageThatMatches(msg) != null)
                {
                    // The move is done by the working iterator; the selection is touched only when
                    // MoveMsgInTime reports success, with bDrag passed on unchanged.
                    if (pSongIter.MoveMsgInTime(oTimeMoveAmount, bDrag))
                    {
                        // The selection goes to the new time oAtTime + oTimeMoveAmount. If it
                        // lands on a later time instead, the message is not re-selected and the
                        // selection stays at that later time.
                        pSelectIter.GoToClosestTimeAfter(oAtTime + oTimeMoveAmount);
                        if (pSelectIter.GetCurrentTime() == oAtTime + oTimeMoveAmount)
                            pSelectIter.GetMessageThatMatches(msg);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Stretches or squeezes the span from oStartTime to oEndTime to length oFitToTime for the
    /// messages the view filter passes. It cannot be undone.
    /// </summary>
    class MC_FitToTime : CommandPattern.CPCommand
    {
        private MidiSong pSong;
        private ViewFilter pViewFilt;
        private MidiTime oStartTime;
        private MidiTime oEndTime;
        private MidiTime oFitToTime;
        private bool bShrinkExpandRestOfSong;

        public MC_FitToTime(SongIter pPSelectIter, MidiTime oPStartTime, MidiTime oPEndTime,
                        MidiTime oPFitToTime, bool bPShrinkExpandRestOfSong)
            : base((int)MusicCommandEnum.MusicCmmdType.FIT_BLOCK_TO_TIME)
        {
            pSong = pPSelectIter.GetSong();
            // A separate ViewFilter built from the selection's filter at construction, so changing
            // the selection's filter before Execute does not change what this command acts on.
            pViewFilt = new ViewFilter(pPSelectIter.GetViewFilter());
            oStartTime = oPStartTime;
            oEndTime = oPEndTime;
            oFitToTime = oPFitToTime;
            bShrinkExpandRestOfSong = bPShrinkExpandRestOfSong;
        }
        public override bool CanUndo()
        { return false; }

        public override void Execute()
        {
            SongIter pSongIter = new SongIter(pSong, pViewFilt, null, false);
            // bShrinkExpandRestOfSong is handed to FitToTime unchanged; this command does no
            // checking of the times itself.
            pSongIter.FitToTime(oStartTime, oEndTime, oFitToTime, bShrinkExpandRestOfSong);
        }
    }

    /// <summary>
    /// Aligns the notes of a block to a tick spacing, either their beginnings, their durations or
    /// both, depending on the two flags. It cannot be undone.
    /// </summary>
    class MC_Quantize : CommandPattern.CPCommand
    {
        private MidiSong pSong;
        private ViewFilter pViewFilt;
        private MidiTime oStartTime;
        private MidiTime oEndTime;
        private long lAlignToTicks;
        private bool bNoteBeginnings;
        private bool bNoteDurations;

        public MC_Quantize(SongIter pPSelectIter, MidiTime oPStartTime, MidiTime oPEndTime,
                                         long lPAlignToTicks, bool bPNoteBeginnings, bool bPNoteDurations)
            : base((int)MusicCommandEnum.MusicCmmdType.QUANTIZE_BLOCK)
        {
            pSong = pPSelectIter.GetSong();
            // Unlike MC_FitToTime, the selection's filter is kept by reference, so any change made
            // to that filter object before Execute alters which messages get aligned.
            pViewFilt = pPSelectIter.GetViewFilter();
            oStartTime = oPStartTime;
            oEndTime = oPEndTime;
            lAlignToTicks = lPAlignToTicks;
            bNoteBeginnings = bPNoteBeginnings;
            bNoteDurations = bPNoteDurations;
        }
        public override bool CanUndo()
        {
            return false;
        }

        public override void Execute()
        {
            SongIter pSongIter = new SongIter(pSong, pViewFilt, null, false);
            // The three trailing arguments are fixed, so every quantize passes AlignBlock the same
            // values for them.
            pSongIter.AlignBlock(GetStartTime(), GetEndTime(), GetAlignToTicks(),
                             GetChangeNoteBeginnings(), GetChangeNoteDurations(), true, false, false);
        }

        private MidiTime GetStartTime()
        {
            return this.oStartTime;
        }

        private MidiTime GetEndTime()
        {
            return this.oEndTime;
        }

        private long GetAlignToTicks()
        {
            return this.lAlignToTicks;
        }

        private bool GetChangeNoteBeginnings()
        {
            return this.bNoteBeginnings;
        }

        private bool GetChangeNoteDurations()
        {
            return this.bNoteDurations;
        }

    }

    /// <summary>
    /// Sets a tempo at a time in the song. It cannot be undone.
    /// </summary>
    class MC_SetTempo : CommandPattern.CPCommand
    {
        private MidiSong pSong;
        private MidiTime oAtTime;
        private uint ulTempo;
        private bool bJustChange;
        /// <summary>
        /// Public and passed by ref to SetTempo, so after Execute it holds whatever index SetTempo
        /// writes back, and callers read it from here.
        /// </summary>
        public int iTempoIndexPos;

        public MC_SetTempo(MidiSong pPSong, MidiTime oPAtTime, uint ulPTempo, int tempoIndex, bool bPJustChange)
            : base((int)MusicCommandEnum.MusicCmmdType.SET_TEMPO)
        {
            pSong = pPSong;
            oAtTime = oPAtTime;
            ulTempo = ulPTempo;
            iTempoIndexPos = tempoIndex;
            bJustChange = bPJustChange;
        }
        public override bool CanUndo()
        {
            return false;
        }

        public override void Execute()
        {
            // bJustChange goes to SetTempo as is; this command adds no logic of its own.
            pSong.SetTempo(GetAtTime(), GetTempo(), GetJustChange(), ref iTempoIndexPos);
        }

        //GET FUNCTIONS

        private MidiSong GetSong()
        {
            return pSong;
        }

        private MidiTime GetAtTime()
        {
            return oAtTime;
        }

        private uint GetTempo()
        {
            return ulTempo;
        }

        private bool GetJustChange()
        {
            return bJustChange;
        }
    }

    /// <summary>
    /// Sets a time and key signature at a bar. Undo swaps back the song's whole signature list as
    /// it was just before the last Execute.
    /// </summary>
    class MC_SetTimeKeySig : CommandPattern.CPCommand
    {
        private MidiSong pSong;
        private int lAtBar;
        private byte ucNumerator;
        private byte ucDenominator;
        private TimeAndKeySignature.Flats eFlats;
        private TimeAndKeySignature.MajorMinor eMajorMinor;
        /// <summary>
        /// Passed by ref to SetTimeAndKeySig, so after Execute it holds the index that call writes
        /// back.
        /// </summary>
        public int iTimeKeyIndexPos;
        /// <summary>
        /// Snapshot of the song's signature list taken in Execute and used only by Undo; public, so
        /// others can read it.
        /// </summary>
        public List<TimeAndKeySignature> oTimeAndKeySigs = new List<TimeAndKeySignature>();

        public MC_SetTimeKeySig(MidiSong pPSong, int lPAtBar, byte ucPNumerator, byte ucPDenominator,
                             TimeAndKeySignature.Flats ePFlats, TimeAndKeySignature.MajorMinor ePMajorMinor)
            : base((int)MusicCommandEnum.MusicCmmdType.SET_TIME_KEY)
        {
            pSong = pPSong;
            lAtBar = lPAtBar;
            ucNumerator = ucPNumerator;
            ucDenominator = ucPDenominator;
            eFlats = ePFlats;
            eMajorMinor = ePMajorMinor;
        }
        public override bool CanUndo()
        {
            return true;
        }

        public override void Execute()
        {
            //save off the song's current time and key signatures
            oTimeAndKeySigs.Clear();
            // Each entry is copied with the copy constructor rather than storing the song's
            // objects, so edits SetTimeAndKeySig makes in place cannot reach the snapshot.
            for (int iIndex = 0; iIndex < pSong.oTimeAndKeySigs.Count; iIndex++)
            {
                oTimeAndKeySigs.Add(new TimeAndKeySignature(pSong.oTimeAndKeySigs[iIndex]));
            }
            //new time and key sig
            pSong.SetTimeAndKeySig(GetAtBar(), GetNumerator(), GetDenominator(), GetFlats(), GetMajorMinor(), 
							ref iTimeKeyIndexPos);
        }
        /// <summary>
        /// The song's list is emptied and then refilled with fresh copies, so the snapshot objects
        /// themselves never enter the song and a later undo still starts from unchanged entries.
        /// </summary>
        public override void Undo()
        {
            //clear what is there now
            pSong.oTimeAndKeySigs.Clear();
            //put old back into song
            for (int iIndex = 0; iIndex < oTimeAndKeySigs.Count; iIndex++)
            {
                // Entries go back in their saved order, the order they had in the song.
                pSong.oTimeAndKeySigs.Add(new TimeAndKeySignature(oTimeAndKeySigs[iIndex]));
            }
        }

        //GET FUNCTIONS

        private MidiSong GetSong()
        {
            return pSong;
        }

        private int GetAtBar()
        {
            return lAtBar;
        }

        private byte GetNumerator()
        {
            return ucNumerator;
        }

        private byte GetDenominator()
        {
            return ucDenominator;
        }

        private TimeAndKeySignature.Flats GetFlats()
        {
            return eFlats;
        }

        private TimeAndKeySignature.MajorMinor GetMajorMinor()
        {
            return eMajorMinor;
        }

    }

    /// <summary>
    /// Removes one track from the song by its number. It cannot be undone.
    /// </summary>
    public class MC_DeleteTrack : CommandPattern.CPCommand
    {
        private ushort uTrackToDelete;
        private MidiSong pSong;

        public MC_DeleteTrack(MidiSong pPSong, ushort uPTrackToDelete)
            : base((int)MusicCommandEnum.MusicCmmdType.DELETE_TRACK)
        {
            pSong = pPSong;
            uTrackToDelete = uPTrackToDelete;
        }

        public override bool CanUndo()
        {
            return false;
        }

        public override void Execute()
        {
            // uTrackToDelete is passed straight through; the track number is not checked here.
            pSong.DeleteTrack(uTrackToDelete);
        }


    }

    /// <summary>
    /// Pastes a whole second song onto the end of this one, starting at a bar boundary, and copies
    /// its tempos and time/key signatures. It cannot be undone.
    /// </summary>
    class MC_AppendSong : CommandPattern.CPCommand
    {
        private MidiSong pSong;
        private MidiSong pInsertSong;
        private MidiTime oAtTime;

        public MC_AppendSong(MidiSong pOriginalSong, MidiSong pPInsertSong)
            : base((int)MusicCommandEnum.MusicCmmdType.APPEND_SONG)
        {
            pSong = pOriginalSong;
            pInsertSong = pPInsertSong;
            // The paste point is worked out once, in the constructor, from the song as it is then,
            // not when Execute runs.
            oAtTime = pSong.GetSongLengthWithLastNote();
            int iBar = 0;
            int iBeat = 0;
            int iTick = 0;
            MidiTime oTimeInBar = new MidiTime();
            // Splits the end time into bar, beat and tick so the next step can tell whether it
            // falls exactly on a bar start.
            pSong.TicksToBarTime(oAtTime, ref iBar, ref iBeat, ref iTick, ref oTimeInBar);
            //no sense orphaning some ticks, so take any ticks at all in the last bar and move to beginning of next bar
            if ((iBeat > 0) || (iTick > 0))
            {
                // Example: an end at beat 0, tick 0 of some bar keeps that bar; an end at beat 2
                // or at tick 1 of that bar moves to the start of the following bar.
                iBar++;
            }
            // Turns the chosen bar, at beat 0 and tick 0, back into the tick time the paste uses.
            pSong.BarTimeToTicks(iBar, 0, 0, ref oAtTime);
        }
        public override bool CanUndo()
        {
            return false;
        }

        public override void Execute()
        {
            MidiInstrument oDummyInstr = new MidiInstrument();
            SongIter pSongIter = new SongIter(pSong, null, null, false);
            // Mixed in with tracks kept as they are in the inserted song; the new Instrument and
            // the two zeros are the same values MC_CutBlock.Undo passes for its verbatim paste.
            pSongIter.PasteBlock(oAtTime, SongIter.PasteMethod.MIX, SongIter.TrackAssignMethod.PASTE_VERBATIM, 
								oDummyInstr, 0, 0, pInsertSong);
            // Tempos and signatures are taken from the inserted song at the same offset as its
            // messages, so its timing stays lined up with its notes.
            pSong.InsertTemposAndTimeKeySigsFromSong(pInsertSong, oAtTime);
        }
    }

    /// <summary>
    /// Deletes one entry of the song's time and key signature list by index. It cannot be undone.
    /// </summary>
    class MC_DeleteTimeKey : CommandPattern.CPCommand
    {
        private MidiSong pSong;
        private int iSelIndex;

        public MC_DeleteTimeKey(MidiSong pPSong, int iPSelIndex)
            : base((int)MusicCommandEnum.MusicCmmdType.DELETE_TIME_KEY)
        {
            pSong = pPSong;
            // The index is fixed when the command is built, so Execute deletes whatever entry sits
            // at that position when it runs.
            iSelIndex = iPSelIndex;
        }
        public override bool CanUndo()
        {
            return false;
        }

        public override void Execute()
        {
            pSong.DeleteTimeKey(iSelIndex);
        }

    }

    /// <summary>
    /// Base for commands that need a working iterator built from the selection's song and a copy of
    /// its view filter.
    /// </summary>
    public class MC_UndoableSongIter : CommandPattern.CPCommand
    {
        /// <summary>
        /// Copy of the selection's filter made by SongIterFromFilter, or a new default filter when
        /// the selection has none.
        /// </summary>
        public ViewFilter pSavedViewFilter;
        /// <summary>
        /// Set by subclasses in their constructors before any call to SongIterFromFilter.
        /// </summary>
        public SongIter pSelectIter;
        public SongIter pSongIter;//created from the pSong and the pViewFilter
        public MidiSong pSong;

        public MC_UndoableSongIter(int iType) : base(iType)
        {
        }

        //helper routine
        public void SongIterFromFilter()
        {
            // When pSelectIter is null, pSong and pSavedViewFilter keep whatever they held before,
            // and the iterator is built from those.
            if (pSelectIter != null)
            {
                pSong = pSelectIter.GetSong();
                // With no filter on the selection a default ViewFilter is made, so whenever
                // pSelectIter is set the working iterator gets a non-null filter.
                if (pSelectIter.GetViewFilter() == null)
                {
                    pSavedViewFilter = new ViewFilter();
                }
                else
                {
                    // The filter is copied on each call, so Undo works with the selection's filter
                    // as it is at Undo time, not as it was during Execute.
                    pSavedViewFilter = new ViewFilter(pSelectIter.GetViewFilter());
                }
            }
            pSongIter = new SongIter(pSong, pSavedViewFilter, null, false);
            // Called on every new working iterator, once per Execute or Undo.
            pSongIter.RegisterAutoUpdate();
        }

        public void SongIterFromFilterCleanup()
        {
            // Drops the working iterator so no state carries over to the next Execute or Undo.
            pSongIter = null;
        }
    }

    /// <summary>
    /// Sets a track's default channel and instrument. It cannot be undone.
    /// </summary>
    public class MC_TrackProperties : CommandPattern.CPCommand
    {
        private MidiSong pSong;
        private int iTrack;
        private int iDefaultChannel;
        private MidiInstrument oDefaultInstrument;

        public MC_TrackProperties(MidiSong pPSong, int iPTrack, int iPDefaultChannel,
                                 MidiInstrument oPDefaultInstrument)
            : base((int)MusicCommandEnum.MusicCmmdType.TRACK_PROPERTIES)
        {
            pSong = pPSong;
            iTrack = iPTrack;
            iDefaultChannel = iPDefaultChannel;
            // A separate Instrument built from the caller's, so later changes to the caller's
            // object do not alter what Execute applies.
            oDefaultInstrument = new MidiInstrument(oPDefaultInstrument);
        }
        public override bool CanUndo()
        {
            return false;
        }

        public override void Execute()
        {
            // The channel is narrowed to a byte; in an unchecked context only the low 8 bits
            // remain, so 257 would become 1.
            pSong.SetTrackDefaults(GetTrack(), (byte) GetDefaultChannel(), GetDefaultInstrument());
        }

        //GET FUNCTIONS
        private MidiSong GetSong()
        {
            return pSong;
        }

        private int GetTrack()
        {
            return iTrack;
        }

        private int GetDefaultChannel()
        {
            return iDefaultChannel;
        }

        private MidiInstrument GetDefaultInstrument()
        {
            return oDefaultInstrument;
        }
    }

    public class MC_SongProperties : CommandPattern.CPCommand
    {
        private MidiSong pSong;
        private string oTitle;
        private string oAuthor;
        private string oCopyright;
        private string oInstructions;
        private int iTicksPerQuarter;

        public MC_SongProperties(MidiSong pPSong, string sPTitle, string sPAuthor,
                 string sPCopyright, string sPInstructions,  int iPTicksPerQuarter)
            : base((int)MusicCommandEnum.MusicCmmdType.SONG_PROPERTIES)
        {
            pSong = pPSong;
            oTitle = sPTitle;
            oAuthor = sPAuthor;
            oCopyright = sPCopyright;
            oInstructions = sPInstructions;
            iTicksPerQuarter = iPTicksPerQuarter;
        }
        public override bool CanUndo()
        {
            return false;
        }

        public override void Execute()
        {
            // All five values are written on every Execute, including the ones the caller left
            // unchanged.
            pSong.SetTicksPerQuarter(this.GetTicksPerQuarter());
            pSong.SetTitle(GetTitle());
            pSong.SetAuthor(GetAuthor());
            pSong.SetCopyright(GetCopyright());
            pSong.SetInstructions(GetInstructions());
        }

        //GET FUNCTIONS
        private MidiSong GetSong()
        {
            return pSong;
        }

        private string GetTitle()
        {
            return oTitle;
        }

        private string GetAuthor()
        {
            return oAuthor;
        }

        private string GetCopyright()
        {
            return oCopyright;
        }

        private string GetInstructions()
        {
            return oInstructions;
        }

        private int GetTicksPerQuarter()
        {
            return iTicksPerQuarter;
        }


    }

    /// <summary>
    /// Removes one message without closing up the time it occupied, and puts it back on Undo.
    /// </summary>
    public class MC_ClearMsg : MC_UndoableSongIter
    {
        private MidiMsg pSaveMsg;
        private MidiTime oAtTime;

        public MC_ClearMsg(SongIter pPSelectIter)
            : base((int)MusicCommandEnum.MusicCmmdType.CLEAR_MSG)
        {
            pSelectIter = pPSelectIter;
            // A copy of the message is taken at construction; Execute hands this copy to
            // DeleteCurrentMsgWithPointer, and Undo puts it back into the song.
            pSaveMsg = pSelectIter.MsgX().MakeCopy();
            oAtTime = pSelectIter.GetCurrentTime();
        }
        public override bool CanUndo()
        {
            return true;
        }
        public override void Undo()
        {
            SongIterFromFilter();
            // Undo needs no exact-time check, because PutMessageAtTime places the message at
            // oAtTime directly.
            pSongIter.PutMessageAtTime(pSaveMsg, oAtTime);
            // A fresh copy replaces the object just handed to the song, so a later redo or undo
            // never reuses an object that is now in the song.
            pSaveMsg = pSaveMsg.MakeCopy();
            SongIterFromFilterCleanup();
        }
        public override void Execute()
        {
            SongIterFromFilter();
            if (pSongIter.GetViewFilter() != null)
            {
                // Every message type is shown while deleting, so the filter cannot hide the
                // message; RestoreShowType below must follow each such call.
                pSongIter.GetViewFilter().SetTempShowType(MidiMsg.MidiMsgType.MIDIMSG_UNDEFINED, -1);
            }
            pSongIter.GoToClosestTimeAfter(oAtTime);
            if (pSongIter.TimeNotEnd())
            {
                // The time amount written here is not kept; clearing passes false, and Undo only
                // puts the message back.
                MidiTime oSaveAmtTimeDeleted = new MidiTime();
                pSongIter.DeleteCurrentMsgWithPointer(pSaveMsg, false, ref oSaveAmtTimeDeleted);
            }
            if (pSongIter.GetViewFilter() != null)
            {
                pSongIter.GetViewFilter().RestoreShowType();
            }
            SongIterFromFilterCleanup();
        }

        public override string GetCommandName()
        {
            return "Clear Item";
        }

        //GET and SET FUNCTIONS
        private SongIter GetSongIter()
        {
            return this.pSongIter;
        }

    }

    /// <summary>
    /// Copies a block into the shared clipboard. The song is not changed, so Undo has nothing to
    /// do.
    /// </summary>
    class MC_CopyBlock : MC_UndoableSongIter
    {
        private MidiTime oStartTime;
        private MidiTime oEndTime;
        private GlobalEdit oGlobalEdit;

        public MC_CopyBlock(SongIter pPSelectIter, MidiTime oPStartTime, MidiTime oPEndTime, GlobalEdit glEdit)
            : base((int)MusicCommandEnum.MusicCmmdType.COPY_BLOCK)
        {
            pSelectIter = pPSelectIter;
            // Unlike the other commands here, the caller's selection iterator is registered, right
            // at construction.
            pSelectIter.RegisterAutoUpdate();
            oStartTime = oPStartTime;
            oEndTime = oPEndTime;
            oGlobalEdit = glEdit;
        }

        public override bool CanUndo()
        {
            return true;
        }
        public override void Undo()
        {
            //do nothing
        }
        public override void Execute()
        {
            SongIterFromFilter();
            if (pSongIter.GetViewFilter() != null)
            {
                pSongIter.GetViewFilter().SetTempShowType(MidiMsg.MidiMsgType.MIDIMSG_UNDEFINED, -1);
            }
            // The clipboard lives in GlobalEdit and is passed by ref, so CopyBlock can replace the
            // clipboard song itself.
            pSongIter.CopyBlock(GetStartTime(), GetEndTime(), ref oGlobalEdit.pClipboardCut, false);
            if (pSongIter.GetViewFilter() != null)
            {
                pSongIter.GetViewFilter().RestoreShowType();
            }
            SongIterFromFilterCleanup();
        }

        public override string GetCommandName()
        {
            return "Copy Block";
        }

        //GET and SET FUNCTIONS
        private SongIter GetSongIter()
        {
            return this.pSongIter;
        }

        private MidiTime GetStartTime()
        {
            return this.oStartTime;
        }

        private MidiTime GetEndTime()
        {
            return this.oEndTime;
        }
    }

    /// <summary>
    /// Cuts a block into the shared clipboard and keeps its own copy of the block, so Undo can put
    /// the material back even if the clipboard has changed since.
    /// </summary>
    class MC_CutBlock : MC_UndoableSongIter
    {
        private MidiTime oStartTime;
        private MidiTime oEndTime;
        /// <summary>
        /// Stays null until Execute runs, which lets Undo tell that nothing was cut yet.
        /// </summary>
        private MidiSong pUndoSong; //holds track and time of cut for undo
        private MidiTime oAmountCut; //time the cut took out, for undo
        private GlobalEdit oGlobalEdit;

        public MC_CutBlock(SongIter pPSelectIter, MidiTime oPStartTime, MidiTime oPEndTime, GlobalEdit glEdit)
            : base((int)MusicCommandEnum.MusicCmmdType.CUT_BLOCK)
        {
            pSelectIter = pPSelectIter;
            oStartTime = oPStartTime;
            oEndTime = oPEndTime;
            oGlobalEdit = glEdit;
            pUndoSong = null;
        }

        public override bool CanUndo()
        {
            return true;
        }
        public override void Undo()
        {
            SongIterFromFilter();
            // Undo before any Execute finds pUndoSong null and leaves the song as it is.
            if (pUndoSong != null)
            {
                MidiInstrument oDummyInstr = new MidiInstrument();
                // The time the cut took out goes back first, as it may be shorter than the copy
                // with its last note, then the copy is mixed into it. Every type is shown, as
                // when Execute closed the time.
                if (pSongIter.GetViewFilter() != null)
                {
                    pSongIter.GetViewFilter().SetTempShowType(MidiMsg.MidiMsgType.MIDIMSG_UNDEFINED, -1);
                }
                pSongIter.InsertSpace(oStartTime, oAmountCut);
                if (pSongIter.GetViewFilter() != null)
                {
                    pSongIter.GetViewFilter().RestoreShowType();
                }
                // The saved block is mixed back in at the original start time, into the space
                // inserted just before.
                pSongIter.PasteBlock(oStartTime, SongIter.PasteMethod.MIX, SongIter.TrackAssignMethod.PASTE_VERBATIM, 
									oDummyInstr, 0, 0, pUndoSong);
            }
            SongIterFromFilterCleanup();
        }
        public override void Execute()
        {
            SongIterFromFilter();
            if (pSongIter.GetViewFilter() != null)
            {
                pSongIter.GetViewFilter().SetTempShowType(MidiMsg.MidiMsgType.MIDIMSG_UNDEFINED, -1);
            }
            // The private copy must be taken before CutBlock, since the cut removes the material
            // from the song.
            pSongIter.CopyBlock(oStartTime, oEndTime, ref pUndoSong, true);
            // CutBlock fills the clipboard and returns the time it removed, which Undo inserts
            // again before pasting.
            oAmountCut = pSongIter.CutBlock(oStartTime, oEndTime, ref oGlobalEdit.pClipboardCut);
            if (pSongIter.GetViewFilter() != null)
            {
                pSongIter.GetViewFilter().RestoreShowType();
            }
            SongIterFromFilterCleanup();
        }

        public override string GetCommandName()
        {
            return "Cut Block";
        }

        //GET and SET FUNCTIONS

        private SongIter GetSongIter()
        {
            return this.pSongIter;
        }

        private MidiTime GetStartTime()
        {
            return this.oStartTime;
        }

        private MidiTime GetEndTime()
        {
            return this.oEndTime;
        }


    }
    /// <summary>
    /// Deletes one message and closes up the time it took, then on Undo re-opens that time and puts
    /// the message back.
    /// </summary>
    public class MC_DeleteMsg : MC_UndoableSongIter
    {
        private MidiMsg pSaveMsg;
        private MidiTime oAtTime;
        /// <summary>
        /// Filled through the ref argument in Execute; Undo inserts exactly this much space at
        /// oAtTime.
        /// </summary>
        private MidiTime oSaveAmountTimeDeleted;//for undo

        public MC_DeleteMsg(SongIter pPSelectIter)
            : base((int)MusicCommandEnum.MusicCmmdType.DELETE_MSG)
        {
            pSelectIter = pPSelectIter;
            // A copy of the message, used to find and delete it in Execute and put back into the
            // song by Undo.
            pSaveMsg = pSelectIter.MsgX().MakeCopy();
            oAtTime = pSelectIter.GetCurrentTime();
        }
        public override bool CanUndo()
        {
            return true;
        }
        public override void Undo()
        {
            SongIterFromFilter();
            // The space is re-inserted first, so the message lands at oAtTime inside the restored
            // gap rather than among the messages that shifted earlier. Every type is shown, as
            // when Execute closed the gap.
            if (pSongIter.GetViewFilter() != null)
            {
                pSongIter.GetViewFilter().SetTempShowType(MidiMsg.MidiMsgType.MIDIMSG_UNDEFINED, -1);
            }
            pSongIter.InsertSpace(oAtTime, oSaveAmountTimeDeleted);
            if (pSongIter.GetViewFilter() != null)
            {
                pSongIter.GetViewFilter().RestoreShowType();
            }
            // The message goes back only after the gap is restored and the normal filter display
            // is back.
            pSongIter.PutMessageAtTime(pSaveMsg, oAtTime);
            // A fresh copy replaces the object now in the song, so a later redo or undo works with
            // a separate object.
            pSaveMsg = pSaveMsg.MakeCopy();
            SongIterFromFilterCleanup();
        }
        public override void Execute()
        {
            SongIterFromFilter();
            if (pSongIter.GetViewFilter() != null)
            {
                pSongIter.GetViewFilter().SetTempShowType(MidiMsg.MidiMsgType.MIDIMSG_UNDEFINED, -1);
            }
            pSongIter.GoToClosestTimeAfter(oAtTime);
            if (pSongIter.TimeNotEnd())
            {
                // Passing true closes the gap the message left, and the amount closed is written
                // into oSaveAmountTimeDeleted for Undo.
                pSongIter.DeleteCurrentMsgWithPointer(pSaveMsg, true, ref oSaveAmountTimeDeleted);
            }
            if (pSongIter.GetViewFilter() != null)
            {
                pSongIter.GetViewFilter().RestoreShowType();
            }
            SongIterFromFilterCleanup();
        }

        public override string GetCommandName()
        {
            return "Delete Item";
        }

        //GET and SET FUNCTIONS
        private SongIter GetSongIter()
        {
            return this.pSongIter;
        }

    }

}
