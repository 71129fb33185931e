using System.Collections.Generic;

namespace RenroRel.MSong
{
	//
	// Which messages a view shows: by track, channel (0-15), instrument (0-127) and type.
	// Channels and instruments outside those ranges (255 = none) are never filtered off.
	//
	public class ViewFilter
	{
		private bool bTracksDefault = true;						//	Tracks past the end of baTracks
		private List<bool> baTracks = new List<bool>();
		private bool[] baChannels = new bool[16];
		private bool[] baInstruments = new bool[128];
		private MidiMsg.MidiMsgType eShowOnlyType = MidiMsg.MidiMsgType.MIDIMSG_UNDEFINED;	//	UNDEFINED: all types
		private int iShowOnlyDetail = -1;						//	-1: all details of the type
		private MidiMsg.MidiMsgType eSaveType;
		private int iSaveDetail;

		public ViewFilter()
		{
			SetAllChannels(true);
			SetAllInstruments(true);
		}

		//	A null filter shows everything, so its copy does too
		public ViewFilter(ViewFilter o) : this()
		{
			if (o == null)
				return;
			bTracksDefault = o.bTracksDefault;
			baTracks = new List<bool>(o.baTracks);
			baChannels = (bool[])o.baChannels.Clone();
			baInstruments = (bool[])o.baInstruments.Clone();
			eShowOnlyType = o.eShowOnlyType;
			iShowOnlyDetail = o.iShowOnlyDetail;
			eSaveType = o.eSaveType;
			iSaveDetail = o.iSaveDetail;
		}

		//	Tracks
		public void SetAllTracks(bool b)
		{
			bTracksDefault = b;
			baTracks.Clear();
		}

		public void SetTrackShown(ushort uTrack, bool b)
		{
			while (baTracks.Count <= uTrack)
				baTracks.Add(bTracksDefault);
			baTracks[uTrack] = b;
		}

		public bool IsTrackShown(ushort uTrack)
		{
			return uTrack < baTracks.Count ? baTracks[uTrack] : bTracksDefault;
		}

		public bool AllTracks()
		{
			return bTracksDefault && !baTracks.Contains(false);
		}

		public bool GetFirstTrackShown(ref ushort uTrack)
		{
			int i = baTracks.IndexOf(true);
			if (i == -1 && bTracksDefault)
				i = baTracks.Count;
			if (i == -1)
				return false;
			uTrack = (ushort)i;
			return true;
		}

		public bool HasOnlyOneTrack(ref ushort uTrack)
		{
			if (bTracksDefault || baTracks.FindAll(b => b).Count != 1)
				return false;
			uTrack = (ushort)baTracks.IndexOf(true);
			return true;
		}

		//	Channels
		public void SetAllChannels(bool b)
		{
			for (int i = 0; i < baChannels.Length; i++)
				baChannels[i] = b;
		}

		public void SetChannelShown(byte ucChannel, bool b)
		{
			if (ucChannel < baChannels.Length)
				baChannels[ucChannel] = b;
		}

		public bool IsChannelShown(byte ucChannel)
		{
			return ucChannel >= baChannels.Length || baChannels[ucChannel];
		}

		//	Instruments
		public void SetAllInstruments(bool b)
		{
			for (int i = 0; i < baInstruments.Length; i++)
				baInstruments[i] = b;
		}

		public void SetInstrumentShown(byte ucInstrument, bool b)
		{
			if (ucInstrument < baInstruments.Length)
				baInstruments[ucInstrument] = b;
		}

		public bool IsInstrumentShown(byte ucInstrument)
		{
			return ucInstrument >= baInstruments.Length || baInstruments[ucInstrument];
		}

		//	Types. The detail stays when only the type is changed, so a type put back brings its detail back
		public void SetShowOnlyType(MidiMsg.MidiMsgType e) { eShowOnlyType = e; }
		public MidiMsg.MidiMsgType GetShowOnlyType() { return eShowOnlyType; }
		public void SetShowAllTypes() { eShowOnlyType = MidiMsg.MidiMsgType.MIDIMSG_UNDEFINED; }
		public void SetShowOnlyDetail(int i) { iShowOnlyDetail = i; }

		public bool IsTypeShown(MidiMsg.MidiMsgType eType, int iDetail)
		{
			return eShowOnlyType == MidiMsg.MidiMsgType.MIDIMSG_UNDEFINED ||
				(eType == eShowOnlyType && (iShowOnlyDetail == -1 || iDetail == iShowOnlyDetail));
		}

		//	Always paired with RestoreShowType
		public void SetTempShowType(MidiMsg.MidiMsgType e, int iDetail)
		{
			eSaveType = eShowOnlyType;
			iSaveDetail = iShowOnlyDetail;
			eShowOnlyType = e;
			iShowOnlyDetail = iDetail;
		}

		public void RestoreShowType()
		{
			eShowOnlyType = eSaveType;
			iShowOnlyDetail = iSaveDetail;
		}
	}
}
