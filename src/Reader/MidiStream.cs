/*
 * Holds a parsed MIDI file in memory as a list of tracks, each an ordered list of typed messages.
 * A reader calls AddTrack to open a track, AddMessage to append to the most recently added one,
 * and SetDivision to record the header's timing field. Each message subclass fixes its MSMType tag
 * in its constructor, so consumers can switch on eType and cast to the matching class; messages
 * with a delta time derive from MidiTimeMessage, and channel messages from MSMChannelVoice. A
 * track is read with its own cursor: MsgToTop, then MsgX while MsgNotEnd, advancing with MsgNext.
 */
using System;
using System.Collections.Generic;

namespace RenroRel.Reader
{
    /// <summary>
    /// A track holds one read cursor shared by every caller, so two loops walking the same track at
    /// the same time would move each other's position.
    /// </summary>
    public class MidiStreamTrack
    {
        /// <summary>
        /// Index into oMessages; MsgX is only valid while 0 &lt;= iterPos &lt; oMessages.Count.
        /// </summary>
        int iterPos;

        public MidiStreamTrack()
        {
        }

        /// <summary>
        /// Messages are kept in the order they are added, with no sorting by delta time, so the
        /// order of AddMessage calls is the order a reader sees.
        /// </summary>
        public void AddMessage(MidiStreamMessage msg)
        {
            oMessages.Add(msg);
        }

        /// <summary>
        /// Rewind before each pass; adding messages does not reset the cursor.
        /// </summary>
        public void MsgToTop()
        {
            iterPos = 0;
        }

        public bool MsgNotEnd()
        {
            // On an empty track this is false at once, so a MsgToTop/MsgNotEnd loop runs zero
            // times.
            return iterPos < oMessages.Count;
        }

        public void MsgNext()
        {
            ++iterPos;
        }

        /// <summary>
        /// Returns the message under the cursor without advancing; once MsgNotEnd is false, the
        /// list indexer throws ArgumentOutOfRangeException.
        /// </summary>
        public MidiStreamMessage MsgX()
        {
            return oMessages[iterPos];
        }

        List<MidiStreamMessage> oMessages = new List<MidiStreamMessage>();

    }


     public class MidiStream
    {
        /// <summary>
        /// Index of the track AddMessage writes to; only AddTrack changes it, and always to the
        /// newest track.
        /// </summary>
        int iCurrentTrack;

        /// <summary>
        /// -1 marks a timing field as unset; SetDivision fills only the fields of the format it
        /// finds, so the other format's fields stay -1.
        /// </summary>
        public MidiStream()
        {
            this.iTicksPerQuarter = -1;
            this.iNegativeSMPTEformat = -1;
            this.iTicksPerFrame = -1;
        }

        /// <summary>
        /// Must run before the first AddMessage: with no tracks, AddMessage indexes an empty list
        /// and throws ArgumentOutOfRangeException.
        /// </summary>
        public void AddTrack()
        {
            oTracks.Add(new MidiStreamTrack());
            iCurrentTrack = oTracks.Count - 1;
        }

        public void AddMessage(MidiStreamMessage msg)
        {
            oTracks[iCurrentTrack].AddMessage(msg);
        }

        /// <summary>
        /// Bit 15 of the header division picks the format. Example 0x0060: bit clear, so
        /// iTicksPerQuarter = 96. Example 0xE728: bit set, bits 8 to 14 give 0x67 = 103 into
        /// iNegativeSMPTEformat and the low byte gives 0x28 = 40 into iTicksPerFrame, leaving
        /// iTicksPerQuarter at -1. A second call with the other format leaves both sets filled.
        /// </summary>
        public void SetDivision(UInt16 usDivision)
        {
            if ((usDivision & 0x8000) > 0)
            {
                iNegativeSMPTEformat = (usDivision & 0x7f00) >> 8;
                iTicksPerFrame = usDivision & 0x00ff;
            }
            else
            {
                iTicksPerQuarter = usDivision;
            }
        }

