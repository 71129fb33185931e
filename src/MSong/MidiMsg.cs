using System;

namespace RenroRel.MSong
{
	//
	// Base of every message in a song. Each message belongs to a track (an index into
	// Song.oTracks) and a channel; 255 as channel or instrument means none.
	//
	public class MidiMsg
	{
		public enum MidiMsgType
		{
			MIDIMSG_UNDEFINED,			//	Given to a filter it means all types
			MIDIMSG_NOTE,
			MIDIMSG_TEXT,
			MIDIMSG_CONTROLCHANGE,
			MIDIMSG_SYS_EXCLUSIVE,
			MIDIMSG_POLY_AFTERTOUCH,
			MIDIMSG_CHANNEL_AFTERTOUCH,
			MIDIMSG_NS_META_EVENT
		}

		protected MidiMsgType eType;
		protected byte ucChannel;
		protected ushort uTrack;

		protected MidiMsg(MidiMsgType eMsgType, byte ucPChannel, ushort uPTrack)
		{
			eType = eMsgType;
			ucChannel = ucPChannel;
			uTrack = uPTrack;
		}

		public MidiMsgType GetMIDIType() { return eType; }
		public byte GetChannel() { return ucChannel; }
		public void SetChannel(byte uc) { ucChannel = uc; }
		public ushort GetTrack() { return uTrack; }
		public void SetTrack(ushort u) { uTrack = u; }

		//	Only notes have an instrument and a length
		public virtual byte GetInstrument() { return 255; }
		public virtual MidiTime GetDuration() { return (MidiTime)0; }
		public virtual void ChangeDuration(MidiTime oDuration) { }

		//	What a filter can pick out within a type: text type for text, controller number for controllers
		public virtual int GetTypeDetail() { return -1; }

		public virtual MidiMsg MakeCopy()
		{
			return (MidiMsg)MemberwiseClone();
		}

		//	Same contents, used to find the original of a copy
		public virtual bool Compare(MidiMsg pMsg)
		{
			return pMsg != null && pMsg.eType == eType && pMsg.ucChannel == ucChannel && pMsg.uTrack == uTrack;
		}
	}

	public class MidiMsgNote : MidiMsg
	{
		//	Same order as the note properties combo: Default, Sharp, Flat
		public enum AccidentalType
		{
			AT_DEFAULT,
			AT_SHARP,
			AT_FLAT
		}

		public byte ucPitch;
		public MidiTime oDuration;
		private byte ucVelocity;
		private byte ucNoteOffVelocity;
		private int iBankSelect;
		private byte ucInstrument;
		private AccidentalType eAccidental;

		//	Pitch classes above C from most consonant (unison) to least (tritone)
		private static readonly int[] iaConsonanceRank = { 0, 10, 7, 5, 3, 2, 11, 1, 6, 4, 8, 9 };

		public MidiMsgNote(byte ucPChannel, ushort uPTrack, byte ucPPitch, MidiTime oPDuration, byte ucPVelocity,
			int iPBankSelect, byte ucPInstrument, byte ucPNoteOffVelocity = 0, AccidentalType ePAccidental = AccidentalType.AT_DEFAULT)
			: base(MidiMsgType.MIDIMSG_NOTE, ucPChannel, uPTrack)
		{
			ucPitch = ucPPitch;
			oDuration = oPDuration;
			ucVelocity = ucPVelocity;
			iBankSelect = iPBankSelect;
			ucInstrument = ucPInstrument;
			ucNoteOffVelocity = ucPNoteOffVelocity;
			eAccidental = ePAccidental;
		}

		public byte GetPitch() { return ucPitch; }
		public void ChangePitch(byte uc) { ucPitch = uc; }
		public override MidiTime GetDuration() { return oDuration; }
		public override void ChangeDuration(MidiTime o) { oDuration = o; }
		public byte GetVelocity() { return ucVelocity; }
		public void ChangeVelocity(byte uc) { ucVelocity = uc; }
		public byte GetNoteOffVelocity() { return ucNoteOffVelocity; }
		public void ChangeNoteOffVelocity(byte uc) { ucNoteOffVelocity = uc; }
		public int GetBankSelect() { return iBankSelect; }
		public void ChangeBankSelect(int i) { iBankSelect = i; }
		public override byte GetInstrument() { return ucInstrument; }
		public void ChangeInstrument(byte uc) { ucInstrument = uc; }
		public AccidentalType GetAccidental() { return eAccidental; }
		public void SetAccidental(AccidentalType e) { eAccidental = e; }

