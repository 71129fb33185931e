namespace RenroRel.MSong
{
	//
	// Cursor over the messages of one time point. iMsgIter outside 0..n-1 is off the end.
	// After DeleteCurrentMsg or TakeMsg the cursor sits just before the message that followed,
	// so the next step lands on it.
	//
	public class SongMsgIter
	{
		public SongTimePoint pSongTimePoint;
		public int iMsgIter;

		public SongMsgIter()
		{
		}

		public SongMsgIter(SongMsgIter o)
		{
			SetTo(o);
		}

		public void SetTo(SongMsgIter o)
		{
			pSongTimePoint = o.pSongTimePoint;
			iMsgIter = o.iMsgIter;
		}

		public void ChangeTimePoint(SongTimePoint p)
		{
			pSongTimePoint = p;
			iMsgIter = 0;
		}

		public SongTimePoint GetTimePoint() { return pSongTimePoint; }
		public void ToTop() { iMsgIter = 0; }
		public void ToBottom() { iMsgIter = pSongTimePoint.GetNumMessages() - 1; }
		public void Next() { iMsgIter++; }

		public static SongMsgIter operator ++(SongMsgIter o)
		{
			o.iMsgIter++;
			return o;
		}

		public static SongMsgIter operator --(SongMsgIter o)
		{
			o.iMsgIter--;
			return o;
		}

		public bool NotEnd()
		{
			return pSongTimePoint != null && iMsgIter >= 0 && iMsgIter < pSongTimePoint.GetNumMessages();
		}

		public MidiMsg MsgX() { return NotEnd() ? pSongTimePoint.GetMessage(iMsgIter) : null; }
		public int MsgPos() { return NotEnd() ? iMsgIter : -1; }
		public void GoMsgPos(int i) { iMsgIter = i; }
		public bool IsEmpty() { return pSongTimePoint.GetNumMessages() == 0; }
		public void AddMessage(MidiMsg pMsg) { pSongTimePoint.AddMessage(pMsg); }

		public void DeleteCurrentMsg()
		{
			TakeMsg();
		}

		public MidiMsg TakeMsg()
		{
			MidiMsg pMsg = pSongTimePoint.GetMessage(iMsgIter);
			pSongTimePoint.oMessages.RemoveAt(iMsgIter);
			iMsgIter--;
			return pMsg;
		}
	}
}