        public int GetNumTracks() { return oTracks.Count; }
        public MidiStreamTrack GetTrack(int iIndex) { return oTracks[iIndex]; }


        /// <summary>
        /// Returns -1 when SetDivision never ran or the division used the SMPTE form.
        /// </summary>
        public int GetTicksPerQuarter() { return iTicksPerQuarter; }

        int iTicksPerQuarter;
        int iNegativeSMPTEformat;
        int iTicksPerFrame;


        List<MidiStreamTrack> oTracks = new List<MidiStreamTrack>();
    }

    /// <summary>
    /// eType is set once by each subclass's base-constructor call and is public, so readers test it
    /// before casting to the subclass.
    /// </summary>
    public class MidiStreamMessage
    {
        public enum MSMType
        {
            MSM_CHANNEL_PREFIX,
            MSM_SEQUENCE_NUMBER,
            MSM_SMPTE_OFFSET,
            MSM_NON_STANDARD_META_EVENT,
            MSM_SET_TEMPO,
            MSM_TIME_SIGNATURE,
            MSM_KEY_SIGNATURE,
            MSM_TEXT,


            MSM_NOTE_ON,
            MSM_NOTE_OFF,
            MSM_PROGRAM_CHANGE,
            MSM_POLY_AFTERTOUCH,
            MSM_CHANNEL_AFTERTOUCH,
            MSM_PITCH_WHEEL,
            MSM_CONTROL_CHANGE,
            MSM_BANK_SELECT,

            MSM_SYSTEM_EXCLUSIVE
        }

        public MSMType eType;
        public MidiStreamMessage(MSMType eTheType)
        {
            eType = eTheType;
        }
    }

    /// <summary>
    /// This class and the next two derive straight from MidiStreamMessage and so carry no delta
    /// time.
    /// </summary>
    public class MSMChannelPrefix : MidiStreamMessage
    {
        public byte ucChannelPrefix;

        public MSMChannelPrefix(byte uc)
            : base(MSMType.MSM_CHANNEL_PREFIX)
        {
            ucChannelPrefix = uc;
        }
    }

    public class MSMSequenceNumber : MidiStreamMessage
    {
        public ushort usSequenceNumber;

        public MSMSequenceNumber(ushort us) : base(MSMType.MSM_SEQUENCE_NUMBER)
        {
            usSequenceNumber = us;
        }
    }

    public class MSM_SMPTE_Offset : MidiStreamMessage
    {
        public byte ucHour;
        public byte ucMinute;
        public byte ucSeconds;
        public byte ucFrame;
        public byte ucFractionalFrames;

        public MSM_SMPTE_Offset(byte ucPHour, byte ucPMinute, byte ucPSeconds, byte ucPFrame,
            byte ucPFractionalFrames) : base(MSMType.MSM_SMPTE_OFFSET)
        {
            ucHour = ucPHour;
            ucMinute = ucPMinute;
            ucSeconds = ucPSeconds;
            ucFrame = ucPFrame;
            ucFractionalFrames = ucPFractionalFrames;
        }
    }

    /// <summary>
    /// Delta time is stored exactly as passed; nothing here turns it into an absolute position in
    /// the track.
    /// </summary>
    public class MidiTimeMessage : MidiStreamMessage
    {
        public UInt32 ulDeltaTime;

        public MidiTimeMessage(MSMType e, UInt32 ulPDeltaTime)
            : base(e)
        {
            ulDeltaTime = ulPDeltaTime;
        }

        public UInt32 GetDeltaTime() { return ulDeltaTime; }
    }