		public void SetInstrument(ref Instrument oInstrument)
		{
			ucInstrument = oInstrument.instrument;
			iBankSelect = oInstrument.GetBank();
		}

		//	0 for a C, up to 11 * 256 for the tritone above C
		public int GetConsonance()
		{
			return iaConsonanceRank[ucPitch % 12] * 256;
		}

		//	Length and velocity tell apart equal pitches at one time; commands keep their copy in step
		//		with what they change. Note-off velocity and spelling are left out
		public override bool Compare(MidiMsg pMsg)
		{
			return base.Compare(pMsg) && ((MidiMsgNote)pMsg).ucPitch == ucPitch && ((MidiMsgNote)pMsg).ucInstrument == ucInstrument
				&& ((MidiMsgNote)pMsg).oDuration == oDuration && ((MidiMsgNote)pMsg).ucVelocity == ucVelocity;
		}
	}

	public class MidiMsgText : MidiMsg
	{
		//	Numbered as the file reader's and writer's text types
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

		private TextType eTextType;
		private string sText;

		public MidiMsgText(ushort uPTrack, TextType ePTextType, string sPText)
			: base(MidiMsgType.MIDIMSG_TEXT, 255, uPTrack)
		{
			eTextType = ePTextType;
			sText = sPText;
		}

		public string GetText() { return sText; }
		public void SetText(string s) { sText = s; }
		public TextType GetTextType() { return eTextType; }
		public override int GetTypeDetail() { return (int)eTextType; }

		public override bool Compare(MidiMsg pMsg)
		{
			return base.Compare(pMsg) && ((MidiMsgText)pMsg).eTextType == eTextType && ((MidiMsgText)pMsg).sText == sText;
		}

		//	Wave cue:	"Audio:<file>" plays once, "AudioLoop:<times>:<file>" plays <times> times
		//		bFileNameOnly:	Leave the folders off the file
		public bool ParseWaveText(out string sFile, out int iRepeats, bool bFileNameOnly = false)
		{
			sFile = null;
			iRepeats = 1;
			if (sText.StartsWith("Audio:"))
				sFile = sText.Substring(6);
			else if (sText.StartsWith("AudioLoop:"))
			{
				string[] saParts = sText.Substring(10).Split(new char[] { ':' }, 2);
				if (saParts.Length < 2 || !int.TryParse(saParts[0], out iRepeats))
					return false;
				sFile = saParts[1];
			}
			if (string.IsNullOrEmpty(sFile))
				return false;
			if (bFileNameOnly)
				sFile = System.IO.Path.GetFileName(sFile);
			return true;
		}

		//	Slur:	"SLR:<start pitch>,<start offset>,<end pitch>,<end offset>,<1 curve up, 0 down>,<duration>"
		public static void CreateSlurText(byte ucPitchStart, int iOffsetStart, byte ucPitchEnd, int iOffsetEnd,
			bool bCurveUp, MidiTime oDuration, ref string sSlurText)
		{
			sSlurText = "SLR:" + ucPitchStart + "," + iOffsetStart + "," + ucPitchEnd + "," + iOffsetEnd + "," +
				(bCurveUp ? 1 : 0) + "," + oDuration.ticks;
		}

		public void ParseSlurText(ref byte ucPitchStart, ref int iOffsetStart, ref byte ucPitchEnd, ref int iOffsetEnd,
			ref bool bCurveUp, ref MidiTime oDuration)
		{
			string[] saParts = sText.Substring(4).Split(',');
			ucPitchStart = byte.Parse(saParts[0]);
			iOffsetStart = int.Parse(saParts[1]);
			ucPitchEnd = byte.Parse(saParts[2]);
			iOffsetEnd = int.Parse(saParts[3]);
			bCurveUp = saParts[4] == "1";
			oDuration = int.Parse(saParts[5]);
		}

		//	Accidental of a note, saved as a marker:	"ACC:<accidental number>,<pitch>,<channel>"
		public static void CreateAccidentalText(MidiMsgNote.AccidentalType eAccidental, byte ucPitch, byte ucChannel, ref string sAccText)
		{
			sAccText = "ACC:" + (int)eAccidental + "," + ucPitch + "," + ucChannel;
		}

