using System;
using System.IO;

namespace RenroRel.Reader
{
    /// <summary>
    /// Reads a standard MIDI file, or one wrapped in a RIFF "RMID" file, into a new MidiStream:
    /// one MidiStreamTrack per MTrk chunk, one message per event, in file order.
    /// </summary>
    public class MidiReader
    {
        byte[] ucaFile;
        int iPos;
        int iEnd;

        /// <summary>
        /// On success stream holds the new MidiStream. A missing file, a bad header, a chunk that
        /// runs past the end of the file or an event that runs past its chunk gives false and
        /// leaves stream unchanged.
        /// </summary>
        public bool ReadMidiFile(string fileName, ref MidiStream stream)
        {
            try
            {
                ucaFile = File.ReadAllBytes(fileName);
                iPos = 0;
                iEnd = ucaFile.Length;
                MidiStream oStream = new MidiStream();
                if (ReadID() == "RIFF")
                {
                    // RIFF chunk sizes are little-endian and odd sizes are padded by one byte.
                    // The MIDI file is the body of the "data" chunk.
                    iPos = 8;
                    if (ReadID() != "RMID")
                    {
                        return false;
                    }
                    while (ReadID() != "data")
                    {
                        int iSize = ReadByte() | (ReadByte() << 8) | (ReadByte() << 16) | (ReadByte() << 24);
                        iPos += iSize + (iSize & 1);
                    }
                    iPos += 4;
                }
                else
                {
                    iPos = 0;
                }

                if (ReadID() != "MThd")
                {
                    return false;
                }
                int iHeaderLength = (int)ReadLong();
                int iHeaderStart = iPos;
                ReadShort(); // format: 0, 1 and 2 are all read track by track
                int iNumTracks = ReadShort();
                oStream.SetDivision((UInt16)ReadShort());
                if (iHeaderLength < 6 || iNumTracks == 0)
                {
                    return false;
                }
                iPos = iHeaderStart + iHeaderLength;

                // Chunks other than MTrk are skipped, as the standard asks.
                while (oStream.GetNumTracks() < iNumTracks)
                {
                    iEnd = ucaFile.Length;
                    string sID = ReadID();
                    int iLength = (int)ReadLong();
                    if (iLength < 0 || iLength > ucaFile.Length - iPos)
                    {
                        return false;
                    }
                    iEnd = iPos + iLength;
                    if (sID == "MTrk")
                    {
                        oStream.AddTrack();
                        ReadTrack(oStream);
                    }
                    iPos = iEnd;
                }
                stream = oStream;
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Reads the events of one track up to end-of-track or the end of the chunk. An event that
        /// adds no message, or one without a delta field (sequence number, channel prefix, SMPTE
        /// offset), passes its delta on to the next event, so later times stay right.
        /// </summary>
        void ReadTrack(MidiStream oStream)
        {
            byte ucRunningStatus = 0;
            UInt32 ulCarry = 0;
            MidiStreamMessage oLast = null;

            while (iPos < iEnd)
            {
                UInt32 ulDelta = ReadVarLen() + ulCarry;
                MidiStreamMessage oMsg = null;
                byte ucStatus = ucaFile[iPos];
                if (ucStatus >= 0x80)
                {
                    iPos++;
                    if (ucStatus < 0xF0)
                    {
                        ucRunningStatus = ucStatus;
                    }
                }
                else
                {
                    // A data byte: the status of the previous channel event is repeated.
                    ucStatus = ucRunningStatus;
                }
                byte ucChannel = (byte)(ucStatus & 0x0F);
                byte ucA, ucB;

                switch (ucStatus & 0xF0)
                {
                    case 0x80:
                        oMsg = new MSMNoteOff(ulDelta, ucChannel, ReadByte(), ReadByte());
                        break;
                    case 0x90:
                        ucA = ReadByte();
                        ucB = ReadByte();
                        // A note-on with velocity 0 is a note-off.
                        if (ucB == 0)
                            oMsg = new MSMNoteOff(ulDelta, ucChannel, ucA, 0);
                        else
                            oMsg = new MSMNoteOn(ulDelta, ucChannel, ucA, ucB);
                        break;
                    case 0xA0:
                        oMsg = new MSMPolyAfterTouch(ulDelta, ucChannel, ReadByte(), ReadByte());
                        break;
                    case 0xB0:
                        ucA = ReadByte();
                        ucB = ReadByte();
                        // Bank select MSB (controller 0) gives bank MSB*128. An LSB (controller 32)
                        // at delta 0 straight after a bank select of the same channel is folded
                        // into it, so the pair becomes one message with bank MSB*128+LSB.
                        if (ucA == 0)
                        {
                            oMsg = new MSMBankSelect(ulDelta, ucChannel, ucB * 128);
                        }
                        else if (ucA == 32 && ulDelta == 0 && oLast is MSMBankSelect && ((MSMBankSelect)oLast).GetChannel() == ucChannel)
                        {
                            ((MSMBankSelect)oLast).SetBank(((MSMBankSelect)oLast).GetBank() / 128 * 128 + ucB);
                        }
                        else if (ucA == 32)
                        {
                            oMsg = new MSMBankSelect(ulDelta, ucChannel, ucB);
                        }
                        else
                        {
                            oMsg = new MSMControlChange(ulDelta, ucChannel, ucA, ucB);
                        }
                        break;
                    case 0xC0:
                        oMsg = new MSMProgramChange(ulDelta, ucChannel, ReadByte());
                        break;
                    case 0xD0:
                        oMsg = new MSMChannelAfterTouch(ulDelta, ucChannel, ReadByte());
                        break;
                    case 0xE0:
                        // 14-bit value, low 7 bits first.
                        ucA = ReadByte();
                        ucB = ReadByte();
                        oMsg = new MSMPitchWheel(ulDelta, ucChannel, (UInt16)(ucA | (ucB << 7)));
                        break;
                    case 0xF0:
                        if (ucStatus == 0xFF)
                        {
                            byte ucType = ReadByte();
                            if (ucType == 0x2F)
                            {
                                return;
                            }
                            oMsg = ReadMeta(ulDelta, ucType, oLast);
                        }
                        else if (ucStatus == 0xF0 || ucStatus == 0xF7)
                        {
                            // The status byte is kept as the first data byte, as the writer
                            // expects it.
                            byte[] ucaData = ReadBytes((int)ReadVarLen());
                            MSMSystemExclusive oSysEx = new MSMSystemExclusive(ulDelta, (UInt32)ucaData.Length + 1);
                            oSysEx.AddByte(ucStatus);
                            foreach (byte uc in ucaData)
                            {
                                oSysEx.AddByte(uc);
                            }
                            oMsg = oSysEx;
                        }
                        else
                        {
                            throw new InvalidDataException();
                        }
                        break;
                    default:
                        // A data byte with no running status in force.
                        throw new InvalidDataException();
                }

                ulCarry = (oMsg is MidiTimeMessage) ? 0 : ulDelta;
                if (oMsg != null)
                {
                    oStream.AddMessage(oMsg);
                    oLast = oMsg;
                }
            }
        }

        /// <summary>
        /// Returns the message for a meta event, or null when it adds none: a key-mode marker
        /// folded into the key signature before it, or a meta too long for MSMMiscMetaEvent.
        /// </summary>
        MidiStreamMessage ReadMeta(UInt32 ulDelta, byte ucType, MidiStreamMessage oLast)
        {
            byte[] ucaData = ReadBytes((int)ReadVarLen());
            switch (ucType)
            {
                case 0x00:
                    return new MSMSequenceNumber((UInt16)(ucaData.Length >= 2 ? (ucaData[0] << 8) | ucaData[1] : 0));
                case 0x20:
                    return new MSMChannelPrefix(ucaData[0]);
                case 0x54:
                    return new MSM_SMPTE_Offset(ucaData[0], ucaData[1], ucaData[2], ucaData[3], ucaData[4]);
                case 0x51:
                    // Big-endian, in as many bytes as the length gives (3 in a standard file).
                    UInt32 ulTempo = 0;
                    foreach (byte uc in ucaData)
                    {
                        ulTempo = (ulTempo << 8) | uc;
                    }
                    return new MSMSetTempo(ulDelta, ulTempo);
                case 0x58:
                    return new MSMTimeSignature(ulDelta, ucaData[0], ucaData[1], ucaData[2], ucaData[3]);
                case 0x59:
                    return new MSMKeySignature(ulDelta, (MSMKeySignature.Flats)(sbyte)ucaData[0],
                        ucaData[1] == 1 ? MSMKeySignature.MajorMinor.NATURAL_MINOR : MSMKeySignature.MajorMinor.MAJOR);
            }
            if (ucType >= 0x01 && ucType <= 0x07)
            {
                // The writer puts a one-byte marker holding the scale type at delta 0 after a key
                // signature whose scale the key signature cannot express.
                if (ucType == 0x06 && ulDelta == 0 && ucaData.Length == 1 && oLast is MSMKeySignature
                    && ucaData[0] <= (byte)MSMKeySignature.MajorMinor.WHOLE_STEP)
                {
                    ((MSMKeySignature)oLast).SetMajorMinor((MSMKeySignature.MajorMinor)ucaData[0]);
                    return null;
                }
                // One char per byte, as the writer keeps the low 8 bits of each char.
                char[] caText = new char[ucaData.Length];
                for (int i = 0; i < ucaData.Length; i++)
                {
                    caText[i] = (char)ucaData[i];
                }
                return new MSMText(ulDelta, (MSMText.TextType)ucType, new String(caText));
            }
            if (ucaData.Length > 255)
            {
                return null;
            }
            MSMMiscMetaEvent oMeta = new MSMMiscMetaEvent(ulDelta, ucType, (byte)ucaData.Length);
            foreach (byte uc in ucaData)
            {
                oMeta.AddByte(uc);
            }
            return oMeta;
        }

        byte ReadByte()
        {
            if (iPos >= iEnd)
            {
                throw new EndOfStreamException();
            }
            return ucaFile[iPos++];
        }

        byte[] ReadBytes(int iLength)
        {
            if (iLength < 0 || iLength > iEnd - iPos)
            {
                throw new EndOfStreamException();
            }
            byte[] uca = new byte[iLength];
            Array.Copy(ucaFile, iPos, uca, 0, iLength);
            iPos += iLength;
            return uca;
        }

        int ReadShort()
        {
            return (ReadByte() << 8) | ReadByte();
        }

        UInt32 ReadLong()
        {
            return ((UInt32)ReadShort() << 16) | (UInt32)ReadShort();
        }

        string ReadID()
        {
            return new String(new char[] { (char)ReadByte(), (char)ReadByte(), (char)ReadByte(), (char)ReadByte() });
        }

        /// <summary>
        /// MIDI variable-length quantity: 7 bits per byte, most significant first, bit 7 set on
        /// every byte but the last.
        /// </summary>
        UInt32 ReadVarLen()
        {
            UInt32 ul = 0;
            byte uc;
            do
            {
                uc = ReadByte();
                ul = (ul << 7) | (UInt32)(uc & 0x7F);
            } while ((uc & 0x80) != 0);
            return ul;
        }
    }
}
