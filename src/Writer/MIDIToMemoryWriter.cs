/*
 * Builds a Standard MIDI File in a byte array. The constructor writes the header and opens the
 * first track, each Write method appends one event with its delta time, and MakeNewTrack or Close
 * finishes a track. Note-offs are not written with their notes: WriteNote queues them in
 * _aWaitingNoteOffs, later writes interleave them by spending part of their own delta time, and
 * EndTrack flushes the rest. Track lengths and the header's track count start as zero placeholders
 * and are patched through saved offsets, so the bytes form a complete file only after Close.
 * Writes index straight into the array at _iBufferPos.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.IO;

namespace RenroRel.Writer
{
    public class MIDIToMemoryWriter
    {
        /// <summary>
        /// Ordinals match the meta-event type bytes 0x00 to 0x07, and WriteText writes them as
        /// such.
        /// </summary>
        public enum TextType
        {
            TT_UNDEFINED,
            TT_COMMENT,
            TT_COPYRIGHT_NOTICE,
            TT_TRACK_NAME,
            TT_INSTRUMENT_NAME,
            TT_LYRIC,
            TT_MARKER,
            TT_CUE_POINT
        }

        /// <summary>
        /// WriteKeySig uses these values both to choose the mode byte and as marker data.
        /// </summary>
        public enum ScaleType
        {
            MAJOR,
            NATURAL_MINOR,
            HARMONIC_MINOR,
            PENTATONIC,
            WHOLE_STEP
        }

        /// <summary>
        /// Channel-message status bytes with the channel bits clear. Adding a channel from 0 to 15
        /// gives the full status; for example, note_on plus 3 is 0x93.
        /// </summary>
        public enum ChannelVoiceEnum
        {
            note_off = 0x80,
            note_on = 0x90,
            poly_AfterTouch = 0xA0,
            control_change = 0xB0,
            program_change = 0xC0,
            channel_AfterTouch = 0xD0,
            pitch_wheel = 0xE0,
            system_exclusive = 0xF0,
        }

        /// <summary>
        /// A meta event is 0xFF followed by one of these type bytes, then a length and the data.
        /// </summary>
        private const byte meta_event = 0xFF;
        private const byte sequence_number = 0x00;
        private const byte text_event = 0x01;
        private const byte copyright_notice = 0x02;
        private const byte track_name = 0x03;
        private const byte instrument_name = 0x04;
        private const byte lyric = 0x05;
        private const byte marker = 0x06;
        private const byte cue_point = 0x07;
        private const byte channel_prefix = 0x20;
        private const byte end_of_track = 0x2f;
        private const byte set_tempo = 0x51;
        private const byte smpte_offset = 0x54;
        private const byte time_signature = 0x58;
        private const byte key_signature = 0x59;
        private const byte sequencer_specific = 0x7f;

        /// <summary>
        /// Bank and program last written in the current track, so WriteNote emits bank select and
        /// program change only when they differ. They are kept once per track, not per channel, and
        /// MakeNewTrack resets them.
        /// </summary>
        private int _iLastBank;
        private byte _ucLastInstrument;
        /// <summary>
        /// _iBufferPos is both the next write index and the number of bytes written so far.
        /// _iNumTracksPos and _iTrackLengthPos are offsets of placeholders patched later.
        /// </summary>
        private byte[] _ucaMIDIFileBuffer; int _iBufferPos;  int _uNumTracks;  int _iNumTracksPos;  int _iTrackLengthPos;
        /// <summary>
        /// Pending note-offs. Each holds its remaining ticks until due, counted from the time of
        /// the last event written.
        /// </summary>
        private List<WaitingNoteOff> _aWaitingNoteOffs = new List<WaitingNoteOff>();


        /// <summary>
        /// A supplied buffer is written from index 0 onward; otherwise a 2097152-byte array is
        /// used.
        /// </summary>
        public MIDIToMemoryWriter(int iTicksPerQuarter, byte[] bufferToUse = null)
        {
            if (bufferToUse != null)
            {
                _ucaMIDIFileBuffer = bufferToUse;
            }
            else
            {
                _ucaMIDIFileBuffer = new byte[2097152];
            }
            _iBufferPos = 0;
            _iNumTracksPos = 0;
            _iTrackLengthPos = 0;
            _uNumTracks = 0;
            WriteHeader(iTicksPerQuarter);
            MakeNewTrack();
        }

        public void WriteChar(sbyte uc)
        {
            _ucaMIDIFileBuffer[_iBufferPos] = (byte)uc;
            _iBufferPos++;
        }
        public void WriteUChar(byte uc)
        {
            _ucaMIDIFileBuffer[_iBufferPos] = uc;
            _iBufferPos++;
        }
        /// <summary>
        /// Big-endian, most significant byte first, as MIDI file fields are; for example, 6 gives
        /// 00 00 00 06.
        /// </summary>
        public void WriteLong(uint ul)
        {
            _ucaMIDIFileBuffer[_iBufferPos++] = (byte)(ul >> 24);
            _ucaMIDIFileBuffer[_iBufferPos++] = (byte)(ul >> 16);
            _ucaMIDIFileBuffer[_iBufferPos++] = (byte)(ul >> 8);
            _ucaMIDIFileBuffer[_iBufferPos++] = (byte)ul;
        }
        public void WriteShort(ushort us)
        {
            _ucaMIDIFileBuffer[_iBufferPos++] = (byte)(us >> 8);
            _ucaMIDIFileBuffer[_iBufferPos++] = (byte)us;
        }
        /// <summary>
        /// Writes a MIDI variable-length quantity: 7 bits per byte, most significant group first,
        /// with the top bit set on every byte except the last. ulBuffer stacks the groups so that
        /// its low byte is the first one written.
        /// </summary>
        public void WriteCompressedNum(uint ulNum)
        {
            long  ulBuffer;

            ulBuffer = ulNum & 0x7f;
            // Example: 200 (0xC8) puts 0x48 in ulBuffer. The loop then shifts it, sets 0x80 and
            // adds the remaining 1, giving 0x4881, and the writing loop emits 81 then 48. Zero
            // writes a single 00.
            while ((ulNum >>= 7) > 0)
            {
                ulBuffer <<= 8;
                ulBuffer |= 0x80;
                ulBuffer += (ulNum & 0x7f);
            }
            while (true)
            {
                _ucaMIDIFileBuffer[_iBufferPos] = (byte)ulBuffer;
                _iBufferPos++;
                if ((ulBuffer & 0x80) > 0)
                {
                    ulBuffer >>= 8;
                }
                else
                {
                    break;
                }
            }
        }
        /// <summary>
        /// Writes a one-byte length and then the value big-endian in 3 bytes, as the tempo meta
        /// event requires, or in 4 when it does not fit in 3. Example: 500000 (0x07A120) gives
        /// 03 07 A1 20.
        /// </summary>
        public void WriteVarLenNum(uint ulNum)
        {
            if (ulNum >= 0x1000000)
            {
                WriteUChar(0x04);
                WriteUChar((byte)(ulNum >> 24));
                WriteUChar((byte)((ulNum & 0xff0000) >> 16));
                WriteUChar((byte)((ulNum & 0xff00) >> 8));
                WriteUChar((byte)((ulNum) & 0xff));
            }
            else
            {
                WriteUChar(0x03);
                WriteUChar((byte)(ulNum >> 16));
                WriteUChar((byte)((ulNum & 0xff00) >> 8));
                WriteUChar((byte)((ulNum) & 0xff));
            }
        }

        public void WriteHeader(int iTicksPerQuarter)
        {
            // Packs the four ASCII letters big-endian so WriteLong emits them in order.
            uint uiIdentifier = ('M' << 24) + ('T' << 16) + ('h' << 8) + 'd';

            WriteLong(uiIdentifier);
            WriteLong(6); // fixed length of this header
            WriteShort(1); // every track has its own clock
            // Remembers where the track count goes so Close can patch it.
            _iNumTracksPos = _iBufferPos;
            WriteShort(0); // fix up later when know how many tracks
            // Division field: ticks per quarter note, cast to 16 bits.
            WriteShort((ushort)iTicksPerQuarter);
        }

        /// <summary>
        /// Takes the delta before the caller's event and writes each pending note-off that falls
        /// due within that span, earliest first. It lowers ulDeltaTime by the ticks they use, so
        /// the caller writes its event with what is left. Example: pending 30 and 80 with delta 50.
        /// The 30 note-off is written with delta 30, ulDeltaTime becomes 20 and the other drops to
        /// 50. Since 50 &gt; 20 the loop stops, and the final pass leaves it at 30.
        /// </summary>
        public void CheckWaiting(ref uint ulDeltaTime)
        {
            uint ulEarliestNoteOff;
            int iEarliest;

            // With nothing pending or a zero delta, nothing changes; a note-off already at zero
            // remaining waits for the next nonzero delta or for EndTrack.
            if (_aWaitingNoteOffs.Count == 0 || ulDeltaTime == 0)
            {
                return;
            }

            if (_aWaitingNoteOffs.Count > 0)
            {
                do
                {
                    ulEarliestNoteOff = uint.MaxValue;
                    iEarliest = 0;

                    for (int i = 0; i < _aWaitingNoteOffs.Count; i++)
                    {
                        // Strict less-than keeps the earliest-queued entry when durations tie.
                        if (_aWaitingNoteOffs[i].Duration() < ulEarliestNoteOff)
                        {
                            ulEarliestNoteOff = (uint)_aWaitingNoteOffs[i].Duration();
                            iEarliest = i;
                        }
                    }
                    if (ulEarliestNoteOff <= ulDeltaTime)
                    {
                        ulDeltaTime -= ulEarliestNoteOff;
                        for (int i = 0; i < _aWaitingNoteOffs.Count; i++)
                        {
                            _aWaitingNoteOffs[i].SetDuration(_aWaitingNoteOffs[i].Duration() - (int)ulEarliestNoteOff);
                        }

                        WriteCompressedNum(ulEarliestNoteOff);
                        WriteUChar((byte)(ChannelVoiceEnum.note_off + _aWaitingNoteOffs[iEarliest].Channel()));
                        WriteUChar(_aWaitingNoteOffs[iEarliest].Pitch());
                        WriteUChar(_aWaitingNoteOffs[iEarliest].NoteOffVelocity());
                        _aWaitingNoteOffs.RemoveAt(iEarliest);
                    }
                    else
                    {
                        break;
                    }
                } while (_aWaitingNoteOffs.Count > 0);
            }
            
            for (int i=0;i<_aWaitingNoteOffs.Count;i++)
            {
                // Makes every remaining duration relative to the caller's event time.
                _aWaitingNoteOffs[i].SetDuration((int)(_aWaitingNoteOffs[i].Duration() - ulDeltaTime));
            }
       }

        /// <summary>
        /// Runs after CheckWaiting. If the same channel and pitch still has a pending note-off, it
        /// is written now with the remaining delta. ulDeltaTime then becomes 0, so the following
        /// note-on lands on the same tick right after it. Only the first match is removed.
        /// </summary>
        public void CheckWaitingForExistingNote(ref uint ulDeltaTime, byte ucChannel, byte ucPitch)
        {
            for (int i=0;i<_aWaitingNoteOffs.Count;i++)
            {
                if (_aWaitingNoteOffs[i].Channel() == ucChannel && _aWaitingNoteOffs[i].Pitch() == ucPitch)
                {
                    WriteCompressedNum(ulDeltaTime);
                    ulDeltaTime = 0;
                    WriteUChar((byte)(ChannelVoiceEnum.note_off + ucChannel));
                    WriteUChar(ucPitch);
                    WriteUChar(_aWaitingNoteOffs[i].NoteOffVelocity());
                    _aWaitingNoteOffs.RemoveAt(i);
                    break;
                }
            }
        }

        /// <summary>
        /// Flushes all pending note-offs in order of remaining duration, each with the ticks since
        /// the previous one. It then writes the end-of-track meta event and fills in the track's
        /// length field.
        /// </summary>
        public void EndTrack()
        {
            uint    ulEarliestNoteOff;
            int     iEarliest;
            uint    ulTrackLength;
            int     iMemoryPos;

            while (_aWaitingNoteOffs.Count > 0)
            {
                ulEarliestNoteOff = uint.MaxValue;
                iEarliest = 0;
                for (int i = 0; i < _aWaitingNoteOffs.Count; i++)
                {
                    if (_aWaitingNoteOffs[i].Duration() < ulEarliestNoteOff)
                    {
                        ulEarliestNoteOff = (uint)_aWaitingNoteOffs[i].Duration();
                        iEarliest = i;
                    }
                }

                WriteCompressedNum(ulEarliestNoteOff);
                WriteUChar((byte)(ChannelVoiceEnum.note_off + _aWaitingNoteOffs[iEarliest].Channel()));
                WriteUChar(_aWaitingNoteOffs[iEarliest].Pitch());
                WriteUChar(_aWaitingNoteOffs[iEarliest].NoteOffVelocity());

                _aWaitingNoteOffs.RemoveAt(iEarliest);
                for (int i = 0; i < _aWaitingNoteOffs.Count; i++)
                {
                    _aWaitingNoteOffs[i].SetDuration((int)(_aWaitingNoteOffs[i].Duration() - ulEarliestNoteOff));
                }
            }

            WriteCompressedNum(0);
            WriteUChar(meta_event);
            WriteUChar(end_of_track);
            WriteUChar(0x00);

            iMemoryPos = _iBufferPos;
            // The length counts bytes after the 4-byte length field; for example, a field at
            // offset 22 and write position 100 give 74.
            ulTrackLength = (uint)(_iBufferPos - _iTrackLengthPos - 4);
            // The write position moves back to patch the placeholder and is then restored, so
            // later writes continue at the end.
            _iBufferPos = _iTrackLengthPos;
            WriteLong(ulTrackLength);
            _iBufferPos = iMemoryPos;
        }

        public bool HasEnoughMemory()
        {
            return _ucaMIDIFileBuffer != null;
        }
        /// <summary>
        /// The constructor's call skips EndTrack because no track is open yet.
        /// </summary>
        public void MakeNewTrack()
        {
            if (_uNumTracks > 0)
            {
                EndTrack();
            }

            _uNumTracks++;
            uint uiIdentifier = ('M' << 24) + ('T' << 16) + ('r' << 8) + 'k';
            WriteLong(uiIdentifier);
            _iTrackLengthPos = _iBufferPos;
            WriteLong(0);
            // Sentinels that no bank from 0 up and no program from 0 to 127 match, so the first
            // note of each track writes bank select and program change.
            _iLastBank = -1;
            _ucLastInstrument = 0xff;
        }
        /// <summary>
        /// Ends the open track and patches the header's track count, which reads 0 until this runs.
        /// </summary>
        public void Close()
        {
            int iMemoryPos;
            EndTrack();
            iMemoryPos = _iBufferPos;
            _iBufferPos = _iNumTracksPos;
            WriteShort((ushort)_uNumTracks);
            _iBufferPos = iMemoryPos;
        }

        #region Text
        public void WriteKeySig(uint ulDeltaTime, byte ucFlats, ScaleType eScaleType)
        {
            byte ucMajorMinor;

            WriteCompressedNum(ulDeltaTime);
            WriteUChar(meta_event);
            WriteUChar(key_signature);
            WriteUChar(2);
            WriteUChar(ucFlats);
            // The mode byte is 0 for MAJOR, PENTATONIC and WHOLE_STEP, and 1 for both minors.
            if (eScaleType == ScaleType.MAJOR || eScaleType == ScaleType.PENTATONIC || eScaleType == ScaleType.WHOLE_STEP)
            {
                ucMajorMinor = 0;
            }
            else
            {
                ucMajorMinor = 1;
            }

            WriteUChar(ucMajorMinor);

            // HARMONIC_MINOR, PENTATONIC and WHOLE_STEP also get a one-byte marker at delta 0
            // holding the ScaleType value (2, 3 or 4), since the mode byte alone does not separate
            // them from MAJOR or NATURAL_MINOR.
            if (eScaleType > ScaleType.NATURAL_MINOR)
            {
                WriteCompressedNum(0);
                WriteUChar(meta_event);
                WriteUChar(marker);
                WriteCompressedNum(1);
                WriteUChar((byte)eScaleType);
            }
        }

        public void WriteTimeSig(uint ulDeltaTime, byte ucNumerator, byte ucDenominator)
        {
            WriteCompressedNum(ulDeltaTime);
            WriteUChar(meta_event);
            WriteUChar(time_signature);
            WriteUChar(4);
            WriteUChar(ucNumerator);

            // The denominator is stored as its power of two: 4 gives 2, 8 gives 3.
            switch (ucDenominator)
            {
                case 1:
                    WriteUChar(0);
                    break;
                case 2:
                    WriteUChar(1);
                    break;
                case 4:
                    WriteUChar(2);
                    break;
                case 8:
                    WriteUChar(3);
                    break;
                case 16:
                    WriteUChar(4);
                    break;
                case 32:
                    WriteUChar(5);
                    break;
                case 64:
                    WriteUChar(6);
                    break;
                case 128:
                    WriteUChar(7);
                    break;
                default:
                    break;
            }
            // MIDI clocks per metronome click, then 32nd notes per quarter note.
            WriteUChar(36);
            WriteUChar(8);
        }

        /// <summary>
        /// ulTempo is microseconds per quarter note, as the set-tempo event defines; WriteVarLenNum
        /// supplies the length byte.
        /// </summary>
        public void WriteTempo(uint ulDeltaTime, uint ulTempo)
        {
            WriteCompressedNum(ulDeltaTime);
            WriteUChar(meta_event);
            WriteUChar(set_tempo);
            WriteVarLenNum(ulTempo);
        }
        public void WriteText(uint ulDeltaTime, TextType e, string s)
        {
            if (s == null)
            {
                return;
            }

            CheckWaiting(ref ulDeltaTime);
            WriteCompressedNum(ulDeltaTime);
            WriteUChar(meta_event);
            // The TextType ordinal is written as the meta type, so TT_COMMENT gives 0x01 and
            // TT_CUE_POINT gives 0x07.
            WriteUChar((byte)e);
            // The length is the char count, and each char is cast to a single byte, keeping only
            // its low 8 bits.
            WriteCompressedNum((uint)s.Length);
            for (int i=0;i<s.Length;i++)
            {
                WriteChar((sbyte)s[i]);
            }
        }
        #endregion
        #region Note and Controllers
        /// <summary>
        /// The order matters: due note-offs first, then a note-off for the same channel and pitch,
        /// then bank select and program change only if changed, then the note-on. The first of
        /// these writes consumes ulDeltaTime and the rest use 0, so all share one tick. The
        /// note-off is queued with uDuration instead of being written.
        /// </summary>
        public void WriteNote(uint ulDeltaTime, byte ucChannel, byte ucPitch, byte ucVelocity, int iBank, byte ucInstrument, uint uDuration, byte ucNoteOffVelocity)
        {
            CheckWaiting(ref ulDeltaTime);
            CheckWaitingForExistingNote(ref ulDeltaTime, ucChannel, ucPitch);
            if (iBank != _iLastBank)
            {
                WriteCompressedNum(ulDeltaTime);
                ulDeltaTime = 0;
                WriteUChar((byte)(ChannelVoiceEnum.control_change + ucChannel));
                WriteUChar(0x00);
                // The bank is split into a controller 0 high part and a controller 32 low part of
                // 7 bits each; for example, bank 130 gives 1 and 2.
                WriteUChar((byte)((iBank & 0b11111110000000) >> 7));

                WriteCompressedNum(ulDeltaTime);
                WriteUChar((byte)(ChannelVoiceEnum.control_change + ucChannel));
                WriteUChar(0x20);
                WriteUChar((byte)(iBank & 0b1111111));
                _iLastBank = iBank;
            }
            if (ucInstrument != _ucLastInstrument)
            {
                WriteCompressedNum(ulDeltaTime);
                ulDeltaTime = 0;
                WriteUChar((byte)(ChannelVoiceEnum.program_change + ucChannel));
                WriteUChar(ucInstrument);
                _ucLastInstrument = ucInstrument;
            }
            WriteCompressedNum(ulDeltaTime);
            WriteUChar((byte)(ChannelVoiceEnum.note_on + ucChannel));
            WriteUChar(ucPitch);
            WriteUChar(ucVelocity);
            _aWaitingNoteOffs.Add(new WaitingNoteOff((int)uDuration, ucChannel, ucPitch, ucNoteOffVelocity));
        }
        public void WritePitchWheel(uint ulDeltaTime, byte ucChannel, ushort uControlPos)
        {
            CheckWaiting(ref ulDeltaTime);
            WriteCompressedNum(ulDeltaTime);
            WriteUChar((byte)(ChannelVoiceEnum.pitch_wheel + ucChannel));
            // 14-bit value, low 7 bits first; for example, 8192 gives 00 40.
            WriteUChar((byte)(uControlPos & 0b1111111));
            WriteUChar((byte)((uControlPos & 0b11111110000000) >> 7));
        }

        public void WriteControllerChange(uint ulDeltaTime, byte ucChannel, byte ucControlType, byte ucControlPos)
        {
            CheckWaiting(ref ulDeltaTime);
            WriteCompressedNum(ulDeltaTime);
            WriteUChar((byte)(ChannelVoiceEnum.control_change + ucChannel));
            WriteUChar(ucControlType);
            WriteUChar(ucControlPos);
        }

        /// <summary>
        /// ucpData[0] is written as the status byte, and the length counts only the uDataLen - 1
        /// bytes after it.
        /// </summary>
        public void WriteSysExclusive(uint ulDeltaTime, uint uDataLen, byte[] ucpData)
        {
            CheckWaiting(ref ulDeltaTime);
            WriteCompressedNum(ulDeltaTime);
            WriteUChar(ucpData[0]);
            WriteCompressedNum(uDataLen - 1);
            for (uint i=1;i<uDataLen;i++)
            {
                WriteUChar(ucpData[i]);
            }
        }

        /// <summary>
        /// Writes any meta type the caller names, with up to 255 data bytes taken from ucpData.
        /// </summary>
        public void WriteNonStandardMetaEvent(uint ulDeltaTime, byte ucType, byte ucDataLen, byte [] ucpData)
        {
            CheckWaiting(ref ulDeltaTime);
            WriteCompressedNum(ulDeltaTime);
            WriteUChar(meta_event);
            WriteUChar(ucType);
            WriteCompressedNum(ucDataLen);
            for (uint i=0;i<ucDataLen;i++)
            {
                WriteUChar(ucpData[i]);
            }
        }

        /// <summary>
        /// Flushes due note-offs first, like the other single events, then writes the status, note
        /// and amount.
        /// </summary>
        public void WritePolyAfterTouch(uint ulDeltaTime, byte ucChannel, byte ucNote, byte ucEffectAmount)
        {
            CheckWaiting(ref ulDeltaTime);
            WriteCompressedNum(ulDeltaTime);
            WriteUChar((byte)(ChannelVoiceEnum.poly_AfterTouch + ucChannel));
            WriteUChar(ucNote);
            WriteUChar(ucEffectAmount);
        }

        public void WriteChannelAfterTouch(uint ulDeltaTime, byte ucChannel, byte ucEffectAmount)
        {
            CheckWaiting(ref ulDeltaTime);
            WriteCompressedNum(ulDeltaTime);
            WriteUChar((byte)(ChannelVoiceEnum.channel_AfterTouch + ucChannel));
            WriteUChar(ucEffectAmount);
        }
        #endregion

        /// <summary>
        /// Returns the whole array; only the first MidiFileBufferLen bytes hold the file.
        /// </summary>
        public byte[] MIDIFileBuffer() { return _ucaMIDIFileBuffer; }
        public int MidiFileBufferLen() { return _iBufferPos; }

        /// <summary>
        /// Creates or overwrites the file with the bytes written so far, and any exception yields
        /// false. Call it after Close so the header count and last track length are filled in.
        /// </summary>
        public bool SaveToFile(string filename)
        {
            try
            {
                using (FileStream  fs = new FileStream(filename, FileMode.Create, FileAccess.Write))
                    fs.Write(_ucaMIDIFileBuffer, 0, _iBufferPos);
                return true;
            }
            catch(Exception)
            {
            }
            return false;
        }

    }
}