    /// <summary>
    /// The payload is filled after construction: the constructor allocates exactly uDataSize bytes,
    /// and each AddByte writes at uAddIndex, then advances it. Example size 3: three AddByte calls
    /// fill indices 0, 1 and 2, and a fourth throws IndexOutOfRangeException. GetData hands back
    /// the array itself, so slots not yet added read as 0.
    /// </summary>
    public class MSMSystemExclusive : MidiTimeMessage
    {
        public UInt32 uDataSize;
        public UInt32 uAddIndex;
        public Byte[] ucpData;
        public Byte ucChannel;

        public MSMSystemExclusive(UInt32 ulPDeltaTime, UInt32 uPDataSize)
            : base(MSMType.MSM_SYSTEM_EXCLUSIVE, ulPDeltaTime)
        {
            this.uDataSize = uPDataSize;
            ucpData = new Byte[(int)this.uDataSize];
            this.uAddIndex = 0;
        }

        public void AddByte(Byte uc)
        {
            ucpData[(int)this.uAddIndex] = uc;
            ++this.uAddIndex;
        }

        public UInt32 GetDataSize() { return uDataSize; }
        public Byte[] GetData() { return ucpData; }
    }

    public class MSMSetTempo : MidiTimeMessage
    {
        public UInt32 ulTempo;

        public MSMSetTempo(UInt32 ulDeltaTime, UInt32 ul)
            : base(MSMType.MSM_SET_TEMPO, ulDeltaTime)
        {
            // The tempo value is kept unchanged; no unit conversion happens here.
            ulTempo = ul;
        }

        public UInt32 GetTempo() { return ulTempo; }
    }

    public class MSMTimeSignature : MidiTimeMessage
    {
        public Byte ucNumerator;
        public Byte ucDenominator;
        public Byte ucClocks;
        public Byte ucThirtySecondsPerQuarter;

        public MSMTimeSignature(UInt32 ulDeltaTime, Byte ucN, Byte ucD, Byte ucC, Byte ucT)
            : base(MSMType.MSM_TIME_SIGNATURE, ulDeltaTime)
        {
            this.ucNumerator = ucN;
            // The file stores the denominator as a power of two, so raw 3 becomes 8. Raw values
            // above 7 match no case and leave ucDenominator at 0. Clocks and 32nds are kept raw.
            switch (ucD)
            {
                case 0: ucDenominator = 1; break;
                case 1: ucDenominator = 2; break;
                case 2: ucDenominator = 4; break;
                case 3: ucDenominator = 8; break;
                case 4: ucDenominator = 16; break;
                case 5: ucDenominator = 32; break;
                case 6: ucDenominator = 64; break;
                case 7: ucDenominator = 128; break;
            };
            this.ucClocks = ucC;
            this.ucThirtySecondsPerQuarter = ucT;
        }

        public Byte GetNumerator() { return ucNumerator; }
        public Byte GetDenominator() { return ucDenominator; }
    }


    /// <summary>
    /// The key is kept as a signed count in the Flats enum: negative values are flats, positive are
    /// sharps, 0 is C. Because C# enums hold any int, a value outside -11..11 is stored as given.
    /// </summary>
    public class MSMKeySignature : MidiTimeMessage
    {
        public enum Flats
        {
            KEY_Aff = -11,
            KEY_Eff = -10,
            KEY_Bff = -9,
            KEY_Ff = -8,
            KEY_Cf = -7,
            KEY_Gf = -6,
            KEY_Df = -5,
            KEY_Af = -4,
            KEY_Ef = -3,
            KEY_Bf = -2,
            KEY_F = -1,
            KEY_C = 0,
            KEY_G = 1,
            KEY_D = 2,
            KEY_A = 3,
            KEY_E = 4,
            KEY_B = 5,
            KEY_Fs = 6,
            KEY_Cs = 7,
            KEY_Gs = 8,
            KEY_Ds = 9,
            KEY_As = 10,
            KEY_Es = 11
        };
        public enum MajorMinor
        {
            MAJOR,
            NATURAL_MINOR,
            HARMONIC_MINOR,
            PENTATONIC,
            WHOLE_STEP
        }

