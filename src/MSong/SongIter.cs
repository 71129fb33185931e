using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace RenroRel.MSong
{
	/// <summary>
	/// Cursor over one song's time points and the messages at each point, seen through viewFilter.
	/// Cursors registered in the static list are kept at their times when this one edits the same
	/// song.
	/// </summary>
	[System.Diagnostics.DebuggerDisplay("AtTime = {oTimeIter.oCurrentTime.ticks} MsgPos = {oMsgIter.iMsgIter}/{oMsgIter.pSongTimePoint.oMessages.Count}")]
	public class SongIter
	{
		private MidiTime oSaveCurrentTime;
		private SongTimeIter oTimeIter;
		private SongMsgIter oMsgIter;
		public ViewFilter viewFilter;
		private MidiTime oFilteredTimeSkipped;
		private bool bFilterOn;
		private MidiMsg.MidiMsgType eSaveFilterType;
		private GlobalEdit oGlobalEdit;

		/// <summary>
		/// Shared by every song. Each method matches entries by song before touching them.
		/// </summary>
		private static List<SongIter> iters = new List<SongIter>();

		public enum TrackAssignMethod
		{
			FORCE_TRACK_CHANNEL_INSTRUMENT,
			ASSIGN_TRACK_BY_CHANNEL_AND_INSTRUMENT,
			PASTE_VERBATIM
		}

		public enum LeaveHole
		{
			DELETE_HOLE,
			LEAVE_HOLE
		}

		public enum PasteMethod
		{
			MIX, 
			OVERWRITE,
			INSERT
		}

		public SongIter(Song pPSong, ViewFilter pviewFilter, GlobalEdit glEdit, bool registerAutoUpdate = false)
		{
			oTimeIter = new SongTimeIter(pPSong, registerAutoUpdate);
			oMsgIter = new SongMsgIter();
			Init(pviewFilter);
			this.oGlobalEdit = glEdit;

			// Registered cursors are re-aimed when another cursor edits the same song.
			if (registerAutoUpdate)
				RegisterAutoUpdate();
		}

		public SongIter(SongIter oSongIter)
		{
			oTimeIter = new SongTimeIter(oSongIter.oTimeIter, false);
			oMsgIter = new SongMsgIter(oSongIter.oMsgIter);
			// The filter is copied, so changing one cursor's filter leaves the other unchanged.
			// The copy is not registered for updates. The edit context (the clipboard) is shared.
			Init(new ViewFilter(oSongIter.viewFilter));	//	New address for filter
			this.oGlobalEdit = oSongIter.oGlobalEdit;
		}

		~SongIter()
		{
			oTimeIter.DeRegisterAutoUpdate();
		}

		public void RegisterAutoUpdate()
		{
			if (!iters.Contains(this))
				iters.Add(this);
		}

		public void DeRegisterAutoUpdate()
		{
			iters.Remove(this);
		}

		public Song GetSong()
		{
			return oTimeIter.GetSong();
		}

		public void ChangeViewFilter(ViewFilter p)
		{
			viewFilter = p;
		}

		public ViewFilter GetViewFilter()
		{
			return viewFilter;
		}

		public bool SongEmpty()
		{
			return oTimeIter.SongEmpty();
		}

		/// <summary>
		/// Other cursors on this song that were left on a point with no visible message are moved
		/// to one that has a visible message.
		/// </summary>
		private void EnsureOnNonFilteredTime(Song pForSong, SongIter pIgnore)
		{
			for (int i = 0; i < iters.Count; i++)
			{
				SongIter si = iters[i];
				if (si.oTimeIter.GetSong() == pForSong && si != pIgnore)
					si.GoNonFilteredTime();
			}
		}

		/// <summary>
		/// Other registered cursors on the same song save their time. A cursor past the end saves
		/// -1, meaning it is not restored.
		/// </summary>
		private static void SaveCurrentTimes(Song pForSong, SongIter pIgnore)
		{
			foreach (SongIter si in iters)
				if (si.oTimeIter.GetSong() == pForSong && si != pIgnore)
				{
					//	If on the last note some times will be set to bottom. Set the time
					//		to (-1) to say don't care about that timeiter
					if (si.TimeNotEnd())
						si.oSaveCurrentTime = si.oTimeIter.GetCurrentTime();
					else
						si.oSaveCurrentTime = (MidiTime)(-1);
				}
		}

		/// <summary>
		/// Each cursor goes back to the top, then to the nearest time to the one it saved, since
		/// the saved point may have moved or been deleted.
		/// </summary>
		private static void RestoreCurrentTimes(Song pForSong, SongIter pIgnore)
		{
			foreach (SongIter si in iters)
				if (si.oTimeIter.GetSong() == pForSong && si != pIgnore && si.oSaveCurrentTime != (MidiTime)(-1))
				{
					si.TimeToTop();
					si.GoToClosestTime(si.oSaveCurrentTime);
				}
		}

		/// <summary>
		/// Returns the delta of the next point without moving, or 0 at the last point.
		/// </summary>
		public MidiTime NextGroupDeltaTime()
		{
			MidiTime oNextDeltaTime = new MidiTime(0);
			if (!oTimeIter.AtBottom())
			{
				oTimeIter++;
				oNextDeltaTime = GetCurrentDeltaTime();
				oTimeIter--;
			}
			return oNextDeltaTime;
		}

		public bool GoNonFiltMsg()		//	Goes forward
		{
			if (bFilterOn)
				while (oMsgIter.NotEnd() && !DoesMsgPassFilter())
					oMsgIter++;
			return oMsgIter.NotEnd();
		}

		public bool GoNonFiltMsgBack()	//	Goes backward
		{
			if (bFilterOn)
				while (oMsgIter.NotEnd() && !DoesMsgPassFilter())
					oMsgIter--;
			return oMsgIter.NotEnd();
		}

		public bool AllTracksSelected()
		{
			ushort uNumActiveTracks = oTimeIter.GetSong().NumActiveTracks();	//	This is in case there are like 20 allocated tracks, but only 12 played. In that (1) would would run through 8 null tracks that are not selected -> false
			for (ushort u = 0; u < uNumActiveTracks; u++)
				if (viewFilter != null && !viewFilter.IsTrackShown(u))
					return false;
			return true;
		}

		//	Caller needs to rewire remaining time iters
		public int DeleteCurrentTime(LeaveHole eLeaveHole)
		{
			// The return value tells the caller how to re-aim other cursors. 0 means the song had
			// one point left, -1 means the deleted point was the last one, and 1 means the next
			// point slides into this spot.
			int iTimeItersToAdjust;
			// The filter is off while deleting so the message cursor does not skip hidden
			// messages. It is put back before returning.
			bool bSaveFilterOn = bFilterOn;
			bFilterOn = false;

			if (oTimeIter.NumItems() == 1)
				iTimeItersToAdjust = 0;					//	All will be set to NULL
			else if (oTimeIter.AtBottom())
				iTimeItersToAdjust = -1;				//	With next one up
			else
				iTimeItersToAdjust = 1;					//	The one that gets put into current's spot

			// The cast relies on both LeaveHole enums having the same numeric values in the same
			// order.
			oTimeIter.DeleteCurrentTime((SongTimeIter.LeaveHole)eLeaveHole);
			if (!oTimeIter.NotEnd())
				TimeToBottom();

			GoNonFilteredTime();

			bFilterOn = bSaveFilterOn;
			return iTimeItersToAdjust;
		}

		public void DeleteTimeRange(MidiTime oStartTime, MidiTime oEndTime, LeaveHole eLeaveHole)
		{
			MidiTime oTimeBefore = new MidiTime();
			MidiTime oTicksBetween = new MidiTime();
			MidiMsg.MidiMsgType eSaveShowOnlyType = MidiMsg.MidiMsgType.MIDIMSG_UNDEFINED;

			//	When the hole is deleted every message type in the range has to go,
			//		so the show-only type is switched off while deleting
			if (viewFilter != null && eLeaveHole == LeaveHole.DELETE_HOLE)
			{
				eSaveShowOnlyType = viewFilter.GetShowOnlyType();
				viewFilter.SetShowOnlyType(MidiMsg.MidiMsgType.MIDIMSG_UNDEFINED);
			}
			oTimeIter.GoToClosestTimeAfter(oStartTime);
			if (oTimeIter.NotEnd())
			{
				MsgToTop();
				GoNonFilteredTimeForward();
				// A range where start equals end still clears the point at oStartTime.
				while (oTimeIter.NotEnd() && (oTimeIter.GetCurrentTime() < oEndTime || oTimeIter.GetCurrentTime() == oStartTime))
				{
					oTimeBefore = (MidiTime)oTimeIter.GetCurrentTime().ticks;
					MsgToTop();
					while (MsgNotEnd())
					{
						oMsgIter.DeleteCurrentMsg();
						MsgNext();
					}
			
					//		If message list becomes empty, then deletes the node
					if (oMsgIter.IsEmpty())
						DeleteCurrentTime(LeaveHole.LEAVE_HOLE);	//	Will go to next time
					// If the delete left the cursor on an earlier or the same time, step forward
					// so no point is processed twice.
					if (oTimeIter.NotEnd() && oTimeIter.GetCurrentTime() <= oTimeBefore)
						TimeNextFiltered();
				}
			}

			//	Shift all song after this point to overwrite the block
			if (eLeaveHole == LeaveHole.DELETE_HOLE && oTimeIter.NotEnd())
			{
				// A negative amount closes the gap. Deleting 480..960 gives -480.
				oTicksBetween = oStartTime - oEndTime;

				ShiftSongFiltered(oEndTime, oTicksBetween);
			}
			if (viewFilter != null && eLeaveHole == LeaveHole.DELETE_HOLE)
				viewFilter.SetShowOnlyType(eSaveShowOnlyType);
			// oTicksBetween stays 0 when the hole is kept, so the cursor returns to oStartTime.
			GoToClosestTime(oStartTime + oTicksBetween);
			EnsureOnNonFilteredTime(oTimeIter.GetSong(), this);
		}

		//		pBasisNote:		Not pitch specific, any note that we are likely to call on here like 
		//						doesn't matter if it is C#, Gb. "basis" I mean the lowest enharmonic
		//						note like Gb instead of C#
		//		ucaPitches:		Pitches already on
		public int MatchChordPattern(MidiMsgNote pBasisNote, bool[] ucaPitches, Chords oGlChords)
		{
			byte ucBasisPitch = pBasisNote.GetPitch();
			// Patterns are tried from the last to the first, so a higher index wins when several
			// match. A pattern reaching above pitch 127 does not match.
			for (int i = oGlChords.GetNumChordPatterns() - 1; i >= 0; i--)
			{
				bool bGoodChordPattern = true;
				for (int j = 0; j < oGlChords.chords[i].relativeNotes.Count; j++)
				{
					// 99 marks a slot that is not checked.
					int iRel = oGlChords.chords[i].relativeNotes[j];
					// 99 is for an 'invalid' note where we don't care if a note is there or not
					if (iRel != 99 && (ucBasisPitch + iRel > 127 || ucaPitches[ucBasisPitch + iRel] == false))
					{
						bGoodChordPattern = false;
						break;
					}
				}
				if (bGoodChordPattern == true)
					return i;
			}
			return -1;
		}

		//		iChordIndex:	Index into chords array
		public void TakeOutChordPattern(byte ucBasisNote, int iChordIndex, Chords oGlChords)
		{
			int j;
			MsgToTop();
			while (MsgNotEnd())
			{
				MidiMsgNote pNote = (MidiMsgNote)MsgX();
				for (j = 0; j < oGlChords.chords[iChordIndex].relativeNotes.Count; j++)
				{
					int iRel = oGlChords.chords[iChordIndex].relativeNotes[j];
					if (iRel != 99 && (ucBasisNote + iRel) == pNote.GetPitch())
					{
						oMsgIter.DeleteCurrentMsg();
						break;		//	Just do one time
					}
				}
				MsgNext();
			}
		}

		//		pNote:			Basis note, will likely send in song's current note
		//		iChordIndex:	Index into chords array
		public void PutChordPattern(MidiMsgNote pBasisNote, int iChordIndex, Chords oGlChords)
		{
			for (int j = 0; j < oGlChords.chords[iChordIndex].relativeNotes.Count; j++)
			{
				int iRel = oGlChords.chords[iChordIndex].relativeNotes[j];
				if (iRel != 99 && pBasisNote.GetPitch() + iRel <= 127)
				{
					byte ucPitchNew = (byte)(pBasisNote.GetPitch() + iRel);

					AddMessage(new MidiMsgNote(pBasisNote.GetChannel(), pBasisNote.GetTrack(), ucPitchNew, pBasisNote.GetDuration(),
						pBasisNote.GetVelocity(), pBasisNote.GetBankSelect(), pBasisNote.GetInstrument(), 0, MidiMsgNote.AccidentalType.AT_DEFAULT));
				}
			}
		}

		public void GetOldNotes(ref List<MidiMsgNote> pOldNotes, byte ucBasisPitch, ref int iNumCloseNotes,
				/*out*/ bool[] baPitches = null)
		{
			// Counts the basis itself plus each note within 11 half steps of ucBasisPitch.
			// pOldNotes receives copies, so later edits do not change them.
			iNumCloseNotes = 1;		//	The (1) being this one
			pOldNotes = new List<MidiMsgNote>();
			MsgToTop();
			while (MsgNotEnd())
			{
				if (MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
				{
					MidiMsgNote pNote = (MidiMsgNote)MsgX();
					pOldNotes.Add((MidiMsgNote)pNote.MakeCopy());

					if (baPitches != null)
						baPitches[pNote.GetPitch()] = true;

					if (Math.Abs(ucBasisPitch - pNote.GetPitch()) < 12)
						iNumCloseNotes++;
				}
				MsgNext();
			}
		}

		//	Preserves song wide and per track show only note
		public void ShiftSongFiltered(MidiTime oStartTime, MidiTime oAmountToShift, bool bSaveAndRestoreCurrentTimes = true)
		{
			if (bSaveAndRestoreCurrentTimes)
				SaveCurrentTimes(oTimeIter.pSong, this);

			MidiTime oSaveCurrentTime = new MidiTime();
			if (oAmountToShift.ticks == 0)
				return;

			if (viewFilter == null || viewFilter.AllTracks() || AllTracksSelected())
			{
				GoToClosestTimeAfter(oStartTime);	//	Skip to first message or end of song
				if (oTimeIter.NotEnd())
				{
					// Each point holds its delta from the one before. When every track is visible,
					// changing this one delta moves this point and everything after it. A delta of
					// 100 shifted by -40 becomes 60. A result of 0 or less falls through to moving
					// the points one by one.
					MidiTime oNewDelta = oTimeIter.X().GetDeltaTime() + oAmountToShift;
					if (oNewDelta > 0)		//	All good, do the simple no-filter change
					{
						oTimeIter.ChangeDeltaTime(oNewDelta);
						if (bSaveAndRestoreCurrentTimes)
							RestoreCurrentTimes(oTimeIter.pSong, this);
						return;
					}
				}
				else
				{
					if (bSaveAndRestoreCurrentTimes)
						RestoreCurrentTimes(oTimeIter.pSong, this);
					return;
				}
			}

			// The show-only type is turned off so that every message type at a point moves
			// together. It is restored before returning.
			TurnOffShowOnlyNotes();
			int iSaveMessages = 0;
			MidiMsg[] pSaveMessages = new MidiMsg[1024];
			// For a positive shift, points are moved from the last to the first. A moved point
			// then lands only on space already cleared and never merges with a point still waiting
			// to move.
			if (oAmountToShift > 0)				//	Going in positive direction go from bottom to top
			{
				oTimeIter.ToBottom();

				if (oTimeIter.NotEnd() && oTimeIter.GetCurrentTime() >= oStartTime)
				{
					MsgToTop();
					GoNonFilteredTimeBackward();

					for (bool bStopLoop = !oTimeIter.NotEnd(); !bStopLoop; )
					{
						oSaveCurrentTime = oTimeIter.GetCurrentTime();
						iSaveMessages = 0;
						oMsgIter.ChangeTimePoint(oTimeIter.X());

						MsgToTop();
						while (MsgNotEnd())
						{
							pSaveMessages[iSaveMessages] = oMsgIter.TakeMsg();
							iSaveMessages++;
							MsgNext();
						}

						if (oMsgIter.IsEmpty())
							DeleteCurrentTime(LeaveHole.LEAVE_HOLE);

						//	No need to sort when going in postive direction
						oTimeIter.GoToOrMakeTime(oSaveCurrentTime + oAmountToShift);
						oMsgIter.ChangeTimePoint(oTimeIter.X());
						for (int i = 0; i < iSaveMessages; i++)
							oMsgIter.AddMessage(pSaveMessages[i]);

						if (oSaveCurrentTime == oStartTime)
							bStopLoop = true;
						else
						{
							GoToClosestTimeBefore(oSaveCurrentTime - 1);

							if (!oTimeIter.NotEnd() || oTimeIter.GetCurrentTime() < oStartTime ||
									(oSaveCurrentTime + oAmountToShift == oTimeIter.GetCurrentTime()))
								bStopLoop = true;
						}
					}
				}
			}
			else if (oAmountToShift < 0)		//	Going in negative direction go from top to bottom
			{
				GoToClosestTimeAfter(oStartTime);

				// A negative shift runs only when the first point at or after oStartTime is not
				// earlier than the shift amount. With a shift of -100, that point must be at 100
				// or later, so no point goes below time 0.
				if (oTimeIter.NotEnd() && oTimeIter.GetCurrentTime() >= (MidiTime)(-oAmountToShift.ticks))
					while (oTimeIter.NotEnd())
					{
						oSaveCurrentTime = oTimeIter.GetCurrentTime();
						iSaveMessages = 0;
						oMsgIter.ChangeTimePoint(oTimeIter.X());

						MsgToTop();
						while (MsgNotEnd())
						{
							pSaveMessages[iSaveMessages] = oMsgIter.TakeMsg();
							iSaveMessages++;
							MsgNext();
						}

						//	If message list becomes empty, then deletes the node
						if (oMsgIter.IsEmpty())
							DeleteCurrentTime(LeaveHole.LEAVE_HOLE);

						oTimeIter.GoToOrMakeTime(oSaveCurrentTime + oAmountToShift);
						oMsgIter.ChangeTimePoint(oTimeIter.X());
						for (int i = 0; i < iSaveMessages; i++)
							oMsgIter.AddMessage(pSaveMessages[i]);

						// The search restarts after the old position, so the point just written at
						// the earlier time is not picked up again.
						GoToClosestTimeAfter(oSaveCurrentTime + 1);	//	I think we have to do this because just more closest time--going in gave dupicates sometimes
						if (oTimeIter.NotEnd())
						{
							MsgToTop();
							GoNonFilteredTimeForward(true);
						}
					}//	while (NotEnd())
			}
			RestoreShowOnlyNotes();
			if (bSaveAndRestoreCurrentTimes)
				RestoreCurrentTimes(oTimeIter.pSong, this);
		}

		//		Fixes the time iter to the right
		public void ChangeDeltaTime(MidiTime oNewDeltaTime)
		{
			oTimeIter.ChangeDeltaTime(oNewDeltaTime);
		}

		private void Init(ViewFilter pviewFilter)
		{
			viewFilter = pviewFilter;
			bFilterOn = true;
			oSaveCurrentTime = (MidiTime)(-1);
		}

		public void TurnOffShowOnlyNotes()
		{
			//	ShiftSongFiltered doesn't want a show-only type. Turn it off while ShiftSongFiltered and
			//		turn it back on when done
			if (viewFilter != null)
			{
				eSaveFilterType = viewFilter.GetShowOnlyType();
				viewFilter.SetShowAllTypes();
			}
		}

		public void RestoreShowOnlyNotes()
		{
			if (viewFilter != null)
			{
				viewFilter.SetShowOnlyType(eSaveFilterType);
			}
		}

		public bool OnMsg()
		{
			return (oTimeIter.NotEnd() && oMsgIter.NotEnd() && MsgX() != null);
		}

		//	Works within view filter
		public void TimeToTop()
		{
			oTimeIter.ToTop();
			oFilteredTimeSkipped = (MidiTime)0;
		}

		//	Works within view filter
		public void TimeToBottom()
		{
			oTimeIter.ToBottom();
			oFilteredTimeSkipped = (MidiTime)0;
		}

		public bool TimeAtTop()
		{
			return oTimeIter.AtTop();
		}
		public bool TimeAtBottom()
		{
			return oTimeIter.AtBottom();
		}
		//	Works within view filter
		public void TimePrevious()
		{
			oTimeIter--;
		}
		//	Works within view filter
		public void TimePreviousFiltered()
		{
			TimePrevious();
			if (oTimeIter.NotEnd())
			{
				MsgToTop();				//	## EXTRA-MSGS-AT-ONE-TIME KEEP
				// If nothing is visible at the point just entered, its delta starts the skipped
				// total.
				if (!oMsgIter.NotEnd())
					oFilteredTimeSkipped = oTimeIter.X().GetDeltaTime();
				else
					oFilteredTimeSkipped = (MidiTime)0;
				GoNonFilteredTimeBackward(false);
			}
		}
		//	Works within view filter
		public void TimeNext()
		{
			oTimeIter++;
		}
		//	Works within view filter, moves to next time whose contents are displayable
		public void TimeNextFiltered()
		{
			oFilteredTimeSkipped = (MidiTime)0;
			TimeNext();
			if (oTimeIter.NotEnd())
			{
				MsgToTop();				//	## EXTRA-MSGS-AT-ONE-TIME KEEP
				if (!oMsgIter.NotEnd())
					GoNonFilteredTimeForward(false);
			}
		}
		//	Are we on a valid time
		public bool TimeNotEnd()
		{
			return oTimeIter.NotEnd();
		}

		public MidiTime GetCurrentTime()		//	Not filtered
		{
			return oTimeIter.GetCurrentTime();
		}
		public MidiTime GetCurrentDeltaTime()	//	Not filtered
		{
			return oTimeIter.X().GetDeltaTime();
		}
		public MidiTime GetFilteredDeltaTime()	//	Filtered
		{
			return oFilteredTimeSkipped + oTimeIter.X().GetDeltaTime();
		}

		public void GoToClosestTimeBefore(MidiTime oTime)
		{
			oTimeIter.GoToClosestTimeBefore(oTime);					//			   \_oTimeIter
																	//	|___|___|___|___|___|___|___|_
			if (oTimeIter.NotEnd())
				MsgToTop();											//	## EXTRA-MSGS-AT-ONE-TIME KEEP

			GoNonFilteredTimeBackward();

			oFilteredTimeSkipped = (MidiTime)0;
		}

		public void GoToClosestTimeAfter(MidiTime oTime)
		{
			oTimeIter.GoToClosestTimeAfter(oTime);						//	\_oTimeIter
																		//	|___|___|___|___|___|___|___|_
			if (oTimeIter.NotEnd())
				MsgToTop();												//	## EXTRA-MSGS-AT-ONE-TIME KEEP
			GoNonFilteredTimeForward();
			oFilteredTimeSkipped = (MidiTime)0;
		}

		public void GoToClosestTime(MidiTime oTime)
		{
			GoToClosestTimeAfter(oTime);
			// Past the end of the song, the cursor falls back to the last point before oTime.
			if (!oTimeIter.NotEnd())			//	Off the end of the song
				GoToClosestTimeBefore(oTime);
		}

		//	Works within view filter
		public void MsgToTop()
		{
			if (oTimeIter.NotEnd())
			{
				oMsgIter.ChangeTimePoint(oTimeIter.X());
				oMsgIter.ToTop();
				GoNonFiltMsg();
			}
		}
		//	Works within view filter
		public void MsgToBottom()
		{
			oMsgIter.ChangeTimePoint(oTimeIter.X());
			oMsgIter.ToBottom();
			GoNonFiltMsgBack();
		}
		//	Works within view filter
		public void MsgPrevious()
		{
			oMsgIter--;
			GoNonFiltMsgBack();
		}
		//	Works within view filter
		public void MsgNext()
		{
			oMsgIter++;
			GoNonFiltMsg();
		}
		//	Works within view filter
		public bool MsgNotEnd()
		{
			return (oMsgIter.NotEnd());
		}
		//	Works within view filter
		public MidiMsg MsgX()
		{
			return oMsgIter.MsgX();
		}
		//	Works within view filter
		public int MsgPos()			//	0...(Num-1) or -1 if NotEnd() fails
		{
			return oMsgIter.MsgPos();
		}
		//	Works within view filter
		public void GoMsgPos(int iMsgPos)		//	0...(Num-1) or -1 if NotEnd() fails
		{
			oMsgIter.GoMsgPos(iMsgPos);
		}

		//	If on a filtered time will go down until time with a visible message (True)
		//	If end of song goes up to first time with visible message (True), if none (False)
		public bool GoNonFilteredTime()
		{
			if (oTimeIter.NotEnd())
			{
				if (oMsgIter.GetTimePoint() != oTimeIter.X())
					oMsgIter.ChangeTimePoint(oTimeIter.X());

				if (!oMsgIter.NotEnd())
					MsgToTop();
				MidiTime oCurrentTime = oTimeIter.GetCurrentTime();
				// If no visible point lies at or after the current one, the search goes back from
				// there. It returns false only when no visible point exists at all.
				if (!GoNonFilteredTimeForward(true))
				{
					oTimeIter.GoToClosestTimeBefore(oCurrentTime);
					MsgToTop();
					if (!GoNonFilteredTimeBackward(true))
						return false;
				}
				return true;
			}
			return false;
		}

		//	If returns true on a non-filtered time, else no non-filtered time exists after
		public bool GoNonFilteredTimeForward(bool bInitFilteredTimeSkipped = true)
		{
			if (bInitFilteredTimeSkipped)
				oFilteredTimeSkipped = (MidiTime)0;
			if (!oTimeIter.NotEnd())
				return false;
			GoNonFiltMsg();
			while (oTimeIter.NotEnd() && !oMsgIter.NotEnd())
			{
				// Hidden deltas are added up, so GetFilteredDeltaTime gives the distance from the
				// last visible point. With a visible point at 0, a hidden one at 100 and a visible
				// one at 250, it gives 250.
				oFilteredTimeSkipped += oTimeIter.X().GetDeltaTime();
				TimeNext();
				if (oTimeIter.NotEnd())
					MsgToTop();
			}
			return oTimeIter.NotEnd();
		}
		//	If returns true on a non-filtered time, else no non-filtered time exists before
		public bool GoNonFilteredTimeBackward(bool bInitFilteredTimeSkipped = true)
		{
			if (bInitFilteredTimeSkipped)
				oFilteredTimeSkipped = (MidiTime)0;
			if (!oTimeIter.NotEnd())
				return false;
			GoNonFiltMsgBack();
			while (oTimeIter.NotEnd() && !oMsgIter.NotEnd())
			{
				oFilteredTimeSkipped += oTimeIter.X().GetDeltaTime();
				TimePrevious();
				if (oTimeIter.NotEnd())
					MsgToTop();
			}
			return oTimeIter.NotEnd();
		}

		public MidiTime GetLongestMessage()
		{
			return oTimeIter.GetLongestMessage();
		}
		public MidiTime GetLongestMessageInFilter()
		{
			MidiTime oLongestDuration = new MidiTime();
			MsgToTop();
			while (MsgNotEnd())
			{
				if (MsgX().GetDuration() > oLongestDuration)
					oLongestDuration = MsgX().GetDuration();
				MsgNext();
			}
			return oLongestDuration;
		}

		//		Filtered, other tracks on same time not found
		public bool IsMsgAtTime(MidiMsg msg)
		{
			MsgToTop();
			while (MsgNotEnd())
			{
				if (MsgX().Compare(msg))
					return true;
				MsgNext();
			}
			return false;
		}

		//		Filtered, other tracks on same time not found
		//		ucChannel:	Use 255 for All Channels
		//		iMsgPos:	In-Out pointer to MsgPos of find, -1 on not found
		public bool IsPitchAtTime(ref int iMsgPos, byte ucPitch, byte ucChannel)
		{
			MsgToTop();
			while (MsgNotEnd())
			{
				if (MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
				{
					//	Channel:	255 for all channels
					if (ucChannel == 255 || MsgX().GetChannel() == ucChannel)
					{
						MidiMsgNote pNote = (MidiMsgNote)MsgX();
						if (pNote.GetPitch() == ucPitch)
						{
							iMsgPos = MsgPos();
							return true;
						}
					}
				}
				MsgNext();
			}
			iMsgPos = -1;
			return false;
		}

		//	Can get the message at this time of a matching message pMatchThis
		//	Returns message at current time that matches pMatchThis else returns NULL
		public MidiMsg GetMessageThatMatches(MidiMsg pMatchThis)
		{
			oMsgIter.ChangeTimePoint(oTimeIter.X());
			MsgToTop();
			while (MsgNotEnd())
			{
				if (MsgX().Compare(pMatchThis))
					return MsgX();
				MsgNext();
			}
			return null;
		}
		public void DeleteCurrentMsgWithPointer(MidiMsg pMsg, bool bDeleteHole, 
				//	[out]
				ref MidiTime pSaveAmountTimeDeleted)
		{
			if (GetMessageThatMatches(pMsg) != null)
				DeleteCurrentMsg(bDeleteHole, ref pSaveAmountTimeDeleted);
		}

		//	Call DeleteCurrentMsgWithPointer() if testing by pointer otherwise call this
		//		pSaveAmountTimeDeleted		[OUT]
		public void DeleteCurrentMsg(bool bDeleteHole, 
				ref MidiTime pSaveAmountTimeDeleted)
		{
			MidiTime oCurrentTime, amtToShift;
			SongTimeIter oSaveTimeIter;
			SongMsgIter oSaveMsgIter;
			bool bLastOne = false;
			pSaveAmountTimeDeleted = (MidiTime)0;

			oCurrentTime = oTimeIter.GetCurrentTime();
			oSaveTimeIter = new SongTimeIter(oTimeIter, false);
			oSaveMsgIter = new SongMsgIter(oMsgIter);

			TimeNextFiltered();
			if (oTimeIter.NotEnd())
			{
				// The gap to the next visible point is the most that can be closed. A deleted note
				// caps it at the note's duration.
				amtToShift = oTimeIter.X().GetDeltaTime();
				//	If widen or shorten note to fit 
				if (oSaveMsgIter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
					if (((MidiMsgNote)oSaveMsgIter.MsgX()).GetDuration() < amtToShift)
						amtToShift = ((MidiMsgNote)oSaveMsgIter.MsgX()).GetDuration();
			}
			else
				amtToShift = (MidiTime)0;
			// The saved cursors are copied back into the existing iterator objects, so holders of
			// those objects see the restore.
			oTimeIter.SetTo(ref oSaveTimeIter);		//	[Dereferences to original, rather than changing own pointer
			oMsgIter.SetTo(oSaveMsgIter);			//		which upset client's set]
			oMsgIter.DeleteCurrentMsg();
			MsgToTop();
			if (!oMsgIter.NotEnd())
				bLastOne = true;

			//	If no more messages at this time, delete the time
			if (oMsgIter.IsEmpty())
				DeleteCurrentTime(LeaveHole.LEAVE_HOLE);	//	Will go to the next time

			// Time is closed only when the deleted message was the last visible one at its point.
			if (bDeleteHole && bLastOne && amtToShift > 0)
			{
				ShiftSongFiltered(oCurrentTime, (MidiTime)(-amtToShift.ticks), true);
				pSaveAmountTimeDeleted = amtToShift;
			}
			GoToClosestTime(oCurrentTime);

			EnsureOnNonFilteredTime(oTimeIter.GetSong(), this);
		}

		public void AddMessage(MidiMsg pMsg)
		{
			oMsgIter.GetTimePoint().AddMessage(pMsg);
			MsgToBottom();
		}

		public List<MidiMsgNote> AddMessageWithOldNoteSave(MidiMsg pMsg)
		{
			List<MidiMsgNote> pOldNotes = null;
			int iNumCloseNotes = 0;
			GetOldNotes(ref pOldNotes, 0, ref iNumCloseNotes);
			AddMessage(pMsg);
			return pOldNotes;
		}

		public void AppendMessage(MidiTime oDeltaTime, MidiMsg pMsg)
		{
			// A negative delta appends without a delta.
			if (oDeltaTime < 0)
			{
				AppendMessage(pMsg);
				return;
			}
			oTimeIter.AppendMessage(oDeltaTime, pMsg);
			MsgToTop();
		}

		public void AppendMessage(MidiMsg pMsg)
		{
			oTimeIter.AppendMessage(pMsg);
			MsgToTop();
		}

		//		oDeltaTime			Amount of time to make room for before the current time
		public void InsertMsgBefore(MidiTime oDeltaTime, MidiMsg pMsg)
		{
			SaveCurrentTimes(oTimeIter.GetSong(), this);
			// The current point and everything after it move by oDeltaTime, then the point at the
			// old time is created again to hold pMsg.
			MidiTime oTime = oTimeIter.GetCurrentTime();
			ShiftSongFiltered(oTime, oDeltaTime, false);
			oTimeIter.GoToOrMakeTime(oTime);

			oMsgIter.ChangeTimePoint(oTimeIter.X());
			oMsgIter.AddMessage(pMsg);
			RestoreCurrentTimes(oTimeIter.GetSong(), this);
		}

		public void PutMessageAtTime(MidiMsg pMsg, MidiTime oAtTime)
		{
			oTimeIter.GoToOrMakeTime(oAtTime);
			oMsgIter.ChangeTimePoint(oTimeIter.X());
			oMsgIter.AddMessage(pMsg);
			EnsureOnNonFilteredTime(GetSong(), this);
		}

		//		'amt' of MIDI ticks, positive/negative number, +/- 240ish
		public bool MoveMsgInTime(MidiTime oAmountTime, bool bDrag)
		{
			MidiTime oSaveCurrentTime;
			bool bStormPatch2010_01_23_delete_hole = false;

			SaveCurrentTimes(oTimeIter.pSong, this);
			oSaveCurrentTime = GetCurrentTime();
			if (!oTimeIter.NotEnd())
				return false;
			if (!oMsgIter.NotEnd())
				return false;
			// A move before time 0 is refused. A message at 100 moved by -150 returns false.
			if ((MidiTime)(-oAmountTime.ticks) > oSaveCurrentTime)
			{
				RestoreCurrentTimes(oTimeIter.pSong, this);
				return false;
			}
			if (bDrag)
			{
				ShiftSongFiltered(oTimeIter.GetCurrentTime(), oAmountTime, true);
				GoToClosestTimeAfter(oSaveCurrentTime + oAmountTime);
			}
			else
			{
				MidiMsg pMsg = oMsgIter.TakeMsg();
				if (oMsgIter.IsEmpty())
				{
					// Cursors on the point about to be removed are marked. After the message is
					// put at its new time, they are moved there instead of being left on a deleted
					// point.
					oTimeIter.MarkTimeItersAtTime(oSaveCurrentTime);	//	Mark all time iterators at time we are at
					DeleteCurrentTime(LeaveHole.LEAVE_HOLE);
					bStormPatch2010_01_23_delete_hole = true;
				}
				else
					GoNonFilteredTime();	//	It doesn't end up on this time like is normal. Fix it
				PutMessageAtTime(pMsg, oSaveCurrentTime + oAmountTime);
				if (bStormPatch2010_01_23_delete_hole)
				{
					oTimeIter.SetMark(false);							//	Turn off all marks
					SongTimeIter.ChangeTimeOfMarked(oSaveCurrentTime + oAmountTime);
				}
			}
			RestoreCurrentTimes(oTimeIter.pSong, this);
			return true;
		}

		public bool DoesMsgPassFilter()
		{
			if (viewFilter == null)
				return true;

			//	Filters off:
			//		1)	Filter off types
			MidiMsg pMsg = oMsgIter.MsgX();
			if (!viewFilter.IsTypeShown(pMsg.GetMIDIType(), pMsg.GetTypeDetail()))
				return false;

			//		2)	Filter off channels
			if (!viewFilter.IsChannelShown(pMsg.GetChannel()))
				return false;

			//		3)	Filter off tracks
			if (!viewFilter.IsTrackShown(pMsg.GetTrack()))
				return false;

			byte ucInstrument = pMsg.GetInstrument();
			// Instrument 255 is not checked against the instrument filter.
			if (ucInstrument != 255)
				//	Instrument is special
				if (!viewFilter.IsInstrumentShown(ucInstrument))
					return false;

			return true;
		}

		//		bRecordSpaceBeforeFirstNote:	True Yes, False No
		public void CopyBlock(MidiTime oStartTime, MidiTime oEndTime, ref Song pSongToFill, bool bRecordSpaceBeforeFirstNote = false)
		{
			if (oEndTime < oStartTime)
				return;

			//	Save these so we can put this song in its original condition
			SongTimeIter oSaveTimeIter = new SongTimeIter(oTimeIter, false);
			SongMsgIter oSaveMsgIter = new SongMsgIter(oMsgIter);
			ushort uMaxMidiTrackUsed = 0;

			GoToClosestTimeAfter(oStartTime);
			if (TimeNotEnd())
			{
				if (!bRecordSpaceBeforeFirstNote)
					oStartTime = oTimeIter.GetCurrentTime();
				Song pSong = new Song();
				SongIter pSongIter = new SongIter(pSong, null, this.oGlobalEdit);
				pSong.SetTicksPerQuarter(GetSong().GetTicksPerQuarter());
				while (TimeNotEnd() && oTimeIter.GetCurrentTime() <= oEndTime)
				{
					MsgToTop();
					while (MsgNotEnd())
					{
						pSongIter.PutMessageAtTime(MsgX().MakeCopy(), oTimeIter.GetCurrentTime() - oStartTime);
						if (MsgX().GetTrack() > uMaxMidiTrackUsed)
							uMaxMidiTrackUsed = MsgX().GetTrack();
						MsgNext();
					}
					TimeNextFiltered();
				}
				Instrument oDummy = new Instrument();		//	No specific instrument hightlighted
				// Tracks 0 to the highest used are marked active in the copy, including tracks
				// with no messages.
				for (ushort u = 0; u <= uMaxMidiTrackUsed; u++)
					pSong.NotifyTrackActivity(u, 255, oDummy);

				pSongToFill = pSong;
			}
			else
			{
				pSongToFill = new Song();
			}

			oTimeIter.SetTo(ref oSaveTimeIter);		//	[Dereferences to original, rather than changing own pointer
			oMsgIter.SetTo(oSaveMsgIter);			//		which upset client's set]
		}

		//		In song take out whats given in
		//		Returns the time taken out
		public MidiTime CutBlock(MidiTime oStartTime, MidiTime oEndTime, ref Song pSongToFill)
		{
			// The cut removes from oStartTime to the end of the copy's last note, not up to
			// oEndTime, but stops at the first point after oEndTime, which was not copied. The
			// copy starts at the first message at or after oStartTime; a range with no message
			// removes no time.
			MidiTime oCutEnd = oStartTime;
			if (oEndTime < oStartTime)
				return (MidiTime)0;

			//	Give the song to fill
			CopyBlock(oStartTime, oEndTime, ref pSongToFill);
			//	Then delete the time
			GoToClosestTimeAfter(oStartTime);
			if (TimeNotEnd() && GetCurrentTime() <= oEndTime)
			{
				oCutEnd = GetCurrentTime() + pSongToFill.GetSongLengthWithLastNote();
				GoToClosestTimeAfter(oEndTime + 1);
				if (TimeNotEnd() && GetCurrentTime() < oCutEnd)
					oCutEnd = GetCurrentTime();
				DeleteTimeRange(oStartTime, oCutEnd, LeaveHole.DELETE_HOLE);
			}
			return oCutEnd - oStartTime;
		}

		//		In song clear whats given to the time, leaving the hole
		//		pUndoSongToFill:	Filled with what was cleared
		public void ClearBlock(MidiTime oStartTime, MidiTime oEndTime, ref Song pUndoSongToFill)
		{
			if (oEndTime < oStartTime)
				return;

			//	Give the song to fill, music routines want "oEndTime" to include the last tick
			//	Block copy may say block is from 0 to 240, Highlight shows 0-239
			oEndTime += 1;
			CopyBlock(oStartTime, oEndTime, ref pUndoSongToFill,true);

			//	Then delete the time, what was copied and no later point (undo gives back only the copy)
			if (pUndoSongToFill != null)
				DeleteTimeRange(oStartTime, oEndTime + 1, LeaveHole.LEAVE_HOLE);
		}

		//		oAtTime:				Dest Song time gets drop at
		//		eMethod:				MIX, OVERWRITE or INSERT
		//		pPasteSong:				Song to paste, the clipboard when null
		public void PasteBlock(MidiTime oAtTime, PasteMethod eMethod,
				TrackAssignMethod eTrackAssignMethod,
				Instrument oPlacementInstrument, byte ucPlacementChannel, ushort uPlacementTrack,
				Song pPasteSong = null)
		{
			if (pPasteSong == null)
			{
				pPasteSong = oGlobalEdit.GetClipboard();
			}

			if (pPasteSong == null)
			{
				return;
			}
			// The paste song's tick rate is set to this song's tick rate before its times are
			// used.
			if (pPasteSong.GetTicksPerQuarter() != GetSong().GetTicksPerQuarter())
			{
				pPasteSong.SetTicksPerQuarter(GetSong().GetTicksPerQuarter());
			}

			MidiMsg pMsg;
			SongIter pPasteSongIter = new SongIter(pPasteSong, null, this.oGlobalEdit);

			SaveCurrentTimes(oTimeIter.GetSong(), this);

			//	Put the paste song in
			SongIter pOriginalSongIter = this;
			// A separate cursor keeps the insert shift and overwrite delete off this cursor's
			// filter.
			if (eTrackAssignMethod == TrackAssignMethod.ASSIGN_TRACK_BY_CHANNEL_AND_INSTRUMENT)
			{
				//	This is for the arranger track. Don't want to put all the notes in one track
				pOriginalSongIter = new SongIter(GetSong(), null, this.oGlobalEdit);
			}

			if (eMethod == PasteMethod.INSERT)
			{
				//	pasted overlaps current ending, create that space
				pOriginalSongIter.oTimeIter.GoToClosestTimeAfter(oAtTime);
				pOriginalSongIter.GoNonFilteredTime();
				// Space is made only when something lies at or after oAtTime. Pasting past the end
				// shifts nothing.
				if (pOriginalSongIter.oTimeIter.NotEnd() && pOriginalSongIter.oTimeIter.GetCurrentTime().ticks >= oAtTime.ticks)
				{
					MidiTime oAmtToShift = pPasteSong.GetSongLengthWithLastNote();

					pOriginalSongIter.ShiftSongFiltered(oAtTime, oAmtToShift);
				}
			}
			else if (eMethod == PasteMethod.OVERWRITE)
				pOriginalSongIter.DeleteTimeRange(oAtTime, oAtTime + pPasteSong.GetSongLengthWithLastNote(), LeaveHole.LEAVE_HOLE);

			TimeToTop();
			pPasteSongIter.TimeToTop();	//	Do whole song, filter off messages doesn't effect song level events
			while (pPasteSongIter.TimeNotEnd())
			{
				// Paste song times are relative to its start, so each one is offset by oAtTime.
				oTimeIter.GoToOrMakeTime(oAtTime + pPasteSongIter.GetCurrentTime());
				oMsgIter.ChangeTimePoint(oTimeIter.X());

				pPasteSongIter.MsgToTop();
				while (pPasteSongIter.MsgNotEnd())
				{
					pMsg = pPasteSongIter.MsgX().MakeCopy();

					if (eTrackAssignMethod == TrackAssignMethod.FORCE_TRACK_CHANNEL_INSTRUMENT)
					{
						if (pMsg.GetMIDIType() != MidiMsg.MidiMsgType.MIDIMSG_TEXT)	//	Text messages fire off events for tracks 0-15. Leave it on track 0
							pMsg.SetChannel(ucPlacementChannel);
						pMsg.SetTrack(uPlacementTrack);
						if (pMsg.GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
						{
							((MidiMsgNote)pMsg).SetInstrument(ref oPlacementInstrument);
						}
					}
					else if (eTrackAssignMethod == TrackAssignMethod.ASSIGN_TRACK_BY_CHANNEL_AND_INSTRUMENT)
					{
						pMsg.SetTrack((ushort)oTimeIter.GetSong().GetClosestTrack(pMsg.GetChannel(), pMsg.GetInstrument()));
					}

					oTimeIter.GetSong().NotifyTrackActivity(pMsg.GetTrack(), pMsg.GetChannel(), new Instrument(pMsg.GetInstrument()));

					//	Done for every track assign method
					oTimeIter.GetSong().SetInstrumentDefault(pMsg.GetTrack(), new Instrument(pMsg.GetInstrument()));
					oMsgIter.AddMessage(pMsg);
					pPasteSongIter.MsgNext();
				}
				pPasteSongIter.TimeNext();
			}

			//	In case additional tracks got uncovered during the paste
			oTimeIter.GetSong().RefreshClosestTrackInfo();

			GoToClosestTime(oAtTime);
			RestoreCurrentTimes(oTimeIter.pSong, this);
		}

		public void InsertSpace(MidiTime oAtTime, MidiTime oAmountTime)
		{
			ShiftSongFiltered(oAtTime, oAmountTime);
		}
		public void DeleteRange(MidiTime oAtTime, MidiTime oAmountTime)
		{
			// The range is inclusive of oAtTime + oAmountTime - 1. Deleting 240 ticks at 480
			// clears 480..719, then pulls the rest in by 240.
			SaveCurrentTimes(oTimeIter.GetSong(), this);

			//	1) Delete the time
			DeleteTimeRange(oAtTime, oAtTime + oAmountTime, LeaveHole.LEAVE_HOLE);
			//	2) Then fix the rest of the song so the end is too.
			ShiftSongFiltered(oAtTime, (MidiTime)(-oAmountTime.ticks), false);

			RestoreCurrentTimes(oTimeIter.GetSong(), this);
			GoToClosestTime(oAtTime);
		}

		//		Shrink or enlarge a group of notes
		//		oStartTime:				Time iter to start at
		//		oEndTime:				Time iter to stop at
		//		oNewLength:				New length after enlarged/shrunk
		//		bShrinkExpandRestOfSong:Whether to move the rest of the song with the selection
		public void FitToTime(MidiTime oStartTime, MidiTime oEndTime, MidiTime oNewLength, bool bShrinkExpandRestOfSong)
		{
			double dTimeRatio;
			MidiTime oHighlightLength = new MidiTime(0);

			double dTimeResize;
			MidiTime oTimeShiftAfterResize = new MidiTime();
			long lTicksToAdd = 0;

			MidiMsg pMsg;
			SaveCurrentTimes(oTimeIter.GetSong(), this);

			// The old length runs to the end of the longest visible message at the last point in
			// the range, not past the range's end by that message's length.
			oHighlightLength = oEndTime - oStartTime;	//	The old length before it gets expanded/shrunk
			GoToClosestTimeBefore(oEndTime);
			if (oTimeIter.NotEnd() && oTimeIter.GetCurrentTime() >= oStartTime)	//	If there are current messages
				oHighlightLength = oTimeIter.GetCurrentTime() - oStartTime + GetLongestMessageInFilter();	//	Up to the end of the last point's longest note

			// When bShrinkExpandRestOfSong is set and the block grows, the rest of the song is
			// first pushed out past oEndTime to make room.
			if (oNewLength != oHighlightLength)
			{
				//	Make room
				if (bShrinkExpandRestOfSong == true)
					if (oNewLength > oHighlightLength)
						ShiftSongFiltered(oEndTime + 1, oNewLength - oHighlightLength, false);

				// Ratio of new length to old. An old length of 480 stretched to 720 gives 1.5, so
				// a delta of 100 becomes 150.
				dTimeRatio = (int)oNewLength / (double)(int)oHighlightLength;
				dTimeResize = 0.0;

				GoToClosestTimeAfter(oStartTime);

				//		The first time keeps its position
				bool bSkipDelta = true;
				while ((TimeNotEnd() && oTimeIter.GetCurrentTime() <= oEndTime))
				{
					if (bSkipDelta == false)
					{
						//	Keep the fractions so rounding errors don't add up
						double dAdjustTime = (GetFilteredDeltaTime().ticks * dTimeRatio);

						lTicksToAdd = (long)dAdjustTime;
						dTimeResize += dAdjustTime - lTicksToAdd;

						if (dTimeResize > 0.5)
						{
							lTicksToAdd++;
							dTimeResize--;
						}
					}

					MsgToTop();
					while (MsgNotEnd())
					{
						pMsg = MsgX();
						if (pMsg.GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
						{
							MidiMsgNote pNote = (MidiMsgNote)pMsg;
							// Durations are rounded to the nearest tick and never go below 1.
							// Duration 1 at ratio 0.25 gives 0.75, truncates to 0, and is raised
							// to 1.
							MidiTime oNewNoteDuration = (MidiTime)(int)((pNote.GetDuration().ticks * dTimeRatio) + .5);
							if (oNewNoteDuration.ticks == 0)
								oNewNoteDuration = (MidiTime)1;
							pNote.ChangeDuration(oNewNoteDuration);
						}
						MsgNext();
					}

					//	Move past the time that was just converted
					if (bSkipDelta)
					{
						TimeNextFiltered();
						bSkipDelta = false;
					}
					else
					{
						MidiTime oWhereAtNow = oTimeIter.GetCurrentTime();
						// Difference between the scaled delta and the current filtered delta.
						// Shifting from here moves this point and every later one by that
						// difference.
						MidiTime oAmt = (MidiTime)(int)(lTicksToAdd - GetFilteredDeltaTime().ticks);

						//	Wait till we actually move notes
						if (oAmt.ticks != 0)
						{
							oTimeShiftAfterResize.ticks += oAmt.ticks;
							ShiftSongFiltered(oTimeIter.GetCurrentTime(), oAmt, false);
						}
						GoToClosestTimeAfter(oWhereAtNow + oAmt);
						TimeNextFiltered();

						// The end of the block moves with the shifted points, so the loop still
						// stops on the last point of the block.
						oEndTime += oAmt;						//	End moves along with the shifted notes
					}
				}

				//	Undo the shift of the rest of the song by what the resize moved
				if (oNewLength > oHighlightLength)
					ShiftSongFiltered(oStartTime + oNewLength + 1, (MidiTime)(-oTimeShiftAfterResize.ticks), false);
				else if (oNewLength < oHighlightLength)
				{
					// The rest of the song is moved back by the amount the per-point shifts
					// already dragged it. When shrinking with bShrinkExpandRestOfSong, the song is
					// also pulled in by the lost length.
					if (bShrinkExpandRestOfSong == true)
						ShiftSongFiltered(oStartTime + oNewLength + 1, oNewLength - oHighlightLength - oTimeShiftAfterResize, false);
					else
						ShiftSongFiltered(oStartTime + oNewLength + 1, (MidiTime)(-oTimeShiftAfterResize.ticks), false);
				}

				GoToClosestTimeAfter(oStartTime);
			}
			RestoreCurrentTimes(oTimeIter.GetSong(), this);
		}//	FitToTime()

		//		oStartTime:				Time iter to start at
		//		oEndTime:				Time iter to stop at
		//		lTicksResolution:		Grid size in ticks
		//		bAlignNoteStarts:		Whether to fit note starts to the pattern
		//		bAlignNoteDurations:	Whether to fit note lengths to the pattern
		//		bDontAlignPastPrevious:	Doesn't let a note get moved past the time before it
		//		bDontAlignPastNext:		Always cut a note that lasts into the next time
		//		bFavorExtendingNotes:	Round any leftover duration up
		public void AlignBlock(MidiTime oStartTime, MidiTime oEndTime,
				long lTicksResolution, bool bAlignNoteStarts, bool bAlignNoteDurations,
				bool bDontAlignPastPrevious = true, bool bDontAlignPastNext = false,
				bool bFavorExtendingNotes = false)
		{
			long lTicksRemainder;
			MidiTime oDesired;
			List<PastNote> pPastNotes = new List<PastNote>();
			MidiTime oTotalTicksResize = new MidiTime();
			//	Adjust the starts
			if (bAlignNoteStarts == true)
			{
				GoToClosestTimeAfter(oStartTime);
				//	The end is a time before the shifts, so a point moved past it is still in the range
				while (TimeNotEnd() && oTimeIter.GetCurrentTime() - oTotalTicksResize <= oEndTime)
				{
					//	The time the point had before the earlier points' shifts moved it
					oDesired = oTimeIter.GetCurrentTime() - oTotalTicksResize;
					// Rounds to the nearest grid line, and exactly halfway rounds down. With a
					// resolution of 120, time 250 goes to 240, 310 goes to 360, and 300 goes to
					// 240. lTicksResolution must not be zero.
					lTicksRemainder = oDesired.ticks % lTicksResolution;
					oDesired = (MidiTime)(int)(oDesired.ticks - lTicksRemainder);
					if (lTicksRemainder > (lTicksResolution / 2))
						oDesired.ticks += (int)lTicksResolution;
					if (GetCurrentTime() != oDesired)
					{
						MidiTime oShift = oDesired - GetCurrentTime();
						// A move to the left is allowed only while it is shorter than the gap to
						// the previous point. With a delta of 30, a move of -40 is skipped unless
						// bDontAlignPastPrevious is false. Moves to the right always pass.
						if (oTimeIter.X().GetDeltaTime() > (MidiTime)(-oShift.ticks) || !bDontAlignPastPrevious)
						{
							ShiftSongFiltered(GetCurrentTime(), oShift);
							GoToClosestTimeAfter(oDesired);
							oTotalTicksResize += oShift;
						}
					}
					TimeNextFiltered();
				}
			}

			//	Adjust the durations
			if (bAlignNoteDurations == true)
			{
				GoToClosestTimeAfter(oStartTime);
				while (TimeNotEnd() && oTimeIter.GetCurrentTime() <= oEndTime + oTotalTicksResize)
				{
					MsgToTop();
					while (MsgNotEnd())
					{
						if (oMsgIter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
						{
							MidiMsgNote pNote = (MidiMsgNote)oMsgIter.MsgX();
							oDesired = pNote.GetDuration();
							lTicksRemainder = oDesired.ticks % lTicksResolution;
							oDesired.ticks = (int)(oDesired.ticks - lTicksRemainder);
							// Durations snap to the grid and are never left at 0. With 120 ticks,
							// 130 becomes 120, 190 becomes 240 and 50 becomes 120. With
							// bFavorExtendingNotes, 130 becomes 240.
							if (lTicksRemainder > (lTicksResolution / 2) || oDesired.ticks == 0 || (bFavorExtendingNotes && lTicksRemainder > 0))
								oDesired.ticks += (int)lTicksResolution;
							pNote.ChangeDuration(oDesired);
						}
						MsgNext();
					}
					MsgToTop();
					while (MsgNotEnd())
					{
						if (oMsgIter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
						{
							MidiMsgNote pNote = (MidiMsgNote)oMsgIter.MsgX();
							pPastNotes.Add(new PastNote());
							pPastNotes[pPastNotes.Count - 1].pNote = pNote;
							pPastNotes[pPastNotes.Count - 1].oDuration = pNote.GetDuration();
						}
						MsgNext();
					}

					TimeNextFiltered();

					if (oTimeIter.NotEnd())
						for (int i = 0; i < pPastNotes.Count; i++)
						{
							// pPastNotes holds the notes still sounding from earlier points, each
							// with its remaining length. A note whose remaining length fits inside
							// the gap to this point has ended and is dropped.
							if (pPastNotes[i].oDuration <= GetFilteredDeltaTime())
							{
								pPastNotes.RemoveAt(i);
								i--;
							}
							else
							{
								//	Snip a note when the next same pitch on the same channel starts before it ends
								int iNotUsed = 0;	//	We don't need the position, only whether the pitch is there
								if (bDontAlignPastNext || IsPitchAtTime(ref iNotUsed, pPastNotes[i].pNote.GetPitch(), pPastNotes[i].pNote.GetChannel()))
								{
									// The note is cut so it ends where this point starts. A note
									// of 240 with 240 remaining, reaching a point 100 later,
									// becomes 240 - (240 - 100) = 100.
									pPastNotes[i].pNote.ChangeDuration((MidiTime)(pPastNotes[i].pNote.GetDuration().ticks - (pPastNotes[i].oDuration.ticks - GetFilteredDeltaTime().ticks)));
									pPastNotes.RemoveAt(i);
									i--;
								}
								else
									pPastNotes[i].oDuration -= GetFilteredDeltaTime();
							}
						}
				}
			}
		}//	AlignBlock()

		public void ReplaceNotes(List<MidiMsgNote> pNewNotes)
		{
			int iIndex = 0;

			MsgToTop();
			while (MsgNotEnd())
			{
				if (MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
				{
					oMsgIter.DeleteCurrentMsg();
				}
				MsgNext();
			}

			iIndex = 0;
			// Each new note is added, then removed from pNewNotes, so the list is empty
			// afterwards.
			while (iIndex < pNewNotes.Count)
			{
				AddMessage(pNewNotes[iIndex]);
				pNewNotes.RemoveAt(iIndex);
				iIndex--;
				iIndex++;
			}
		}

		//		Change the pitch of the notes at the pitch for a block of notes
		//		oStartTime:				Time iter to start at
		//		oEndTime:				Time iter to stop at
		//		origPitch:				Pitch to change
		//		newPitch;				Pitch to change to
		public void ChangePitchThroughout(MidiTime oStartTime, MidiTime oEndTime, byte origPitch, byte newPitch)
		{
			GoToClosestTimeAfter(oStartTime);
			while (TimeNotEnd() && oTimeIter.GetCurrentTime() <= oEndTime)
			{
				MsgToTop();
				while (MsgNotEnd())
				{
					if (MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
					{
						MidiMsgNote pNote = (MidiMsgNote)MsgX();
						if (pNote.GetPitch() == origPitch)
							pNote.ChangePitch(newPitch);
					}
					MsgNext();
				}
				TimeNextFiltered();
			}
		}

		//		Transpose the pitch for a block of notes
		public void TransposeBlock(MidiTime oStartTime, MidiTime oEndTime, int iHalfStepAdjust)
		{
			GoToClosestTimeAfter(oStartTime);
			while (TimeNotEnd() && oTimeIter.GetCurrentTime() <= oEndTime)
			{
				MsgToTop();
				while (MsgNotEnd())
				{
					MidiMsg pMsg = MsgX();
					if (pMsg.GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
					{
						MidiMsgNote pNote = (MidiMsgNote)pMsg;
						byte ucNewPitch;
						// The new pitch is clamped to 0..127. Pitch 120 raised 12 gives 127.
						if ((pNote.GetPitch() + iHalfStepAdjust) < 0)
							ucNewPitch = 0;
						else
							ucNewPitch = (byte)(pNote.GetPitch() + iHalfStepAdjust);
						if (ucNewPitch > 127)
							ucNewPitch = 127;
						pNote.ChangePitch(ucNewPitch);
					}
					MsgNext();
				}
				TimeNextFiltered();
			}
		}

		//		Change velocity, instrument and channel of the notes in a block
		//		ucNewVelocity:		255 for no affect
		//		ucCresendo:			Velocity at the end of the block, 255 for none
		//		bVelocityByPercent:	Velocities are percents of the note's own velocity
		public void SelectionChangeProperties(MidiTime oStartTime, MidiTime oEndTime,
				bool bVelocityByPercent, byte ucNewVelocity, byte ucCresendo, Instrument oNewInstrument,
				byte ucNewChannel)
		{
			MidiMsg pMsg;
			MidiMsgNote pNote;
			MidiTime oMaxRange;
			double dCresendoDelta;
			int iNewVelocity;
			double dCresendoPerTick = 0.0;

			if (ucNewVelocity != 255 && ucCresendo != 255)
			{
				// Crescendo slope per tick. Going from 60 to 100 over 480 ticks, a note 240 ticks
				// in gets 80. With percent mode, 80% of a velocity of 90 gives 72. A zero range or
				// equal ends turn the crescendo off.
				oMaxRange = oEndTime - oStartTime;
				dCresendoDelta = ucCresendo - ucNewVelocity;
				if (oMaxRange == 0 || dCresendoDelta == 0.0)
					ucCresendo = 255;
				else
					dCresendoPerTick = dCresendoDelta / (int)oMaxRange;
			}

			GoToClosestTimeAfter(oStartTime);
			while (TimeNotEnd() && oTimeIter.GetCurrentTime() <= oEndTime)
			{
				MsgToTop();
				while (MsgNotEnd())
				{
					pMsg = MsgX();
					if (pMsg.GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
					{
						pNote = (MidiMsgNote)pMsg;

						//		Velocity
						if (ucNewVelocity != 255)
						{
							if (ucCresendo != 255)
							{
								if (bVelocityByPercent)
								{
									int percent_at_pos = (int)(ucNewVelocity + (((int)oTimeIter.GetCurrentTime()) - ((int)oStartTime)) * dCresendoPerTick);
									iNewVelocity = (pNote.GetVelocity() * percent_at_pos) / 100;
								}
								else
									iNewVelocity = (int)(ucNewVelocity + (((int)oTimeIter.GetCurrentTime()) - ((int)oStartTime)) * dCresendoPerTick);
							}
							else
							{
								// In percent mode, a velocity of 90 at 50 gives 45.
								if (bVelocityByPercent)
									iNewVelocity = (pNote.GetVelocity() * ucNewVelocity) / 100;
								else
									iNewVelocity = ucNewVelocity;
							}
							//	Check bounds
							if (iNewVelocity < 1)
								iNewVelocity = 1;
							// Velocities are clamped to 1..127, so a note is never set to velocity
							// 0.
							if (iNewVelocity > 127)
								iNewVelocity = 127;
							pNote.ChangeVelocity((byte)iNewVelocity);
						}

						//		Instrument
						if (oNewInstrument.instrument != 255)
						{
							pNote.ChangeInstrument(oNewInstrument.instrument);
							pNote.ChangeBankSelect(oNewInstrument.GetBank());
						}

						//		Channel
						if (ucNewChannel != 255)
							pNote.SetChannel(ucNewChannel);
					}
					MsgNext();
				}	//	while (MsgNotEnd())
				TimeNextFiltered();
			}	//	while (TimeNotEnd() && oTimeIter.GetCurrentTime() <= oEndTime)
		}	//	SelectionChangeProperties()

		//	Step through the chord patterns on the current note
		//		iDirection:				-1 goes one down -- 1 goes one up
		public List<MidiMsgNote> ChordIter(int iDirection, Chords oGlChords)
		{
			MidiMsg pMsg = null;
			bool[] ucaPitches = new bool[128];
			int iChordIndex, iNumOldNotes = 0;
			ViewFilter pSaveFilter;
			MidiMsgNote pBasisNote;
			List<MidiMsgNote> pOldNotes = null;

			//	Executes except on last note
			if (MsgNotEnd())
			{
				pMsg = MsgX();
				if (pMsg.GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
				{
					pBasisNote = (MidiMsgNote)pMsg.MakeCopy();

					//	Setup for grabbing messages at the basis note's time
					pSaveFilter = viewFilter;
					// Undo replaces every note the caller's filter shows, so those are the ones kept
					GetOldNotes(ref pOldNotes, 0, ref iNumOldNotes);
					// A temporary filter limits the cursor to notes on the basis note's track,
					// channel and instrument. The saved filter is restored on every return path
					// inside this branch.
					viewFilter = new ViewFilter();
					viewFilter.SetAllTracks(false);
					viewFilter.SetTrackShown(pBasisNote.GetTrack(), true);
					viewFilter.SetAllChannels(false);
					viewFilter.SetChannelShown(pBasisNote.GetChannel(), true);
					viewFilter.SetAllInstruments(false);
					viewFilter.SetInstrumentShown(pBasisNote.GetInstrument(), true);
					viewFilter.SetShowOnlyType(MidiMsg.MidiMsgType.MIDIMSG_NOTE);


					//	Part 1)		Get the notes we know about that are already on
					ucaPitches[pBasisNote.GetPitch()] = true;
					List<MidiMsgNote> pChordNotes = null;
					GetOldNotes(ref pChordNotes, pBasisNote.GetPitch(),  ref iNumOldNotes,  /*out*/ ucaPitches);

					//	Part 2)		Match a new chord pattern with the notes already on if possible
					iChordIndex = MatchChordPattern(pBasisNote, ucaPitches, oGlChords);
					if (iChordIndex == -1)
					{
						//	Part 3A)	If no new pattern possible and there are >=3 notes already on (this one and
						//					what was there) then the route is to do nothing and return with an error
						if (iNumOldNotes >= 3)
						{
							viewFilter = pSaveFilter;
							return null;
						}
					}

					//	Part 3B)	There are less then three overlapping notes. Do the chord thing, even
					//					if no changes, or no match, because the basis still gets added etc.
					//	3B.1)	Get rid of the current note
					MsgToTop();
					while (MsgNotEnd())
					{
						if (((MidiMsgNote)MsgX()).GetPitch() == pBasisNote.GetPitch())
						{
							oMsgIter.DeleteCurrentMsg();
							break;		//	Just do one time
						}
						MsgNext();
					}

					//	3B.2)	Take out the old chordpattern so we can add a new one
					if (iChordIndex != -1)
					{
						TakeOutChordPattern(pBasisNote.GetPitch(), iChordIndex, oGlChords);

						//	iDirection should be -1 or 1
						iChordIndex += iDirection;
						// Pattern indexes wrap around. With 5 patterns, going up from 4 gives 0,
						// and going down from 0 gives 4.
						if (iChordIndex < 0)													//	-1 -> numChords-1
							iChordIndex = oGlChords.GetNumChordPatterns() - 1;
						else if (iChordIndex > oGlChords.GetNumChordPatterns() - 1)				//	numChords -> 0
							iChordIndex = 0;
					}
					else
					{
						//	Wasn't in the list, so start at the first or last pattern
						if (iDirection == -1)
							iChordIndex = oGlChords.GetNumChordPatterns() - 1;
						else
							iChordIndex = 0;
					}
					//	3B.3)	Put the chord pattern on the basis note
					PutChordPattern(pBasisNote, iChordIndex, oGlChords);

					//	3B.X)	Seek to the basis note
					MsgToTop();
					while (MsgNotEnd())
					{
						if (((MidiMsgNote)MsgX()).GetPitch() == pBasisNote.GetPitch())
							break;
						MsgNext();
					}
					if (!MsgNotEnd())			//	In case basis note was stripped off
						MsgToTop();

					//	3B.4)	Get the viewFilter back
					viewFilter = pSaveFilter;
				}
			}
			return pOldNotes;
		}

		//	Add a note at an offset from the current note
		//		iNewNoteOffset:			Distance from old note in halfsteps
		public List<MidiMsgNote> ChordAnchor(int iNewNoteOffset)
		{
			MidiMsg pMsg;
			MidiMsgNote pBasisNote;
			List<MidiMsgNote> pOldNotes = null;

			//	Executes except on last note
			if (MsgNotEnd())
			{
				pMsg = MsgX();
				if (pMsg.GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
				{
					pBasisNote = (MidiMsgNote)pMsg;
					int iNumCloseNotes = 0;
					GetOldNotes(ref pOldNotes, 0, ref iNumCloseNotes);

					if (pBasisNote.GetPitch() + iNewNoteOffset >= 0 && pBasisNote.GetPitch() + iNewNoteOffset <= 127)
						AddMessage(
						new MidiMsgNote(pBasisNote.GetChannel(),
						pBasisNote.GetTrack(),
						(byte)(pBasisNote.GetPitch() + iNewNoteOffset),
						pBasisNote.GetDuration(),
						pBasisNote.GetVelocity(),
						pBasisNote.GetBankSelect(),
						pBasisNote.GetInstrument(),
						pBasisNote.GetNoteOffVelocity(),
						MidiMsgNote.AccidentalType.AT_DEFAULT));
					MsgToTop();
					while (MsgNotEnd())
					{
						if (MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
							if (((MidiMsgNote)MsgX()).GetPitch() == pBasisNote.GetPitch())
								break;
						MsgNext();
					}
					if (!MsgNotEnd())			//	In case basis note was stripped off
						MsgToTop();
				}
			}
			return pOldNotes;
		}

		//	Move the lowest note of the chord an octave up
		public List<MidiMsgNote> ChordInvertUp()
		{
			MidiMsg pMsg;
			MidiMsgNote pBasisNote;
			List<MidiMsgNote> pOldNotes = null;

			//	Executes except on last note
			if (MsgNotEnd())
			{
				pMsg = MsgX();
				if (pMsg.GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
				{
					pBasisNote = (MidiMsgNote)pMsg.MakeCopy();
					int iNumCloseNotes = 0, iMsgPos = -1;
					GetOldNotes(ref pOldNotes, 0, ref iNumCloseNotes);

					// The search starts above any MIDI pitch, so the lowest note found always
					// replaces it. The note of that pitch on the selected note's channel is raised 12.
					byte ucLowestPitch = 255;
					foreach (MidiMsgNote pNextNote in pOldNotes)
						ucLowestPitch = Math.Min(pNextNote.GetPitch(), ucLowestPitch);

					pBasisNote.ChangePitch(ucLowestPitch);
					if (ucLowestPitch <= 115 && IsPitchAtTime(ref iMsgPos, ucLowestPitch, pBasisNote.GetChannel()))
						((MidiMsgNote)MsgX()).ChangePitch((byte)(pBasisNote.GetPitch() + 12));
				}
			}
			return pOldNotes;
		}

		//	Move the highest note of the chord an octave down
		public List<MidiMsgNote> ChordInvertDown()
		{
			MidiMsg pMsg;
			MidiMsgNote pBasisNote;
			List<MidiMsgNote> pOldNotes = null;

			//	Executes except on last note
			if (MsgNotEnd())
			{
				pMsg = MsgX();
				if (pMsg.GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
				{
					pBasisNote = (MidiMsgNote)pMsg.MakeCopy();
					int iNumCloseNotes = 0, iMsgPos = -1;
					GetOldNotes(ref pOldNotes, 0, ref iNumCloseNotes);

					// The search starts at 0, so the highest note found replaces it. The note of
					// that pitch on the selected note's channel is lowered 12.
					byte ucHighPitch = 0;
					foreach (MidiMsgNote pNextNote in pOldNotes)
						ucHighPitch = Math.Max(pNextNote.GetPitch(), ucHighPitch);

					pBasisNote.ChangePitch(ucHighPitch);
					if (ucHighPitch >= 12 && IsPitchAtTime(ref iMsgPos, ucHighPitch, pBasisNote.GetChannel()))
						((MidiMsgNote)MsgX()).ChangePitch((byte)(pBasisNote.GetPitch() - 12));
				}
			}
			return pOldNotes;
		}

		//		stopAtTime:	Only notes before this time are looked at
		public void GetPitchRange(out byte ucLowPitch, out byte ucHighPitch, MidiTime stopAtTime)
		{
			// With no visible notes before stopAtTime, the result stays at low 127 and high 0. The
			// cursor is left at the end of the scanned range.
			ucLowPitch = 127;
			ucHighPitch = 0;
			TimeToTop();
			while (TimeNotEnd() && GetCurrentTime() < stopAtTime)
			{
				MsgToTop();
				while (MsgNotEnd())
				{
					if (MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
					{
						MidiMsgNote pNote = (MidiMsgNote)MsgX();
						ucLowPitch = Math.Min(ucLowPitch, pNote.GetPitch());
						ucHighPitch = Math.Max(ucHighPitch, pNote.GetPitch());
					}
					MsgNext();
				}
				TimeNext();
			}
		}
	}
}
