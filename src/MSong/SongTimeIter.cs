using System.Collections.Generic;

namespace RenroRel.MSong
{
	//
	// Cursor over a song's time points, keeping the absolute tick of the point it is on.
	// Stepping off either end leaves it on no point (NotEnd() false).
	//
	public class SongTimeIter
	{
		//	Same values as SongIter.LeaveHole
		public enum LeaveHole
		{
			DELETE_HOLE,		//	Later points move up by the deleted delta
			LEAVE_HOLE			//	The next point takes over the deleted delta, so later points keep their times
		}

		//	Iterators made with registerAutoUpdate, so ones left on a deleted point can be moved
		private static List<SongTimeIter> oRegistered = new List<SongTimeIter>();

		public Song pSong;
		private LinkedListNode<SongTimePoint> pNode;
		public MidiTime oCurrentTime;
		private bool bRegistered;
		private bool bMarked;

		public SongTimeIter(Song pPSong, bool bRegisterAutoUpdate)
		{
			pSong = pPSong;
			ToTop();
			if (bRegisterAutoUpdate)
				Register();
		}

		public SongTimeIter(SongTimeIter o, bool bRegisterAutoUpdate)
		{
			SetTo(ref o);
			if (bRegisterAutoUpdate)
				Register();
		}

		private void Register()
		{
			bRegistered = true;
			oRegistered.Add(this);
		}

		public void DeRegisterAutoUpdate()
		{
			if (bRegistered)
				oRegistered.Remove(this);
			bRegistered = false;
		}

		public Song GetSong() { return pSong; }
		public SongTimePoint X() { return pNode == null ? null : pNode.Value; }
		public MidiTime GetCurrentTime() { return oCurrentTime; }
		public bool NotEnd() { return pNode != null; }
		public bool AtTop() { return pNode != null && pNode == pSong.oTimePoints.First; }
		public bool AtBottom() { return pNode != null && pNode == pSong.oTimePoints.Last; }
		public int NumItems() { return pSong.oTimePoints.Count; }
		public bool SongEmpty() { return pSong.oTimePoints.Count == 0; }

		public void SetTo(ref SongTimeIter o)
		{
			pSong = o.pSong;
			pNode = o.pNode;
			oCurrentTime = o.oCurrentTime;
		}

		public void ToTop()
		{
			pNode = pSong.oTimePoints.First;
			oCurrentTime = pNode == null ? 0 : pNode.Value.GetDeltaTime();
		}

		public void ToBottom()
		{
			pNode = pSong.oTimePoints.Last;
			oCurrentTime = pSong.oTimeSong;
		}

		public static SongTimeIter operator ++(SongTimeIter o)
		{
			o.Next();
			return o;
		}

		public static SongTimeIter operator --(SongTimeIter o)
		{
			o.Previous();
			return o;
		}

		private void Next()
		{
			if (pNode != null)
			{
				pNode = pNode.Next;
				if (pNode != null)
					oCurrentTime += pNode.Value.GetDeltaTime();
			}
		}

		private void Previous()
		{
			if (pNode != null)
			{
				oCurrentTime -= pNode.Value.GetDeltaTime();
				pNode = pNode.Previous;
			}
		}

		//	First point at or after oTime, else off the end
		public void GoToClosestTimeAfter(MidiTime oTime)
		{
			ToTop();
			while (pNode != null && oCurrentTime < oTime)
				Next();
		}

		//	Last point at or before oTime, else off the end
		public void GoToClosestTimeBefore(MidiTime oTime)
		{
			GoToClosestTimeAfter(oTime);
			if (pNode == null)
				ToBottom();
			else if (oCurrentTime > oTime)
				Previous();
		}

		//	Goes to the point at oTime, making it if there is none. Later points keep their times.
		public void GoToOrMakeTime(MidiTime oTime)
		{
			GoToClosestTimeAfter(oTime);
			if (pNode == null)
			{
				pNode = pSong.oTimePoints.AddLast(new SongTimePoint(oTime - pSong.oTimeSong));
				pSong.oTimeSong = oTime;
			}
			else if (oCurrentTime != oTime)
			{
				MidiTime oDelta = pNode.Value.GetDeltaTime() - (oCurrentTime - oTime);
				pNode.Value.SetDeltaTime(oCurrentTime - oTime);
				pNode = pSong.oTimePoints.AddBefore(pNode, new SongTimePoint(oDelta));
			}
			oCurrentTime = oTime;
		}

		//	Moves this point and every later one
		public void ChangeDeltaTime(MidiTime oNewDeltaTime)
		{
			MidiTime oChange = oNewDeltaTime - pNode.Value.GetDeltaTime();
			pNode.Value.SetDeltaTime(oNewDeltaTime);
			oCurrentTime += oChange;
			pSong.oTimeSong += oChange;
		}

		//	Goes on to the next point, or off the end
		public void DeleteCurrentTime(LeaveHole eLeaveHole)
		{
			LinkedListNode<SongTimePoint> pNext = pNode.Next;
			MidiTime oDelta = pNode.Value.GetDeltaTime();
			pSong.oTimePoints.Remove(pNode);
			pNode = pNext;
			if (pNext == null)
				pSong.oTimeSong -= oDelta;
			else if (eLeaveHole == LeaveHole.LEAVE_HOLE)
				pNext.Value.SetDeltaTime(pNext.Value.GetDeltaTime() + oDelta);
			else
				pSong.oTimeSong -= oDelta;
			oCurrentTime -= oDelta;
			if (pNode != null)
				oCurrentTime += pNode.Value.GetDeltaTime();
		}

		//	Adds a point oDeltaTime after the last one and goes to it
		public void AppendMessage(MidiTime oDeltaTime, MidiMsg pMsg)
		{
			pSong.oTimePoints.AddLast(new SongTimePoint(oDeltaTime));
			pSong.oTimeSong += oDeltaTime;
			AppendMessage(pMsg);
		}

		//	Adds to the last point and goes to it
		public void AppendMessage(MidiMsg pMsg)
		{
			if (pSong.oTimePoints.Count == 0)
				pSong.oTimePoints.AddLast(new SongTimePoint(0));
			ToBottom();
			pNode.Value.AddMessage(pMsg);
		}

		public MidiTime GetLongestMessage()
		{
			return pNode.Value.GetLongestMessage();
		}

		//	Marks every registered iterator of this song on oTime
		public void MarkTimeItersAtTime(MidiTime oTime)
		{
			foreach (SongTimeIter o in oRegistered)
				if (o.pSong == pSong && o.pNode != null && o.oCurrentTime == oTime)
					o.bMarked = true;
		}

		public void SetMark(bool b)
		{
			bMarked = b;
		}

		//	Moves the marked iterators to oTime and unmarks them
		public static void ChangeTimeOfMarked(MidiTime oTime)
		{
			foreach (SongTimeIter o in oRegistered)
				if (o.bMarked)
				{
					o.GoToClosestTimeAfter(oTime);
					o.bMarked = false;
				}
		}
	}
}
