using System.Collections.Generic;

namespace RenroRel.MSong
{
	//
	// The messages at one tick of a song. The tick is kept as the delta from the point before.
	//
	public class SongTimePoint
	{
		private MidiTime oDeltaTime;
		public List<MidiMsg> oMessages = new List<MidiMsg>();

		public SongTimePoint(MidiTime oPDeltaTime)
		{
			oDeltaTime = oPDeltaTime;
		}

		public MidiTime GetDeltaTime() { return oDeltaTime; }
		public void SetDeltaTime(MidiTime o) { oDeltaTime = o; }
		public void AddMessage(MidiMsg pMsg) { oMessages.Add(pMsg); }
		public int GetNumMessages() { return oMessages.Count; }
		public MidiMsg GetMessage(int i) { return oMessages[i]; }

		public MidiTime GetLongestMessage()
		{
			MidiTime oLongest = new MidiTime(0);
			foreach (MidiMsg pMsg in oMessages)
				if (pMsg.GetDuration() > oLongest)
					oLongest = pMsg.GetDuration();
			return oLongest;
		}
	}

	//
	// A tempo in microseconds per quarter note, in force from oAtTime on
	//
	public class SongTempo
	{
		private MidiTime oAtTime;
		private uint ulTempo;

		public SongTempo(MidiTime oPAtTime, uint ulPTempo)
		{
			oAtTime = oPAtTime;
			ulTempo = ulPTempo;
		}

		public MidiTime GetAtTime() { return oAtTime; }
		public void SetAtTime(MidiTime o) { oAtTime = o; }
		public uint GetTempo() { return ulTempo; }
		public void SetTempo(uint ul) { ulTempo = ul; }

		//	500000 is 120 beats per minute
		public static double TempoToBeatsPerMinute(uint ulTempo)
		{
			return 60000000.0 / ulTempo;
		}
	}

	//
	// A track's defaults and how it is viewed. Channel 255 and instrument 255 mean not set yet.
	//
	public class Track
	{
		private byte ucDefaultChannel = 255;
		private Instrument oDefaultInstrument = new Instrument();
		public ViewOptions oViewOptions = new ViewOptions();

		public byte GetDefaultChannel() { return ucDefaultChannel; }
		public void SetDefaultChannel(byte uc) { ucDefaultChannel = uc; }
		public Instrument GetDefaultInstrument() { return oDefaultInstrument; }
		public void SetDefaultInstrument(Instrument o) { oDefaultInstrument = o; }
	}

	//
	// A note still sounding while AlignBlock walks on, with how much of it is left
	//
	public class PastNote
	{
		public MidiMsgNote pNote;
		public MidiTime oDuration;
	}

	public class MidiDevice
	{
	}
}
