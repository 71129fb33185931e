using System;
using System.Collections.Generic;
using System.Linq;
using RenroRel.Reader;
using RenroRel.Writer;
using RenroRel.MSong;

namespace RenroRel
{
    /// <summary>
    /// An instance carries only the notification arrays and their count from one call to the next;
    /// loading and saving otherwise work on the Song, reader and writer each call is given.
    /// </summary>
    public class SongIO
    {
        //----------------------------------------------------
        // GetStartingControllerValues
        //----------------------------------------------------
        private void GetStartingControllerValues( Song pSong, ViewFilter pViewFilter, ref SongTimePoint oControllersSoFar, MidiTime oUpToTime )
        {
            // Walks every time point before oUpToTime that passes pViewFilter and adds what
            // MakeCopy returns for each control-change message to oControllersSoFar. Pitch bends
            // are included, because the loader stores them as controller 255. SaveSongToMemory
            // writes the gathered values at tick 0, so a save that starts mid-song begins with the
            // controller state reached before its start.
            SongIter oInfoIter = new SongIter( pSong, pViewFilter, null, false );
            oInfoIter.TimeToTop();
            // The comparison is strict, so messages exactly at oUpToTime are not gathered here.
            while ( oInfoIter.TimeNotEnd() && ( oInfoIter.GetCurrentTime() < oUpToTime ) ) 
            {
                oInfoIter.MsgToTop();
                while ( oInfoIter.MsgNotEnd() ) 
                {
                    MidiMsg pMsg = oInfoIter.MsgX();
                    if ( pMsg.GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_CONTROLCHANGE ) 
                    {
                        MidiMsgControlChange pContMsg = (MidiMsgControlChange)pMsg;
                        oControllersSoFar.AddMessage( pContMsg.MakeCopy() );
                    }
                    oInfoIter.MsgNext();
                }
                oInfoIter.TimeNextFiltered();
            }
        }
        //----------------------------------------------------
        // OpenASong
        //
        //----------------------------------------------------
        private bool OpenASong( String sFileName, ref Song pSong )
        {
            // Fills pSong in three steps: a pass over track 0 for song-wide data, a pass over each
            // music track, and a cleanup of zero-length notes. It returns false only when
            // ReadMidiFile fails, and in that case it has not touched pSong.
            MidiStream pMidiStream = null;
            bool bOKToLoad = false;
            bool bSeenAuthor = false;
            bool bSeenInstructions = false;
            // Measure of the last accepted time signature. Starting at -1 lets the first signature
            // through, even at measure 0.
            int iPreviousTimeSigMeasure = -1;
            // Count of file tracks dropped so far. It is subtracted from the file track index so
            // that song track numbers have no gaps.
            int iNumOmittedTracksFromSong = 0;
            // Bank from the latest bank select on any track, or -1 until one is seen. All channels
            // and tracks share it, and it is stored into every later note and track instrument.
            int iBankSelect = -1;
            // Latest program for each MIDI channel, 0 until a program change arrives. Only
            // channels 0 to 15 fit.
            byte[] currentInstrument = new byte[16];
            Instrument cTrackInstrument = new Instrument();
            // Channel of the current track. The first channel-bearing event sets it, and any other
            // channel turns it into 255, which means mixed.
            byte sTrackChannel = 0;
            // These three keep a 14-bit controller's MSB message open until its LSB arrives. They
            // are not reset between tracks.
            int iLastLSBController = -1;
            int iLastMSBAmount = -1;
            MidiMsgControlChange pLastMSBMsg = null;
            // Notes started in a channel-and-pitch slot while an earlier note under another
            // instrument was still sounding there. Each one waits here until that earlier note
            // ends and it can take over the slot.
            List<MidiMsgNote> cOrphanList = new List<MidiMsgNote>();

            MidiReader reader = new MidiReader();
            if ( reader.ReadMidiFile( sFileName, ref pMidiStream ) ) 
            {
                // A file with a single track is read twice: first for its meta events, then as the
                // only song track. Unused texts and system-exclusive data from the first pass are
                // therefore left to the second pass, so they are not stored twice.
                bool bReadingATrackZeroMIDIFile = ( pMidiStream.GetNumTracks() == 1 );

                // One slot per channel and pitch at index channel*128+pitch; for example, channel
                // 2 pitch 60 is slot 316, so 16 channels need 2048 slots. pStartNotes holds the
                // start tick of the note in a slot, and pNoteMsgArray holds that note, or null
                // when the slot is free.
                int[] pStartNotes = new int[2048];
                MidiMsgNote[] pNoteMsgArray = new MidiMsgNote[2048];
                for ( int index = 0; index < 2048; index++ ) 
                {
                    pStartNotes[index] = 0;
                    pNoteMsgArray[index] = null;
                }

                pSong.sFileName = sFileName;
                pSong.iTicksPerQuarter = pMidiStream.GetTicksPerQuarter();

                // The first pass takes only song-wide data from track 0 and stores no notes.
                MidiStreamTrack pTempoTrack = pMidiStream.GetTrack( 0 );
                MidiTime msgEndTime = default(MidiTime);
                msgEndTime.ticks = 0;
                int iCurrentMeasure = 0;
                double dbBarPos = 0;
                float fBarLen = 1.0f;
                pTempoTrack.MsgToTop();
                while ( pTempoTrack.MsgNotEnd() ) 
                {
                    MSMSetTempo pTempoChange;
                    MSMTimeSignature pTimeSigChange;
                    MSMKeySignature pKeySigChange;
                    MSMText pMetaEvent;
                    // Only message types ordered after MSM_SMPTE_OFFSET in the enum carry a delta
                    // time. The running tick and the bar position therefore advance only on those
                    // messages.
                    if ( pTempoTrack.MsgX().eType > MidiStreamMessage.MSMType.MSM_SMPTE_OFFSET ) 
                    {
                        MidiTimeMessage pMessageWithTime = (MidiTimeMessage)pTempoTrack.MsgX();
                        msgEndTime.ticks += (int)pMessageWithTime.GetDeltaTime();
                        // Bar length in ticks is ticksPerQuarter * num/den * 4. For example, 480
                        // ticks per quarter in 3/4 gives 1440. dbBarPos counts fractional bars,
                        // using the bar length of the time signature in force before this message.
                        double dbTickLengthCurrMeasure = pSong.GetTicksPerQuarter() * fBarLen * 4.0;
                        dbBarPos += pMessageWithTime.GetDeltaTime() / dbTickLengthCurrMeasure;
                        // The tiny addition keeps a position such as 2.9999999 from truncating to
                        // bar 2 when it should be bar 3. Measures count from 0 at tick 0.
                        iCurrentMeasure = (int)( dbBarPos + 0.0000001 );
                    }
                    switch ( pTempoTrack.MsgX().eType )
                    {
                        case MidiStreamMessage.MSMType.MSM_TEXT:
                            pMetaEvent = (MSMText)pTempoTrack.MsgX();
                            bool bUsedText = false;
                            switch ( pMetaEvent.GetTextType() ) 
                            {
                                case MSMText.TextType.TT_TRACK_NAME:
                                    if ( ( pSong.GetTitle() == null ) || ( pSong.GetTitle().Length == 0 ) ) 
                                    {
                                        pSong.SetTitle( pMetaEvent.GetText() );
                                        bUsedText = true;
                                    }
                                    break;
                                case MSMText.TextType.TT_COPYRIGHT_NOTICE:
                                    if ( ( pSong.GetCopyright() == null ) || ( pSong.GetCopyright().Length == 0 ) ) 
                                    {
                                        pSong.SetCopyright( pMetaEvent.GetText() );
                                        bUsedText = true;
                                    }
                                    break;
                                // Only comments at tick 0 are read as song fields: first the
                                // author, then the instructions. This is the order in which
                                // SaveSongToMemory writes them, and a third tick-0 comment, or any
                                // later one, is kept as a track-zero text.
                                case MSMText.TextType.TT_COMMENT:
                                    if ( msgEndTime.ticks == 0 ) 
                                    {
                                        if ( !bSeenAuthor ) 
                                        {
                                            pSong.SetAuthor( pMetaEvent.GetText() );
                                            bSeenAuthor = true;
                                            bUsedText = true;
                                        }
                                        else if ( !bSeenInstructions ) 
                                        {
                                            pSong.SetInstructions( pMetaEvent.GetText() );
                                            bSeenInstructions = true;
                                            bUsedText = true;
                                        }
                                    }
                                    break;
                                case MSMText.TextType.TT_UNDEFINED:
                                    break;
                            }
                            // Texts that became song fields are not kept again. The rest is stored
                            // so that SaveSongToMemory writes it back at tick 0, whatever tick it
                            // had in the file.
                            if ( bUsedText || bReadingATrackZeroMIDIFile ) 
                            {
                                break;
                            }
                            // A cast between the two text-type enums goes by numeric value, so
                            // both enums must number their text types alike.
                            pSong.AddTrackZeroMessage(new MidiMsgText(0, (MidiMsgText.TextType)pMetaEvent.GetTextType(), pMetaEvent.GetText()));
                            break;
                        case MidiStreamMessage.MSMType.MSM_SET_TEMPO:
                            pTempoChange = (MSMSetTempo)pTempoTrack.MsgX();
                            int iTempoIndex = 0;
                            // Tempos are keyed by absolute tick, while signatures are keyed by
                            // measure.
                            pSong.SetTempo( msgEndTime, pTempoChange.GetTempo(), false, ref iTempoIndex );
                            break;
                        case MidiStreamMessage.MSMType.MSM_TIME_SIGNATURE:
                            // Accepts at most one time signature per measure; a second one in the
                            // same measure is dropped. fBarLen then sets the bar length for later
                            // delta times. For example, at 480 ticks per quarter, a change from
                            // 4/4 to 3/4 turns 1920 ticks per bar into 1440.
                            if ( iCurrentMeasure > iPreviousTimeSigMeasure ) 
                            {
                                pTimeSigChange = (MSMTimeSignature)pTempoTrack.MsgX();
                                pSong.SetTimeSig( iCurrentMeasure, pTimeSigChange.GetNumerator(), pTimeSigChange.GetDenominator() );
                                fBarLen = (float)pTimeSigChange.GetNumerator() / (float)pTimeSigChange.GetDenominator();
                                iPreviousTimeSigMeasure = iCurrentMeasure;
                            }

                            break;
                        case MidiStreamMessage.MSMType.MSM_KEY_SIGNATURE:
                            pKeySigChange = (MSMKeySignature)pTempoTrack.MsgX();
                            // Key signatures get no such check, so each one is recorded at the
                            // current measure. The enum casts go by numeric value.
                            pSong.SetKeySig( iCurrentMeasure, (TimeAndKeySignature.Flats)pKeySigChange.GetFlats(), (TimeAndKeySignature.MajorMinor)pKeySigChange.GetMajorMinor() );
                            break;
                        case MidiStreamMessage.MSMType.MSM_SYSTEM_EXCLUSIVE:
                            // In a multi-track file, system-exclusive data on track 0 is kept so
                            // it can be rewritten at tick 0.
                            if ( !bReadingATrackZeroMIDIFile ) 
                            {
                                MSMSystemExclusive pSysExclusive = (MSMSystemExclusive)pTempoTrack.MsgX();
                                pSong.AddTrackZeroMessage(new MidiMsgSysExclusive(0, pSysExclusive.GetDataSize(), pSysExclusive.GetData()));
                            }
                            break;
                        case MidiStreamMessage.MSMType.MSM_NON_STANDARD_META_EVENT:
                            break;
                        default:
                            break;
                    }
                    pTempoTrack.MsgNext();
                }

                // The music tracks are the file's tracks after track 0. A single-track file
                // instead gets one pass over track 0 itself.
                int numTracks = pMidiStream.GetNumTracks() - 1;
                if (bReadingATrackZeroMIDIFile) 
                {
                    numTracks = 1;
                }
                for (int sTrackNum = 0; sTrackNum < numTracks; sTrackNum++) 
                {
                    ViewOptions pViewOptions = new ViewOptions();
                    bool bSkipTrack = true;
                    int sNumber;
                    // sNumber is the song track index: the file track index minus the tracks
                    // omitted so far. For example, if file tracks 1 and 3 hold notes but track 2
                    // holds only a program change, tracks 1 and 3 become song tracks 0 and 1.
                    sNumber = sTrackNum - iNumOmittedTracksFromSong;
                    if ( sNumber > 0 ) 
                    {
                        pSong.PutToTop();
                    }

                    // Per-track flags: bIsFirstMIDIEvent stays true until a channel-bearing event,
                    // bFirstInstrument until a program change, and bHaveSeenNotes until a note-on.
                    bool bIsFirstMIDIEvent = true;
                    bool bFirstInstrument = true;
                    bool bHaveSeenNotes = false;
                    byte sChannel;
                    // Delta times restart for each track, so msgEndTime becomes the absolute tick
                    // within this track.
                    msgEndTime.ticks = 0;
                    MidiStreamTrack pTrack;
                    if ( bReadingATrackZeroMIDIFile ) 
                    {
                        pTrack = pMidiStream.GetTrack( 0 );
                    }
                    else 
                    {
                        pTrack = pMidiStream.GetTrack( sTrackNum + 1 );
                    }

                    pTrack.MsgToTop();
                    while ( pTrack.MsgNotEnd() ) 
                    {
                        MidiTime earlierMsgEndTime;
                        MSMNoteOn pNoteOn;
                        MSMNoteOff pNoteOff;
                        MSMProgramChange pProgramChange;
                        MSMPitchWheel pPitchWheel;
                        MSMControlChange pContChange;
                        MSMText pMetaEvent;
                        MSMSystemExclusive pSysExclusive;
                        MSMMiscMetaEvent pMiscMetaEvent;
                        MSMPolyAfterTouch pAfterTouchEventPoly;
                        MSMChannelAfterTouch pAfterTouchEventChannel;
                        MidiTimeMessage pMessageWithTime;
                        // Untimed message types, ordered at or before MSM_SMPTE_OFFSET, are
                        // skipped entirely in this pass.
                        if ( pTrack.MsgX().eType > MidiStreamMessage.MSMType.MSM_SMPTE_OFFSET ) 
                        {
                            pMessageWithTime = (MidiTimeMessage)pTrack.MsgX();
                            // 255 means this message gives no channel for the track channel. Only
                            // note-on, pitch wheel and control change set a channel.
                            sChannel = 255;
                            msgEndTime.ticks += (int)pMessageWithTime.GetDeltaTime();

                            switch ( pTrack.MsgX().eType ) 
                            {
                                case MidiStreamMessage.MSMType.MSM_NOTE_ON:
                                    bSkipTrack = false;
                                    bHaveSeenNotes = true;
                                    pNoteOn = (MSMNoteOn)pTrack.MsgX();
                                    sChannel = pNoteOn.GetChannel();
                                    // For example, channel 9 pitch 36 gives slot 1188.
                                    int iChanPitchCombo = sChannel * 128 + pNoteOn.GetPitch();
                                    MidiMsgNote pPrevNote = pNoteMsgArray[iChanPitchCombo];
                                    // The note starts with one quarter's ticks as its length, plus
                                    // the channel's current bank and program. A note-off, or a
                                    // later note-on in the same slot, replaces that length.
                                    MidiMsgNote pNoteMsg = new MidiMsgNote( sChannel, (ushort)sNumber, pNoteOn.GetPitch(), new MidiTime(pSong.GetTicksPerQuarter())
                                                                            , pNoteOn.GetVelocity(), iBankSelect, currentInstrument[sChannel], 0, MidiMsgNote.AccidentalType.AT_DEFAULT );
                                    // The note is placed in the song at once, before its real
                                    // length is known. Notes still at length 0 or less are deleted
                                    // after all tracks are read.
                                    pSong.PutMessage( msgEndTime, pNoteMsg );
                                    if ( pPrevNote != null ) 
                                    {
                                        // A note-on for the same instrument is a retrigger: the
                                        // sounding note is cut at this tick. A note started at 480
                                        // and retriggered at 960 gets length 480, and a retrigger
                                        // on the same tick gives 0, which the cleanup pass
                                        // deletes. The new note then owns the slot from this tick.
                                        if ( pPrevNote.GetInstrument() == pNoteMsg.GetInstrument() ) 
                                        {
                                            if ( msgEndTime - pStartNotes[iChanPitchCombo] <= 0 ) 
                                            {
                                                pPrevNote.ChangeDuration( 0 );
                                            }
                                            else 
                                            {
                                                pPrevNote.ChangeDuration( msgEndTime - pStartNotes[iChanPitchCombo] );
                                            }

                                            pStartNotes[iChanPitchCombo] = msgEndTime.ticks;
                                        }
                                        else 
                                        {
                                            // A note-on for another instrument lets the earlier
                                            // note keep the slot. The new note is parked in
                                            // cOrphanList, and its length field holds its offset
                                            // from the earlier note's start: with the earlier note
                                            // at 100 and this one at 300, it stores 200. The slot
                                            // is pointed back at the earlier note.
                                            cOrphanList.Add( pNoteMsg );
                                            pNoteMsg.ChangeDuration( msgEndTime.ticks - pStartNotes[iChanPitchCombo] );
                                            pNoteMsg = pPrevNote;
                                        }
                                    }
                                    else 
                                    {
                                        pStartNotes[iChanPitchCombo] = msgEndTime.ticks;
                                    }

                                    // The slot now holds the note that the next note-off on this
                                    // channel and pitch will end.
                                    pNoteMsgArray[iChanPitchCombo] = pNoteMsg;
                                    break;
                                case MidiStreamMessage.MSMType.MSM_NOTE_OFF:
                                    bSkipTrack = false;
                                    pNoteOff = (MSMNoteOff)pTrack.MsgX();
                                    // A note-off that finds its slot empty changes nothing.
                                    iChanPitchCombo = pNoteOff.GetChannel() * 128 + pNoteOff.GetPitch();
                                    earlierMsgEndTime = pStartNotes[iChanPitchCombo];
                                    if ( pNoteMsgArray[iChanPitchCombo] != null ) 
                                    {
                                        pNoteMsg = pNoteMsgArray[iChanPitchCombo];
                                        pNoteMsgArray[iChanPitchCombo] = null;
                                        // A note-off at or before the start tick leaves the length
                                        // as it was, either the quarter-note default or a
                                        // retrigger length, and sets no note-off velocity.
                                        if ( msgEndTime > earlierMsgEndTime ) 
                                        {
                                            pNoteMsg.ChangeDuration( msgEndTime - earlierMsgEndTime );
                                            pNoteMsg.ChangeNoteOffVelocity( pNoteOff.GetVelocity() );
                                        }

                                        // Once the earlier note ends, the first parked note on the
                                        // same channel and pitch takes the slot. Adding its stored
                                        // offset to the slot start gives its own start: 100 + 200
                                        // = 300. Its length returns to 0 until its own note-off
                                        // arrives, and if none comes, the cleanup pass deletes it.
                                        // Continuing the example, a note-off at 500 gives the
                                        // earlier note 400, and one at 700 gives the parked note
                                        // 400.
                                        for ( int iOrphan = 0; iOrphan < cOrphanList.Count; iOrphan++ ) 
                                        {
                                            if ( ( cOrphanList[iOrphan].GetChannel() == pNoteMsg.GetChannel() ) && ( cOrphanList[iOrphan].GetPitch() == pNoteMsg.GetPitch() ) ) 
                                            {
                                                pNoteMsgArray[iChanPitchCombo] = cOrphanList[iOrphan];
                                                pStartNotes[iChanPitchCombo] += cOrphanList[iOrphan].GetDuration().ticks;
                                                cOrphanList[iOrphan].ChangeDuration( 0 );
                                                cOrphanList.RemoveAt( iOrphan );

                                                break;
                                            }
                                        }
                                    }
                                    break;
                                case MidiStreamMessage.MSMType.MSM_BANK_SELECT:
                                    MSMBankSelect pBankSelect = (MSMBankSelect)pTrack.MsgX();
                                    // Bank selects store no message and do not count as track
                                    // content.
                                    iBankSelect = pBankSelect.GetBank();
                                    break;
                                case MidiStreamMessage.MSMType.MSM_PROGRAM_CHANGE:
                                    pProgramChange = (MSMProgramChange)pTrack.MsgX();
                                    currentInstrument[pProgramChange.GetChannel()] = pProgramChange.GetInstrument();
                                    // The first program change, and any program change before the
                                    // track's first note, sets the track instrument, so the last
                                    // one before the notes wins. After notes, a change to a
                                    // different program sets the track instrument to 255 with bank
                                    // -1, meaning mixed, and it stays that way for the rest of the
                                    // track.
                                    if ( bFirstInstrument || !bHaveSeenNotes ) 
                                    {
                                        cTrackInstrument = new Instrument( currentInstrument[pProgramChange.GetChannel()] );
                                        cTrackInstrument.SetBank( iBankSelect );
                                        bFirstInstrument = false;
                                    }
                                    else if ( cTrackInstrument.instrument != currentInstrument[pProgramChange.GetChannel()] ) 
                                    {
                                        cTrackInstrument.instrument = 255;
                                        cTrackInstrument.SetBank( -1 );
                                    }
                                    break;
                                case MidiStreamMessage.MSMType.MSM_TEXT:
                                    bSkipTrack = false;
                                    pMetaEvent = (MSMText)pTrack.MsgX();
                                    // Any exception while checking or storing this text drops only
                                    // this text; reading goes on with the next message.
                                    try 
                                    {
                                        // Markers beginning MMOPT: are dropped. Markers beginning
                                        // MM701OPT: become the track's view options, and ACC:
                                        // markers set an accidental on a note; neither kind is
                                        // stored as a message. Every other text is kept at its
                                        // tick.
                                        if ( ( pMetaEvent.GetTextType() != MSMText.TextType.TT_MARKER ) || ( pMetaEvent.GetText().Length < 6 ) || (pMetaEvent.GetText().Substring( 0, 6 ) != "MMOPT:") ) 
                                        {
                                            if ( ( pMetaEvent.GetTextType() == MSMText.TextType.TT_MARKER ) && ( pMetaEvent.GetText().Length >= 9 ) && (pMetaEvent.GetText().Substring( 0, 9 ) == "MM701OPT:" ) ) 
                                            {
                                                pViewOptions.SetV7Settings( pMetaEvent.GetText() );
                                            }
                                            else if ( ( pMetaEvent.GetTextType() == MSMText.TextType.TT_MARKER ) && ( pMetaEvent.GetText().Length >= 4 ) && ( pMetaEvent.GetText().Substring( 0, 4 ) == "ACC:" ) ) 
                                            {
                                                MidiMsgNote.AccidentalType oAccidental = MidiMsgNote.AccidentalType.AT_DEFAULT;
                                                byte sPitch = 0;
                                                byte sChannelNum = 0;
                                                // The marker names a channel and pitch, and the
                                                // accidental goes to the note currently in that
                                                // slot. The marker must therefore come while that
                                                // note is still sounding, which is how
                                                // SaveSongToMemory writes it, right after its note.
                                                // A marker whose slot is empty changes nothing.
                                                MidiMsgText.ParseAccidentalText( pMetaEvent.GetText(), ref oAccidental, ref sPitch, ref sChannelNum );
                                                iChanPitchCombo = sChannelNum * 128 + sPitch;
                                                // A channel above 15 gives an index past 2047, and
                                                // the length check skips it.
                                                if ( ( iChanPitchCombo < pNoteMsgArray.Length ) && ( pNoteMsgArray[iChanPitchCombo] != null ) ) 
                                                {
                                                    pNoteMsgArray[iChanPitchCombo].SetAccidental( oAccidental );
                                                }
                                            }
                                            else
                                            {
                                                pSong.PutMessage( msgEndTime, new MidiMsgText((ushort)sNumber, (MidiMsgText.TextType)pMetaEvent.GetTextType(), pMetaEvent.GetText()) );
                                            }
                                        }
                                    }
                                    catch ( Exception ) 
                                    {
                                    }
                                    break;
                                case MidiStreamMessage.MSMType.MSM_POLY_AFTERTOUCH:
                                    // Aftertouch counts as track content but leaves sChannel at
                                    // 255, so it has no effect on the track channel.
                                    bSkipTrack = false;
                                    pAfterTouchEventPoly = (MSMPolyAfterTouch)pTrack.MsgX();
                                    pSong.PutMessage( msgEndTime, new MidiMsgPolyAftertouch( pAfterTouchEventPoly.GetChannel(), (ushort)sNumber, pAfterTouchEventPoly.GetNote(), pAfterTouchEventPoly.GetAfterTouchAmount() ) );
                                    break;
                                case MidiStreamMessage.MSMType.MSM_CHANNEL_AFTERTOUCH:
                                    bSkipTrack = false;
                                    pAfterTouchEventChannel = (MSMChannelAfterTouch)pTrack.MsgX();
                                    pSong.PutMessage( msgEndTime, new MidiMsgChannelAftertouch( pAfterTouchEventChannel.GetChannel(), (ushort)sNumber, pAfterTouchEventChannel.GetAfterTouchAmount() ) );
                                    break;
                                case MidiStreamMessage.MSMType.MSM_PITCH_WHEEL:
                                    bSkipTrack = false;
                                    pPitchWheel = (MSMPitchWheel)pTrack.MsgX();
                                    sChannel = pPitchWheel.GetChannel();
                                    // Pitch bend is stored as a control change on controller 255,
                                    // and SaveSongToMemory turns controller 255 back into a
                                    // pitch-wheel message.
                                    pSong.PutMessage( msgEndTime, new MidiMsgControlChange( sChannel, (ushort)sNumber, 255, pPitchWheel.GetPitchBend() ) );
                                    break;
                                case MidiStreamMessage.MSMType.MSM_CONTROL_CHANGE:
                                    bSkipTrack = false;
                                    pContChange = (MSMControlChange)pTrack.MsgX();
                                    sChannel = pContChange.GetChannel();
                                    // A 14-bit controller arrives as an MSB message and then its
                                    // LSB. The MSB is stored at once as MSB*128. If the next
                                    // controller message is the matching LSB, that message takes
                                    // the value MSB*128+LSB. For example, MSB 64 and LSB 5 give
                                    // 8197.
                                    // iLastLSBController holds the MSB controller number still
                                    // waiting for its LSB.
                                    if ( ( iLastLSBController != -1 ) && ( UtilFunc.IsControllerLSBOf(pContChange.GetControlType(), (byte)iLastLSBController ) ) ) 
                                    {
                                        // The LSB message is not stored itself; it only completes
                                        // the MSB message already in the song. Pairing is decided
                                        // by controller number alone.
                                        pLastMSBMsg.SetControlPos( (ushort)( iLastMSBAmount * 128 + pContChange.GetControlAmount() ) );
                                        iLastLSBController = -1;
                                    }
                                    else if ( UtilFunc.Is2ByteController(pContChange.GetControlType() ) ) 
                                    {
                                        // iLastLSBController stays set through other controller
                                        // messages until its LSB arrives or another 2-byte MSB
                                        // replaces it.
                                        pLastMSBMsg = new MidiMsgControlChange( sChannel, (ushort)sNumber, pContChange.GetControlType(), (ushort)( pContChange.GetControlAmount() * 128 ) );
                                        pSong.PutMessage( msgEndTime, pLastMSBMsg );
                                        iLastLSBController = pContChange.GetControlType();
                                        iLastMSBAmount = pContChange.GetControlAmount();
                                    }
                                    else
                                    {
                                        pSong.PutMessage( msgEndTime, new MidiMsgControlChange( sChannel, (ushort)sNumber, pContChange.GetControlType(), pContChange.GetControlAmount() ) );
                                    }
                                    break;
                                case MidiStreamMessage.MSMType.MSM_SYSTEM_EXCLUSIVE:
                                    bSkipTrack = false;
                                    pSysExclusive = (MSMSystemExclusive)pTrack.MsgX();
                                    pSong.PutMessage( msgEndTime, new MidiMsgSysExclusive( (ushort)sNumber, pSysExclusive.GetDataSize(), pSysExclusive.GetData() ) );
                                    break;
                                case MidiStreamMessage.MSMType.MSM_NON_STANDARD_META_EVENT:
                                    bSkipTrack = false;
                                    // A non-standard meta event counts as track content even with
                                    // no data, but only one that carries data is stored.
                                    if ( ( (MSMMiscMetaEvent)pTrack.MsgX() ).GetDataLength() > 0 ) 
                                    {
                                        pMiscMetaEvent = (MSMMiscMetaEvent)pTrack.MsgX();
                                        pSong.PutMessage( msgEndTime, new MidiMsgNSMetaEvent( (ushort)sNumber, pMiscMetaEvent.GetMetaEventType(), pMiscMetaEvent.GetDataLength(), pMiscMetaEvent.GetData() ) );
                                    }
                                    break;
                                case MidiStreamMessage.MSMType.MSM_CHANNEL_PREFIX:
                                    break;
                                case MidiStreamMessage.MSMType.MSM_SEQUENCE_NUMBER:
                                    break;
                                case MidiStreamMessage.MSMType.MSM_SMPTE_OFFSET:
                                    break;
                                default:
                                    break;
                            }

                            // For example, events on channel 3 and then 3 again leave the track
                            // channel at 3. A later event on channel 5 makes it 255, and nothing
                            // later in the track can undo that.
                            if ( sChannel != 255 ) 
                            {
                                if ( bIsFirstMIDIEvent ) 
                                {
                                    sTrackChannel = sChannel;
                                    bIsFirstMIDIEvent = false;
                                }
                                else if ( ( sTrackChannel != 255 ) && ( sTrackChannel != sChannel ) ) 
                                {
                                    sTrackChannel = 255;
                                }
                            }
                        }

                        pTrack.MsgNext();
                    }

                    // A track that never cleared bSkipTrack is left out, and the next kept track
                    // takes its song number.
                    if ( bSkipTrack ) 
                    {
                        iNumOmittedTracksFromSong++;
                    }
                    else 
                    {
                        // A track with no channel-bearing event gets channel 255, and one with no
                        // program change gets instrument 255 with bank -1.
                        if ( bIsFirstMIDIEvent ) 
                        {
                            sTrackChannel = 255;
                        }
                        if ( bFirstInstrument ) 
                        {
                            cTrackInstrument = new Instrument( 255 );
                            cTrackInstrument.SetBank( -1 );
                        }

                        pSong.PutTrack( sTrackChannel, cTrackInstrument );
                        pSong.SetTrackViewOptions( sNumber, pViewOptions );
                    }
                }

                // Removes every note whose length ended at 0 or below: same-tick retriggers and
                // parked notes that never took over a slot. This has to run after all tracks,
                // because a parked note gets its length only from later note-offs. A note that
                // never ended keeps its quarter-note length and stays.
                MidiTime oAmtTimeDeleted = new MidiTime(0);
                SongIter pSongIter = new SongIter(pSong, null, null, false);
                pSongIter.TimeToTop();
                while ( pSongIter.TimeNotEnd() ) 
                {
                    pSongIter.MsgToTop();
                    while ( pSongIter.MsgNotEnd() ) 
                    {
                        if ( pSongIter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE ) 
                        {
                            MidiMsgNote pNoteMsg = (MidiMsgNote)pSongIter.MsgX();
                            if ( pNoteMsg.GetDuration() <= 0 ) 
                            {
                                pSongIter.DeleteCurrentMsg( false, ref oAmtTimeDeleted );
                            }
                        }
                        pSongIter.MsgNext();
                    }
                    pSongIter.TimeNext();                
                }

                // The parsing itself has no failure path, so reaching here counts as a successful
                // load.
                bOKToLoad = true;
            }
            return bOKToLoad;
        }