		public static void ParseAccidentalText(string sAccText, ref MidiMsgNote.AccidentalType eAccidental, ref byte ucPitch, ref byte ucChannel)
		{
			string[] saParts = sAccText.Substring(4).Split(',');
			eAccidental = (MidiMsgNote.AccidentalType)int.Parse(saParts[0]);
			ucPitch = byte.Parse(saParts[1]);
			ucChannel = byte.Parse(saParts[2]);
		}
	}

	public class MidiMsgControlChange : MidiMsg
	{
		private byte ucController;		//	255 is the pitch wheel
		private ushort uControlPos;		//	MSB * 128 + LSB for 2 byte controllers and the wheel

		public MidiMsgControlChange(byte ucPChannel, ushort uPTrack, byte ucPController, ushort uPControlPos)
			: base(MidiMsgType.MIDIMSG_CONTROLCHANGE, ucPChannel, uPTrack)
		{
			ucController = ucPController;
			uControlPos = uPControlPos;
		}

		public byte GetControllerNumber() { return ucController; }
		public ushort GetControlPos() { return uControlPos; }
		public void SetControlPos(ushort u) { uControlPos = u; }
		public override int GetTypeDetail() { return ucController; }
		public bool IsDefaultValue() { return uControlPos == MEnums.iaControllerDefaultVal[ucController]; }

		public override bool Compare(MidiMsg pMsg)
		{
			return base.Compare(pMsg) && ((MidiMsgControlChange)pMsg).ucController == ucController && ((MidiMsgControlChange)pMsg).uControlPos == uControlPos;
		}
	}

	public class MidiMsgSysExclusive : MidiMsg
	{
		private uint ulDataLen;
		private byte[] ucaData;

		public MidiMsgSysExclusive(ushort uPTrack, uint ulPDataLen, byte[] ucaPData)
			: base(MidiMsgType.MIDIMSG_SYS_EXCLUSIVE, 255, uPTrack)
		{
			ulDataLen = ulPDataLen;
			ucaData = ucaPData;
		}

		public uint GetDataLen() { return ulDataLen; }
		public byte[] GetData() { return ucaData; }

		public override MidiMsg MakeCopy()
		{
			MidiMsgSysExclusive pCopy = (MidiMsgSysExclusive)base.MakeCopy();
			pCopy.ucaData = (byte[])ucaData?.Clone();
			return pCopy;
		}
	}

	public class MidiMsgPolyAftertouch : MidiMsg
	{
		private byte ucNote;
		private byte ucEffectAmount;

		public MidiMsgPolyAftertouch(byte ucPChannel, ushort uPTrack, byte ucPNote, byte ucPEffectAmount)
			: base(MidiMsgType.MIDIMSG_POLY_AFTERTOUCH, ucPChannel, uPTrack)
		{
			ucNote = ucPNote;
			ucEffectAmount = ucPEffectAmount;
		}

		public byte GetNote() { return ucNote; }
		public byte GetEffectAmount() { return ucEffectAmount; }
	}

	public class MidiMsgChannelAftertouch : MidiMsg
	{
		private byte ucEffectAmount;

		public MidiMsgChannelAftertouch(byte ucPChannel, ushort uPTrack, byte ucPEffectAmount)
			: base(MidiMsgType.MIDIMSG_CHANNEL_AFTERTOUCH, ucPChannel, uPTrack)
		{
			ucEffectAmount = ucPEffectAmount;
		}

		public byte GetEffectAmount() { return ucEffectAmount; }
	}

	//	A meta event the program doesn't know, kept to write back out
	public class MidiMsgNSMetaEvent : MidiMsg
	{
		private byte ucMetaEventType;
		private byte ucDataLen;
		private byte[] ucaData;

		public MidiMsgNSMetaEvent(ushort uPTrack, byte ucPMetaEventType, byte ucPDataLen, byte[] ucaPData)
			: base(MidiMsgType.MIDIMSG_NS_META_EVENT, 255, uPTrack)
		{
			ucMetaEventType = ucPMetaEventType;
			ucDataLen = ucPDataLen;
			ucaData = ucaPData;
		}

		public byte GetMetaEventType() { return ucMetaEventType; }
		public byte GetDataLen() { return ucDataLen; }
		public byte[] GetData() { return ucaData; }

		public override MidiMsg MakeCopy()
		{
			MidiMsgNSMetaEvent pCopy = (MidiMsgNSMetaEvent)base.MakeCopy();
			pCopy.ucaData = (byte[])ucaData?.Clone();
			return pCopy;
		}
	}
}