        Flats eFlats;
        MajorMinor eMajorMinor;

        public MSMKeySignature(UInt32 ulDeltaTime, Flats ePFlats, MajorMinor ePMajorMinor)
            : base(MSMType.MSM_KEY_SIGNATURE, ulDeltaTime)
        {
            eFlats = ePFlats;
            eMajorMinor = ePMajorMinor;
        }

        /// <summary>
        /// Lets the mode be replaced after construction, while eFlats stays fixed.
        /// </summary>
        public void SetMajorMinor(MajorMinor ePMajorMinor) { eMajorMinor = ePMajorMinor; }
        public Flats GetFlats() { return eFlats; }
        public MajorMinor GetMajorMinor() { return eMajorMinor; }
    }

    /// <summary>
    /// Holds one text event with its kind; the string is stored as passed, including null.
    /// </summary>
    public class MSMText : MidiTimeMessage
    {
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
        TextType eTextType;

        String oStr;

        public MSMText(UInt32 ulDeltaTime, TextType e, String sMessage)
            : base(MSMType.MSM_TEXT, ulDeltaTime)
        {
            eTextType = e;
            oStr = sMessage;
        }

        public String GetText() { return oStr; }
        public TextType GetTextType() { return eTextType; }
    }

    /// <summary>
    /// Same fill pattern as the system-exclusive message: the array is sized by ucLength, at most
    /// 255 because it is a byte. A length of 0 gives an empty array, on which any AddByte throws
    /// IndexOutOfRangeException.
    /// </summary>
    public class MSMMiscMetaEvent : MidiTimeMessage
    {
        Byte ucType;
        Byte ucLength;
        Byte[] ucpData;
        UInt32 uAddIndex;

        public MSMMiscMetaEvent(UInt32 ulPDeltaTime, Byte ucPType, Byte ucPLength)
            : base(MSMType.MSM_NON_STANDARD_META_EVENT, ulPDeltaTime)
        {
            ucType = ucPType;
            ucLength = ucPLength;
            ucpData = new byte[ucLength];
            uAddIndex = 0;
        }

        public void AddByte(Byte uc)
        {
            ucpData[(int)uAddIndex] = uc;
            ++uAddIndex;
        }

        public Byte GetMetaEventType() { return ucType; }
        public Byte GetDataLength() { return ucLength; }
        public Byte[] GetData() { return ucpData; }

    }

    /// <summary>
    /// The channel byte is stored as passed, without masking to a range.
    /// </summary>
    public class MSMChannelVoice : MidiTimeMessage
    {
        Byte ucChannel;

        public MSMChannelVoice(MSMType e, UInt32 ulPDeltaTime, Byte ucPChannel)
            : base(e, ulPDeltaTime)
        {
            ucChannel = ucPChannel;
        }
        public Byte GetChannel() { return ucChannel; }
    }

    /// <summary>
    /// Note-on and note-off have the same fields but distinct type tags; a note-on with velocity 0
    /// is kept as a note-on here.
    /// </summary>
    public class MSMNoteOn : MSMChannelVoice
    {
        Byte ucNote;
        Byte ucVelocity;

        public MSMNoteOn(UInt32 ulPDeltaTime, Byte ucPChannel, Byte ucPNote, byte ucPVelocity)
            : base(MSMType.MSM_NOTE_ON, ulPDeltaTime, ucPChannel)
        {
            ucNote = ucPNote;
            ucVelocity = ucPVelocity;
        }
        public Byte GetPitch() { return ucNote; }
        public Byte GetVelocity() { return ucVelocity; }
    }

    public class MSMNoteOff : MSMChannelVoice
    {
        Byte ucNote;
        Byte ucVelocity;

        public MSMNoteOff(UInt32 ulPDeltaTime, Byte ucPChannel, Byte ucPNote, byte ucPVelocity)
            : base(MSMType.MSM_NOTE_OFF, ulPDeltaTime, ucPChannel)
        {
            ucNote = ucPNote;
            ucVelocity = ucPVelocity;
        }
        public Byte GetPitch() { return ucNote; }
        public Byte GetVelocity() { return ucVelocity; }
    }