        public bool OpenSong(string filename, ref Song song)
        {
            // A fresh Song is always created, so any song passed in is replaced, and on failure
            // the caller gets null.
            song = new Song();

            bool ans = OpenASong(filename, ref song);
            if (!ans) song = null;

            return ans;
        }

        //-------------------------------------------------------
        // RunningMIDITimeToDirectXRefTime
        //
        // Note that in this function, the song tick time is given in terms
        // of quarter-note ticks (not including any initial delay ticks).
        //
        //-------------------------------------------------------
        private void RunningMIDITimeToDirectXRefTime(List<SongTempo> pTempoArray, ref int iTempoIter, int iTicksPerQuarter, ref double dSplitSecondTime, ref double dTicksToSplitSeconds, ref int iLastMIDITime, MidiTime oMIDITime)
        {
            // The first call, with iTempoIter at -1, takes the rate from the first tempo entry, so
            // pTempoArray must hold at least one entry. The rate is 600000 / (ticksPerQuarter *
            // 60000000 / tempo), which equals tempo / (100 * ticksPerQuarter): tempo 500000 at 480
            // ticks per quarter gives about 10.42 per tick.
            if (iTempoIter == -1) 
            {
                iTempoIter = 0;
                dTicksToSplitSeconds = 600000.0 / ((double)iTicksPerQuarter * (60000000d / pTempoArray[iTempoIter].GetTempo()));
            }
            // With no tempo change between the last time and oMIDITime, the elapsed ticks are
            // added at the current rate.
            if ((iTempoIter + 1 >= pTempoArray.Count) || (oMIDITime < pTempoArray[iTempoIter + 1].GetAtTime()))
            {
                dSplitSecondTime += (oMIDITime.ticks - (double)iLastMIDITime) * dTicksToSplitSeconds;
            } 
            else 
            {
                // Otherwise, each tempo change up to and including oMIDITime closes a segment at
                // the old rate and starts a new rate, and the remainder is added at the last rate.
                // For example, with rate 10 from tick 0 and rate 5 from tick 960, going from 0 to
                // 1440 adds 960*10 + 480*5 = 12000.
                while ((iTempoIter + 1 < pTempoArray.Count) && (pTempoArray[iTempoIter + 1].GetAtTime() <= oMIDITime)) 
                {
                    iTempoIter++;
                    dSplitSecondTime += (int)(pTempoArray[iTempoIter].GetAtTime().ticks - (double)iLastMIDITime ) * dTicksToSplitSeconds;
                    dTicksToSplitSeconds = 600000.0 / ((double)iTicksPerQuarter * (60000000d / pTempoArray[iTempoIter].GetTempo()));
                    iLastMIDITime = pTempoArray[iTempoIter].GetAtTime().ticks;
                }

                dSplitSecondTime += (oMIDITime.ticks - (double)iLastMIDITime) * dTicksToSplitSeconds;
            }

            // iLastMIDITime, iTempoIter and the rate carry state between calls, so times must come
            // in ascending order from the same starting state.
            iLastMIDITime = oMIDITime.ticks;
        }

        private static void InsertElement( int[] arry, int n, int atPos, int numItems )
        {
            // Shifts entries atPos to numItems-1 up one place and stores n at atPos, so arry needs
            // room for numItems+1 entries, which InsertNoteNotifyTime checks first. For example,
            // [10,30] with 20 inserted at 1 gives [10,20,30].
            for ( int index = numItems; index > atPos; index-- ) 
            {
                arry[index] = arry[index - 1];
            }

            arry[atPos] = n;
        }
        //-------------------------------------------------------
        // InsertNoteNotifyTime
        //
        //-------------------------------------------------------
        private void InsertNoteNotifyTime( ref int iNoteNotifyIterPos, int iSplitSecondTime, int iMinTimeBetweenNotifies, int iMIDITickTime )
        {
            // Keeps the two arrays parallel and sorted by running time. The position only moves
            // forward past entries at or before iSplitSecondTime, so calls with rising times reuse
            // it. iPreviousTime is the last entry passed in this call, or -1 if none was passed.
            int iPreviousTime = -1;
            while ( ( iNoteNotifyIterPos < numNotifications ) && ( aDirectXRefNotifyTimes[iNoteNotifyIterPos] <= iSplitSecondTime ) ) 
            {
                iPreviousTime = aDirectXRefNotifyTimes[iNoteNotifyIterPos];
                iNoteNotifyIterPos++;
            }

            // When either array is full the time is dropped, although the position has already
            // advanced.
            if ( ( numNotifications >= aMIDINotifyTimes.Length ) || ( numNotifications >= aDirectXRefNotifyTimes.Length ) ) 
            {
                return;
            }

            // Inserts when this call passed no earlier entry, or when the gap to the entry just
            // passed is at least iMinTimeBetweenNotifies; the entry after the insert point is not
            // compared. For example, with minimum 120 and an existing 1000, a new 1100 is dropped
            // and 1120 is kept. A repeat of an existing time is dropped whenever the minimum is
            // above 0.
            if ( ( iPreviousTime == -1 ) || ( iSplitSecondTime - iPreviousTime >= iMinTimeBetweenNotifies ) ) 
            {
                InsertElement( aMIDINotifyTimes, iMIDITickTime, iNoteNotifyIterPos, numNotifications );
                InsertElement( aDirectXRefNotifyTimes, iSplitSecondTime, iNoteNotifyIterPos, numNotifications );
                numNotifications++;
            }
        }