    public class MSMBankSelect : MSMChannelVoice
    {
        Int32 iBank;

        public MSMBankSelect(UInt32 ulPDeltaTime, Byte ucPChannel, Int32 iPBank)
            : base(MSMType.MSM_BANK_SELECT, ulPDeltaTime, ucPChannel)
        {
            iBank = iPBank;
            // 16384 is 2 to the 14th, the range of a 14-bit bank number; out-of-range input
            // becomes 0, so 20000 or -1 both store 0. SetBank stores its argument without this
            // check.
            if ((iBank < 0) || (iBank >= 16384))
                iBank = 0;
        }
        public void SetBank(Int32 iPBank) { iBank = iPBank; }

        public Int32 GetBank() { return iBank; }
    }

    public class MSMProgramChange : MSMChannelVoice
    {
        Byte ucInstrument;
        public MSMProgramChange(UInt32 ulPDeltaTime, Byte ucPChannel, Byte ucPInstrument)
            : base(MSMType.MSM_PROGRAM_CHANGE, ulPDeltaTime, ucPChannel)
        {
            ucInstrument = ucPInstrument;
        }
        public Byte GetInstrument() { return ucInstrument; }
    }

    public class MSMPolyAfterTouch : MSMChannelVoice
    {
        Byte ucNote;
        Byte ucAfterTouchAmount;

        public MSMPolyAfterTouch(UInt32 ulPDeltaTime, Byte ucPChannel, Byte ucPNote, Byte ucPAfterTouchAmount)
            : base(MSMType.MSM_POLY_AFTERTOUCH, ulPDeltaTime, ucPChannel)
        {
            ucNote = ucPNote;
            ucAfterTouchAmount = ucPAfterTouchAmount;
        }
        public Byte GetNote() { return ucNote; }
        public Byte GetAfterTouchAmount() { return ucAfterTouchAmount; }

    }

    public class MSMChannelAfterTouch : MSMChannelVoice
    {
        Byte ucAfterTouchAmount;

        public MSMChannelAfterTouch(UInt32 ulPDeltaTime, Byte ucPChannel, Byte ucPAfterTouchAmount)
            : base(MSMType.MSM_CHANNEL_AFTERTOUCH, ulPDeltaTime, ucPChannel)
        {
            ucAfterTouchAmount = ucPAfterTouchAmount;
        }
        public Byte GetAfterTouchAmount() { return ucAfterTouchAmount; }
    }

    public class MSMPitchWheel : MSMChannelVoice
    {
        UInt16 uPitchBend;

        public MSMPitchWheel(UInt32 ulPDeltaTime, Byte ucPChannel, UInt16 uPPitchBend)
            : base(MSMType.MSM_PITCH_WHEEL, ulPDeltaTime, ucPChannel)
        {
            // The bend value is kept as an unsigned 16-bit number, with no centring or sign
            // conversion.
            uPitchBend = uPPitchBend;
        }
        public UInt16 GetPitchBend() { return uPitchBend; }
    }

    public class MSMControlChange : MSMChannelVoice
    {
        Byte ucControlType;
        Byte ucControlAmount;

        public MSMControlChange(UInt32 ulPDeltaTime, Byte ucPChannel, Byte ucPControlType, Byte ucPControlAmount )
            : base(MSMType.MSM_CONTROL_CHANGE, ulPDeltaTime, ucPChannel)
        {
            // Type and amount are raw bytes; bank selection has its own MSMBankSelect class and
            // type tag.
            ucControlType = ucPControlType;
            ucControlAmount = ucPControlAmount;
        }
        public Byte GetControlType() { return ucControlType; }
        public Byte GetControlAmount() { return ucControlAmount; }
    }

}