        /// <summary>
        /// Parallel to aMIDINotifyTimes: entry i is the running time for song tick
        /// aMIDINotifyTimes[i]. Only the first numNotifications entries are filled.
        /// </summary>
        public int[] aDirectXRefNotifyTimes = new int[maxNotifyTimes];
        public int[] aMIDINotifyTimes = new int[maxNotifyTimes];
        //-------------------------------------------------------
        // SaveSongToMemory
        //
        // oWriter should be initialized before calling SaveSongToMemory.
        //-------------------------------------------------------
        public bool SaveSongToMemory( MIDIToMemoryWriter oWriter, Song pSong, int iTicksStartTime, int iTicksEndTime, bool bPutInPreviousControllers,
                             ViewFilter pParamViewFilter = null, double dInitialDelaySeconds = 0, MetronomeInfo metronomeInfo = null )
        {
            // Writes a tempo track, then one track per song track that pParamViewFilter shows,
            // shifting times so iTicksStartTime lands at output tick 0, or after the count-in when
            // metronomeInfo is given. Messages after iTicksEndTime are left out, and so are notes
            // exactly at it. Notification times are added for each written track, and the method
            // returns true on every path that finishes.
            TimeAndKeySignature pNextTimeAndKeySig = null;
            uint uTempoChange = 0;
            MidiTime oNextTimeSigTime;
            bool bMoreTimeSig;
            bool bMoreTempoChange;
            MidiTime oLastChangeOutTime;
            int iNextTimeSigMeasure;
            MidiMsgNote pNoteMsg;
            MidiMsgControlChange pContMsg;
            MidiMsgText pTextMsg;
            MidiMsgSysExclusive pSysExclusiveMsg;
            MidiMsgNSMetaEvent pNSEventMsg;
            MidiMsgPolyAftertouch pAfterTouchEventPoly;
            MidiMsgChannelAftertouch pAfterTouchEventChannel;
            MidiMsg pMsg;
            MidiTime msgEndTime;
            MidiTime lastWriteTime;
            ushort sTrackIter;

            List<SongTempo> pTempoArray = pSong.GetTempoArray();

            int iNumCustomMetronomeTicks = 0;
            if (metronomeInfo != null) 
            {
                // Count-in length in song ticks: 480 ticks per beat and 4 beats give 1920.
                // Everything after the start is pushed back by this amount.
                iNumCustomMetronomeTicks = metronomeInfo.iTicksPerBeat * metronomeInfo.iNumCountInBeats;
            }

            // The working filter is a new ViewFilter built from the caller's, because its tracks
            // are switched on one at a time below.
            ViewFilter pViewFilter = null;
            if ( pParamViewFilter != null ) 
            {
                pViewFilter = new ViewFilter( pParamViewFilter );
            }
            else 
            {
                pViewFilter = new ViewFilter();
                pViewFilter.SetAllTracks( true );
                pViewFilter.SetAllChannels( true );
                pViewFilter.SetAllInstruments( true );
            }

            // FirstTempo and FirstTimeAndKeySig give the values written at tick 0, and the merge
            // loop takes later entries from NextTempo and NextTimeAndKeySig.
            pSong.FirstTempo( ref uTempoChange );
            msgEndTime = 0;
            pSong.FirstTimeAndKeySig( out pNextTimeAndKeySig );
            // Author and instructions are written as the first and second comments at time 0. The
            // loader maps the first two tick-0 comments back to these fields in this order, so
            // both are written even when empty. The track-zero messages the loader kept follow.
            oWriter.WriteText( 0, MIDIToMemoryWriter.TextType.TT_TRACK_NAME, pSong.GetTitle() );
            oWriter.WriteText( 0, MIDIToMemoryWriter.TextType.TT_COMMENT, pSong.GetAuthor() ?? "" );
            oWriter.WriteText( 0, MIDIToMemoryWriter.TextType.TT_COMMENT, pSong.GetInstructions() ?? "" );
            oWriter.WriteText( 0, MIDIToMemoryWriter.TextType.TT_COPYRIGHT_NOTICE, pSong.GetCopyright() );
            for ( int iZeroIter = 0; iZeroIter < pSong.GetNumTrackZeroMessages(); iZeroIter++ ) 
            {
                pMsg = pSong.GetTrackZeroMessage( iZeroIter );
                if ( pMsg.GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_TEXT ) 
                {
                    oWriter.WriteText( 0, (MIDIToMemoryWriter.TextType)( (MidiMsgText)pMsg ).GetTextType(), ( (MidiMsgText)pMsg ).GetText() );
                }
                else if ( pMsg.GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_SYS_EXCLUSIVE ) 
                {
                    oWriter.WriteSysExclusive( 0, ( (MidiMsgSysExclusive)pMsg ).GetDataLen(), ( (MidiMsgSysExclusive)pMsg ).GetData() );
                }
            }
            // The first time signature, key signature and tempo go at tick 0 whatever tick they
            // carry, so the song must have at least one time and key signature here.
            oWriter.WriteTimeSig( 0, (byte)pNextTimeAndKeySig.GetNumerator(), (byte)pNextTimeAndKeySig.GetDenominator() );
            oWriter.WriteKeySig( 0, (byte)pNextTimeAndKeySig.GetFlats(), (MIDIToMemoryWriter.ScaleType)pNextTimeAndKeySig.GetMajorMinor() );
            oWriter.WriteTempo( 0, uTempoChange );
            bMoreTimeSig = true;
            bMoreTempoChange = true;
            oLastChangeOutTime = 0;
            // int.MaxValue in oNextTimeSigTime or msgEndTime means the next entry of that kind has
            // not been fetched yet.
            oNextTimeSigTime = int.MaxValue;
            msgEndTime = int.MaxValue;

            // This loop merges time signature changes and tempo changes into one ascending list on
            // the tempo track. oLastChangeOutTime holds the output tick of the last change written,
            // and oNextTimeSigTime holds the next time signature's tick. When both fall on
            // the same tick, the tempo is written first because the comparison is strict.
            do 
            {
                if ( ( bMoreTimeSig ) && ( oNextTimeSigTime.ticks == int.MaxValue ) ) 
                {
                    bMoreTimeSig = pSong.NextTimeAndKeySig( out pNextTimeAndKeySig );
                    if ( bMoreTimeSig ) 
                    {
                        iNextTimeSigMeasure = pNextTimeAndKeySig.GetAtBar();
                        // A time signature's tick comes from its bar through BarTimeToTicks.
                        pSong.BarTimeToTicks( iNextTimeSigMeasure, 0, 0, ref oNextTimeSigTime );
                    }
                    else
                    {
                        oNextTimeSigTime = int.MaxValue;
                    }
                }
                if ( bMoreTempoChange && ( msgEndTime.ticks == int.MaxValue ) ) 
                {
                    bMoreTempoChange = pSong.NextTempo( ref msgEndTime, ref uTempoChange );
                    if ( !bMoreTempoChange ) 
                    {
                        msgEndTime = int.MaxValue;
                    }
                }

                if ( bMoreTimeSig || bMoreTempoChange ) 
                {
                    // A change up to the start tick goes at the output start. A later one keeps
                    // its distance from the start, after the count-in, like the notes. For
                    // example, start 1000, count-in 1920: a change at 1480 goes at 2400.
                    MidiTime msgChangeTime = ( oNextTimeSigTime < msgEndTime ) ? oNextTimeSigTime : msgEndTime;
                    MidiTime msgOutTime = 0;
                    if ( msgChangeTime.ticks > iTicksStartTime ) 
                    {
                        msgOutTime = msgChangeTime - iTicksStartTime + iNumCustomMetronomeTicks;
                    }
                    if ( oNextTimeSigTime < msgEndTime ) 
                    {
                        // Deltas count from the last change written, so every change at or before
                        // the start gets delta 0 at output tick 0. Each time signature is followed
                        // by its key signature at delta 0.
                        oWriter.WriteTimeSig( (uint)( msgOutTime - oLastChangeOutTime ).ticks, (byte)pNextTimeAndKeySig.GetNumerator(), (byte)pNextTimeAndKeySig.GetDenominator() );
                        oWriter.WriteKeySig( 0, (byte)pNextTimeAndKeySig.GetFlats(), (MIDIToMemoryWriter.ScaleType)pNextTimeAndKeySig.GetMajorMinor() );
                        oNextTimeSigTime = int.MaxValue;
                    }
                    else 
                    {
                        oWriter.WriteTempo( (uint)( msgOutTime - oLastChangeOutTime ).ticks, uTempoChange );
                        msgEndTime = int.MaxValue;
                    }
                    oLastChangeOutTime = msgOutTime;
                }
            } 
            while ( bMoreTimeSig || bMoreTempoChange );

            // A song with no active tracks still gets one empty track.
            if ( pSong.NumActiveTracks() == 0 ) 
            {
                oWriter.MakeNewTrack();
            }

            // Controllers in force before the start are gathered only for saves that ask for them
            // and start after tick 0. They are gathered with the full working filter, before its
            // tracks are switched off.
            SongTimePoint controllersSoFar = new SongTimePoint(0);
            if ( bPutInPreviousControllers && ( iTicksStartTime > 0 ) ) 
            {
                GetStartingControllerValues( pSong, pViewFilter, ref controllersSoFar, iTicksStartTime );
            }

            lastWriteTime = 0;
            // Each loop pass below shows only its own track in the working filter before it walks
            // the song.
            pViewFilter.SetAllTracks( false );
            SongIter pSongIter = new SongIter( pSong, pViewFilter, null, false );
            for ( sTrackIter = 0; sTrackIter < pSong.NumActiveTracks(); sTrackIter++ ) 
            {
                // pParamViewFilter decides which tracks are written; with no filter, every active
                // track is written.
                if ( ( pParamViewFilter == null ) || ( pParamViewFilter.IsTrackShown( sTrackIter ) ) ) 
                {
                    pViewFilter.SetTrackShown( sTrackIter, true );
                    oWriter.MakeNewTrack();

                    // The view options go first, as a marker at tick 0; the loader hands markers
                    // beginning MM701OPT: back to SetV7Settings.
                    oWriter.WriteText( 0, MIDIToMemoryWriter.TextType.TT_MARKER, pSong.GetTrackViewOptions( sTrackIter ).GetV7Settings() );
                    // Gathered controller values go on the first song track only, at tick 0, and
                    // only when that track is written. 14-bit values are split back into MSB and
                    // LSB, so 8197 gives 64 and 5.
                    if ( ( sTrackIter == 0 ) && ( controllersSoFar.GetNumMessages() > 0 ) ) 
                    {
                        for ( int controllerIter = 0; controllerIter < controllersSoFar.GetNumMessages(); controllerIter++ ) 
                        {
                            pContMsg = (MidiMsgControlChange)controllersSoFar.GetMessage( controllerIter );
                            if ( pContMsg.GetControllerNumber() == 255 ) 
                            {
                                oWriter.WritePitchWheel( 0, pContMsg.GetChannel(), pContMsg.GetControlPos() );
                            }
                            else if ( !UtilFunc.Is2ByteController(pContMsg.GetControllerNumber() ) ) 
                            {
                                oWriter.WriteControllerChange( 0,pContMsg.GetChannel(), pContMsg.GetControllerNumber(), (byte)pContMsg.GetControlPos() );
                            }
                            else 
                            {
                                oWriter.WriteControllerChange( 0, pContMsg.GetChannel(), pContMsg.GetControllerNumber(), (byte)( pContMsg.GetControlPos() / 128 ) );
                                oWriter.WriteControllerChange( 0, pContMsg.GetChannel(), UtilFunc.GetControllerLSBOf(pContMsg.GetControllerNumber() ), (byte)( pContMsg.GetControlPos() % 128 ) );
                            }
                        }
                    }

                    // breakWritePos is the song tick of the last message written, and each delta
                    // is measured from it. It starts at the start tick, so the first event's delta
                    // is its distance from the start plus the count-in.
                    MidiTime breakWritePos = iTicksStartTime;
                    int iMIDIDirectXRefTempoIter = -1;
                    double dDirectXRefTime = 0;
                    double dTicksToSplitSeconds = 0;
                    int iLastMidiTime = 0;
                    MidiTime lastInsertTime = breakWritePos;
                    // Notifications are at least a sixteenth note apart in song ticks: 120 at 480
                    // ticks per quarter.
                    int iMinTimeBetweenNotifies = pSong.GetTicksPerQuarter() / 4;
                    // The first call sets the rate at the start tick. Times count from the output
                    // start: the count-in plays at that rate (changes up to the start tick go at
                    // the output start), so the first notification comes after it.
                    RunningMIDITimeToDirectXRefTime( pTempoArray, ref iMIDIDirectXRefTempoIter, pSong.GetTicksPerQuarter(), ref dDirectXRefTime, ref dTicksToSplitSeconds, ref iLastMidiTime, breakWritePos );
                    dDirectXRefTime = iNumCustomMetronomeTicks * dTicksToSplitSeconds;
                    int iNoteNotifyIterPos = 0;
                    // The first notification pairs the running time after the count-in with
                    // iTicksStartTime.
                    InsertNoteNotifyTime( ref iNoteNotifyIterPos, (int)dDirectXRefTime, iMinTimeBetweenNotifies, iTicksStartTime );
                    // lastWriteTime is shared by all tracks. It ends as the furthest song tick
                    // reached by any written note end or message, and never less than the start.
                    if ( iTicksStartTime > lastWriteTime ) 
                    {
                        lastWriteTime = iTicksStartTime;
                    }

                    bool bCustomDelayInsertedAlready = false;
                    pSongIter.GoToClosestTimeAfter( iTicksStartTime );
                    while ( pSongIter.TimeNotEnd() && ( pSongIter.GetCurrentTime() <= iTicksEndTime ) ) 
                    {
                        // Notes exactly at iTicksEndTime are not written, but other messages at
                        // that tick still are.
                        bool bVeryLate = pSongIter.GetCurrentTime().ticks == iTicksEndTime;

                        // Delta from the previous written message; only the track's first time
                        // point adds the count-in. For example, with start 1000 and count-in 1920,
                        // a first event at 1200 gives 2120, and a next event at 1500 gives 300.
                        msgEndTime = pSongIter.GetCurrentTime() - breakWritePos;
                        if ( !bCustomDelayInsertedAlready ) {
                            msgEndTime += iNumCustomMetronomeTicks;
                            bCustomDelayInsertedAlready = true;
                        }
                        // Advances the running time to this time point, so the notifications below
                        // carry its running time.
                        RunningMIDITimeToDirectXRefTime( pTempoArray, ref iMIDIDirectXRefTempoIter, pSong.GetTicksPerQuarter(), ref dDirectXRefTime, ref dTicksToSplitSeconds, ref iLastMidiTime, pSongIter.GetCurrentTime() );

                        pSongIter.MsgToTop();
                        while ( pSongIter.MsgNotEnd() ) 
                        {
                            pMsg = pSongIter.MsgX();
                            switch ( pMsg.GetMIDIType() )
                            {
                                case MidiMsg.MidiMsgType.MIDIMSG_NOTE:
                                    if ( !bVeryLate ) 
                                    {
                                        pNoteMsg = (MidiMsgNote)pMsg;
                                        // The writer gets the note's length and note-off velocity
                                        // in the same call, so no separate note-off message is
                                        // handled here.
                                        oWriter.WriteNote( (uint)msgEndTime.ticks, pNoteMsg.GetChannel(), pNoteMsg.GetPitch(), pNoteMsg.GetVelocity(), pNoteMsg.GetBankSelect(), pNoteMsg.GetInstrument(), (uint)pNoteMsg.GetDuration().ticks, pNoteMsg.GetNoteOffVelocity() );

                                        // Written at delta 0 right after its note, so on reload
                                        // the marker finds that note still in its slot.
                                        if ( pNoteMsg.GetAccidental() != MidiMsgNote.AccidentalType.AT_DEFAULT ) 
                                        {
                                            string sAccidentalBuff = "";
                                            MidiMsgText.CreateAccidentalText( pNoteMsg.GetAccidental(), pNoteMsg.GetPitch(), pNoteMsg.GetChannel(), ref sAccidentalBuff );
                                            oWriter.WriteText( 0, MIDIToMemoryWriter.TextType.TT_MARKER, sAccidentalBuff );
                                        }

                                        // Notes and texts add a notification once at least
                                        // iMinTimeBetweenNotifies song ticks have passed since the
                                        // last one added on this track.
                                        if ( pSongIter.GetCurrentTime().ticks >= lastInsertTime.ticks + iMinTimeBetweenNotifies ) 
                                        {
                                            InsertNoteNotifyTime( ref iNoteNotifyIterPos, (int)dDirectXRefTime, iMinTimeBetweenNotifies, pSongIter.GetCurrentTime().ticks );
                                            lastInsertTime = pSongIter.GetCurrentTime();
                                        }

                                        // lastWriteTime follows note ends, so it can pass
                                        // iTicksEndTime when a note rings past it.
                                        if ( ( pSongIter.GetCurrentTime() + pNoteMsg.GetDuration() ) >= lastWriteTime ) 
                                        {
                                            lastWriteTime = pSongIter.GetCurrentTime() + pNoteMsg.GetDuration();
                                        }
                                    }

                                    break;
                                case MidiMsg.MidiMsgType.MIDIMSG_CONTROLCHANGE:
                                    pContMsg = (MidiMsgControlChange)pMsg;
                                    if ( pContMsg.GetControllerNumber() == 255 ) 
                                    {
                                        oWriter.WritePitchWheel( (uint)msgEndTime.ticks, pContMsg.GetChannel(), pContMsg.GetControlPos() );
                                    }
                                    else if ( !UtilFunc.Is2ByteController(pContMsg.GetControllerNumber() ) ) 
                                    {
                                        oWriter.WriteControllerChange( (uint)msgEndTime.ticks, pContMsg.GetChannel(), pContMsg.GetControllerNumber(), (byte)pContMsg.GetControlPos() );
                                    }
                                    else 
                                    {
                                        // The MSB goes at this message's delta and the LSB at
                                        // delta 0 right after it, so the loader's pairing rebuilds
                                        // the 14-bit value.
                                        oWriter.WriteControllerChange( (uint)msgEndTime.ticks, pContMsg.GetChannel(), pContMsg.GetControllerNumber(), (byte)( pContMsg.GetControlPos() / 128 ) );
                                        oWriter.WriteControllerChange( 0, pContMsg.GetChannel(), UtilFunc.GetControllerLSBOf(pContMsg.GetControllerNumber() ), (byte)( pContMsg.GetControlPos() % 128 ) );
                                    }

                                    break;
                                case MidiMsg.MidiMsgType.MIDIMSG_TEXT:
                                    pTextMsg = (MidiMsgText)pMsg;
                                    oWriter.WriteText( (uint)msgEndTime.ticks, (MIDIToMemoryWriter.TextType)pTextMsg.GetTextType(), pTextMsg.GetText() );

                                    if ( pSongIter.GetCurrentTime().ticks >= lastInsertTime.ticks + iMinTimeBetweenNotifies ) 
                                    {
                                        InsertNoteNotifyTime( ref iNoteNotifyIterPos, (int)dDirectXRefTime, iMinTimeBetweenNotifies, pSongIter.GetCurrentTime().ticks );
                                        lastInsertTime = pSongIter.GetCurrentTime();
                                    }

                                    break;
                                case MidiMsg.MidiMsgType.MIDIMSG_SYS_EXCLUSIVE:
                                    pSysExclusiveMsg = (MidiMsgSysExclusive)pMsg;
                                    oWriter.WriteSysExclusive( (uint)msgEndTime.ticks, pSysExclusiveMsg.GetDataLen(), pSysExclusiveMsg.GetData() );
                                    break;
                                case MidiMsg.MidiMsgType.MIDIMSG_NS_META_EVENT:
                                    pNSEventMsg = (MidiMsgNSMetaEvent)pMsg;
                                    oWriter.WriteNonStandardMetaEvent( (uint)msgEndTime.ticks, pNSEventMsg.GetMetaEventType(), pNSEventMsg.GetDataLen(), pNSEventMsg.GetData() );
                                    break;
                                case MidiMsg.MidiMsgType.MIDIMSG_POLY_AFTERTOUCH:
                                    pAfterTouchEventPoly = (MidiMsgPolyAftertouch)pMsg;
                                    oWriter.WritePolyAfterTouch( (uint)msgEndTime.ticks, pAfterTouchEventPoly.GetChannel(), pAfterTouchEventPoly.GetNote(), pAfterTouchEventPoly.GetEffectAmount() );
                                    break;
                                case MidiMsg.MidiMsgType.MIDIMSG_CHANNEL_AFTERTOUCH:
                                    pAfterTouchEventChannel = (MidiMsgChannelAftertouch)pMsg;
                                    oWriter.WriteChannelAfterTouch( (uint)msgEndTime.ticks, pAfterTouchEventChannel.GetChannel(), pAfterTouchEventChannel.GetEffectAmount() );
                                    break;
                            }
                            // The next delta counts from this tick, and the reset below gives
                            // further messages at the same time point delta 0.
                            breakWritePos = pSongIter.GetCurrentTime();
                            msgEndTime = 0;
                            pSongIter.MsgNext();
                        }
                        pSongIter.TimeNext();
                    }

                    // The track is hidden again so that the next pass shows only its own track.
                    pViewFilter.SetTrackShown( sTrackIter, false );
                    if ( breakWritePos > lastWriteTime ) 
                    {
                        lastWriteTime = breakWritePos;
                    }

                    // The track's last notification marks lastWriteTime, which can include note
                    // ends from earlier tracks.
                    RunningMIDITimeToDirectXRefTime( pTempoArray, ref iMIDIDirectXRefTempoIter, pSong.GetTicksPerQuarter(), ref dDirectXRefTime, ref dTicksToSplitSeconds, ref iLastMidiTime, lastWriteTime );
                    InsertNoteNotifyTime( ref iNoteNotifyIterPos, (int)dDirectXRefTime, iMinTimeBetweenNotifies, lastWriteTime.ticks );
                }
            }

            if (metronomeInfo != null) {
                // iTicksPerBeat must be positive. Zero throws in the modulo, and a negative value
                // keeps the loop from reaching stopIter. The first click comes on the first beat
                // from the start: a start of 1000 with 480 ticks per beat gives a delta of 440.
                int initialDelta = ( metronomeInfo.iTicksPerBeat - iTicksStartTime % metronomeInfo.iTicksPerBeat ) % metronomeInfo.iTicksPerBeat;
                oWriter.MakeNewTrack();
                // Clicks stay on the song's beat grid. With start 1000, 480 ticks per beat and a
                // 1920 count-in, clicks fall at output 440, 920, 1400, 1880 and 2360, and the last
                // of these is song tick 1440.
                MidiTime metronomeIter = iTicksStartTime + initialDelta;
                MidiTime stopIter = lastWriteTime + iNumCustomMetronomeTicks;
                // Clicks go on for 1000 four-quarter measures past the end: 1,920,000 song ticks
                // at 480 ticks per quarter, which is 4000 clicks at 480 ticks per beat.
                stopIter += pSong.GetTicksPerQuarter() * 4 * 1000; // Limit 1000 measures
                int iDeltaTime = initialDelta;
                while ( metronomeIter < stopIter ) 
                {
                    oWriter.WriteNote( (uint)iDeltaTime, metronomeInfo.iMetronomeChannel, metronomeInfo.iMetronomePitch,
                                       metronomeInfo.iMetronomeVolume, 0, metronomeInfo.iMetronomeInstrument,
                                       (uint)metronomeInfo.iMetronomeDuration, 0 );
                    // After the first click, each click is one beat after the previous one.
                    iDeltaTime = metronomeInfo.iTicksPerBeat;
                    metronomeIter += metronomeInfo.iTicksPerBeat;
                }
            }

            // Close runs after the metronome track on every path that finishes.
            oWriter.Close();

            return true;
        }

        //-------------------------------------------------------
        // WriteSong
        //
        //-------------------------------------------------------
        public bool WriteSong(string filename, Song song, bool bSetFileName, int uTicksStartTime, int iTicksEndTime, bool bPutInPreviousControllers, ViewFilter pParamViewFilter = null)
        {
            // Writes through a fresh MIDIToMemoryWriter with no count-in or metronome, then saves
            // the result to the file. The song's file name changes only when both steps succeed
            // and bSetFileName is set.
            MIDIToMemoryWriter cMIDIWriter = new MIDIToMemoryWriter(song.GetTicksPerQuarter(), null);

            bool ans = SaveSongToMemory( cMIDIWriter, song, uTicksStartTime, iTicksEndTime, bPutInPreviousControllers, pParamViewFilter );
            if (!ans) return false;

            ans = cMIDIWriter.SaveToFile( filename );
            if (!ans) return false;

            if (bSetFileName) song.SetFileName(filename);

            return true;
        }

        /// <summary>
        /// Capacity of each notification array. Once numNotifications reaches it, further times are
        /// dropped.
        /// </summary>
        private const int maxNotifyTimes = 10000;

        /// <summary>
        /// Number of filled entries in both notification arrays. No method in this class resets it,
        /// so it keeps growing across saves on one instance.
        /// </summary>
        public int numNotifications;
    }
}
