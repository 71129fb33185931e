/*
 * Edits the MIDI note messages of a song in either a piano-roll or a staff drawing, turning
 * pointer positions and keyboard commands into edits. Note edits are issued as command objects to
 * cmmdProcessor rather than applied to the song directly. The selection iterator oSelectIter,
 * restricted to note messages, is the shared cursor. Most edit methods first check that it sits on
 * a note, then read that note, execute a command against the iterator, and refresh scrolling and
 * the duration controls through EnsureSelectIsShown and NoteDurationChanged. Pitch steps go
 * through MovePitchInKey. Playback of an edited note either starts at once through PlayRangeFunc
 * or is deferred by a one-shot DispatcherTimer.
 */
using JalreLin;
using RenroRel.MCommand;
using RenroRel.MSong;
using RenroRel.TrackDraw;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;

namespace RenroRel.UI
{
	public class NoteSubWindow : SubWindow
	{
		/// <summary>
		/// The numeric values are cast straight to ViewOptions.TrackType in SetTrackType, so the
		/// member order here has to match that enum.
		/// </summary>
		public enum NoteTrackType
		{
			PIANO_ROLL_VIEW,
			STAFF_VIEW
		}
		/// <summary>
		/// Holds the last type passed to SetTrackType. OpenViewSettings compares it with the
		/// dialog's choice to decide whether the drawer must be rebuilt.
		/// </summary>
		private NoteSubWindow.NoteTrackType trackType;
		/// <summary>
		/// Its Tick handler stops the timer after one run, so it behaves as a restartable one-shot
		/// delay and not as a repeating clock.
		/// </summary>
		private DispatcherTimer hesPlayTimer = new DispatcherTimer();
		/// <summary>
		/// Duration in ticks of the note hesPlayTick will play. It is overwritten on each
		/// SetHesitatePlayTimer call, and a value of 0 or less suppresses playback.
		/// </summary>
		private int iHesitatePlayNoteDuration;
		/// <summary>
		/// Read once at construction and later used as milliseconds for the timer interval, so a
		/// setting change made afterwards does not reach an existing window.
		/// </summary>
		private int iHesitatePlayWait = GlobalSettings.GetIntSetting("HesitationBeforePlay");
		public NoteSubWindow(Song theSong, ViewFilter viewFilt, NoteSubWindow.NoteTrackType eTrackType, CommandProcessor theCmmdProcessor, RenroRel.MSong.Chords chrds, SubWindow.NewNoteDuration newNoteDurFunc, SubWindow.GetNoteDuration gnd, SubWindow.UpdateVerticalScroll updateVertScrollFunc, SubWindow.ChgTimePosForAll chgTimePosForAll, SubWindow.SetPitchGuideText setPitchGuideText, SubWindow.GetSnapResolution getSnapRes, SubWindow.SetSnapResolution setSnapRes, SubWindow.PlayRange plyRange, SubWindow.PopupMenu popup, SubWindow.AddWaveToCache awtc, GlobalEdit glEdit, double dHeightPercentOfTotal = 0.0, SubWindow masterSubWin = null) : base(theSong, viewFilt, theCmmdProcessor, chrds, newNoteDurFunc, gnd, updateVertScrollFunc, chgTimePosForAll, setPitchGuideText, getSnapRes, setSnapRes, plyRange, popup, awtc, glEdit, dHeightPercentOfTotal, masterSubWin)
		{
			// SetTrackType creates drawTrack, and ResetViewFilter then calls
			// drawTrack.SetViewOptions, so this order must be kept.
			this.SetTrackType(eTrackType);
			this.ResetViewFilter();
			this.hesPlayTimer.Tick += new EventHandler(this.hesPlayTick);
		}
		/// <summary>
		/// Returns false, changing nothing, when the release Y does not map to a pitch. Otherwise
		/// it replaces the selected note's pitch with the one under the pointer.
		/// </summary>
		public override bool MouseChangeItemInY(MouseEvent me)
		{
			int iPitch = 0;
			if (this.drawTrack.YToMIDIValue((int)me.upNoteAreaY, ref iPitch))
			{
				byte pitchRaw = (byte)iPitch;
				MidiMsgNote midiMsgNote = (MidiMsgNote)this.oSelectIter.MsgX();
				// The duration is captured before the pitch command runs. The playback range is
				// this length starting from the iterator's time read after the command.
				int ticks = midiMsgNote.GetDuration().ticks;
				this.cmmdProcessor.Execute(new MC_ChangePitch(this.oSelectIter, midiMsgNote.GetPitch(), pitchRaw, this.oGlobalEdit));
				if (GlobalSettings.GetBoolSetting("PlayOnHesitation"))
				{
					RenroRel.MSong.MidiTime startTime = this.oSelectIter.GetCurrentTime();
					RenroRel.MSong.MidiTime endTime = new RenroRel.MSong.MidiTime(this.oSelectIter.GetCurrentTime().ticks + ticks);
					this.PlayRangeFunc(startTime, endTime);
				}
				return true;
			}
			return false;
		}
		/// <summary>
		/// Rebuilds the selection iterator and re-applies the view options; it must run after
		/// drawTrack exists.
		/// </summary>
		public override void ResetViewFilter()
		{
			ViewFilter selectFilter = new ViewFilter(this.viewFilter);
			// Only selectFilter is narrowed to notes, so oSelectIter steps over note messages
			// alone while this.viewFilter keeps its own show type.
			selectFilter.SetShowOnlyType(MidiMsg.MidiMsgType.MIDIMSG_NOTE);
			this.oSelectIter = new SongIter(this.song, selectFilter, null, true);
			this.oSelectIter.RegisterAutoUpdate();
			this.oSelectIter.TimeToTop();
			this.oSelectIter.MsgToTop();
			// Moves the fresh iterator to the first time the filter accepts, so the selection
			// starts on the earliest visible note time.
			this.oSelectIter.GoNonFilteredTimeForward(true);
			this.SetPlacementVars();
			ushort track = 0;
			ViewOptions viewOpt;
			// When no track is shown, the drawer gets a new default ViewOptions instead of a
			// track's stored options.
			if (this.viewFilter.GetFirstTrackShown(ref track))
			{
				viewOpt = this.song.GetTrackViewOptions(track);
			}
			else
			{
				viewOpt = new ViewOptions();
			}
			this.drawTrack.SetViewOptions(viewOpt);
		}
		/// <summary>
		/// Passes -1 with both flags false when the selection is not on a note, which tells the
		/// duration controls there is no note length to reflect.
		/// </summary>
		public override void NoteDurationChanged()
		{
			if (this.oSelectIter.OnMsg() && this.oSelectIter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
			{
				MidiMsgNote pNote = (MidiMsgNote)this.oSelectIter.MsgX();
				bool bDotted = false;
				bool bTriplet = false;
				int closestNoteDurationIndex = this.GetClosestNoteDurationIndex(pNote, ref bDotted, ref bTriplet);
				this.NewNoteDurationFunc(closestNoteDurationIndex, bDotted, bTriplet);
				return;
			}
			this.NewNoteDurationFunc(-1, false, false);
		}
		/// <summary>
		/// Returns true only when drawTrack reports that the selected pitch needed a new top row
		/// and the scroll callback was given that row. A note already in view, or no note, returns
		/// false.
		/// </summary>
		public override bool EnsureSelectIsInYRange()
		{
			if (this.oSelectIter.OnMsg() && this.oSelectIter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
			{
				byte pitchRaw = ((MidiMsgNote)this.oSelectIter.MsgX()).GetPitch();
				double dNewTopRowValue = 0.0;
				if (this.drawTrack.EnsurePitchIsShown(pitchRaw, ref dNewTopRowValue))
				{
					this.UpdateVerticalScrollFunc(this, dNewTopRowValue);
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Builds the guide text from the pitch: pitch % 12 picks the name and pitch / 12 supplies
		/// the number. For example, pitch 61 gives index 1 and 5, so "C#5", or "Db5" in a flat key.
		/// </summary>
		public override void PitchChanged()
		{
			string[] saSharpNames = new string[]
			{
				"C{0}",
				"C#{0}",
				"D{0}",
				"D#{0}",
				"E{0}",
				"F{0}",
				"F#{0}",
				"G{0}",
				"G#{0}",
				"A{0}",
				"A#{0}",
				"B{0}"
			};
			string[] saFlatNames = new string[]
			{
				"C{0}",
				"Db{0}",
				"D{0}",
				"Eb{0}",
				"E{0}",
				"F{0}",
				"Gb{0}",
				"G{0}",
				"Ab{0}",
				"A{0}",
				"Bb{0}",
				"B{0}"
			};
			if (this.oSelectIter.OnMsg() && this.oSelectIter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
			{
				MidiMsgNote midiMsgNote = (MidiMsgNote)this.oSelectIter.MsgX();
				int lAtBar = 0;
				byte ucNumerator = 0;
				byte ucDenominator = 0;
				TimeAndKeySignature.Flats flats = TimeAndKeySignature.Flats.KEY_C;
				TimeAndKeySignature.MajorMinor majorMinor = TimeAndKeySignature.MajorMinor.MAJOR;
				// The key comes from GetTimeKeyInfo called with 0, not from the key at the
				// selection's time as in MovePitchInKey.
				this.song.GetTimeKeyInfo(0, out lAtBar, out ucNumerator, out ucDenominator, out flats, out majorMinor);
				string strTxt;
				// A negative flats value chooses the flat spellings; zero and positive values use
				// sharps.
				if ((int)flats < 0)
				{
					strTxt = string.Format(saFlatNames[midiMsgNote.GetPitch() % 12], midiMsgNote.GetPitch() / 12);
				}
				else
				{
					strTxt = string.Format(saSharpNames[midiMsgNote.GetPitch() % 12], midiMsgNote.GetPitch() / 12);
				}
				this.SetPitchGuideTextFunc(strTxt);
			}
		}
		/// <summary>
		/// Expresses the note length as a fraction of four quarters and maps it onto an index into
		/// faNoteDurations, which the scan treats as ascending. For example, 240 ticks at 480 ticks
		/// per quarter is 240 / 1920 = 0.125. The comparisons are exact float equality, so a length
		/// that is not an exact fraction only ever gets a nearest index, with both flags false.
		/// </summary>
		protected int GetClosestNoteDurationIndex(MidiMsgNote pNote, ref bool bDotted, ref bool bTriplet)
		{
			float fNoteFraction = (float)pNote.GetDuration().ticks / ((float)this.song.GetTicksPerQuarter() * 4f);
			bDotted = false;
			bTriplet = false;
			int iClosestIndex = -1;
			// The loop ends as soon as iClosestIndex is set, so the first matching entry decides.
			for (int i = 0; iClosestIndex == -1 && i < this.faNoteDurations.Length; i++)
			{
				if (fNoteFraction == this.faNoteDurations[i])
				{
					iClosestIndex = i;
					// An exact match at one of these indices is reported as a triplet. Other exact
					// matches leave both flags false.
					switch (iClosestIndex)
					{
					case 2:
					case 4:
					case 6:
					case 8:
						bTriplet = true;
						break;
					}
				}
				else
				{
					// The first entry larger than the fraction ends the search, because
					// iClosestIndex is set on every path below.
					if (fNoteFraction < this.faNoteDurations[i])
					{
						if (i == 0)
						{
							// A length shorter than the first entry returns 0 at once, without the
							// dotted or triplet checks.
							return 0;
						}
						float fDistBelow = fNoteFraction - this.faNoteDurations[i - 1];
						float fDistAbove = this.faNoteDurations[i] - fNoteFraction;
						// A tie goes to the longer entry. For example, if entries i-1 and i were
						// 0.25 and 0.5 and the fraction 0.375, both distances are 0.125, so i is
						// picked. The dotted test below then changes the pick to i-1.
						if (fDistBelow < fDistAbove)
						{
							iClosestIndex = i - 1;
						}
						else
						{
							iClosestIndex = i;
						}
						// A dotted match overrides the nearest-entry choice. The entry two below
						// is tested before the one just below.
						if (i >= 2 && fNoteFraction == (double)this.faNoteDurations[i - 2] * 1.5)
						{
							iClosestIndex = i - 2;
							bDotted = true;
						}
						else
						{
							if (i >= 1 && fNoteFraction == (double)this.faNoteDurations[i - 1] * 1.5)
							{
								iClosestIndex = i - 1;
								bDotted = true;
							}
						}
					}
					else
					{
						if (fNoteFraction == (double)this.faNoteDurations[i] / 3.0)
						{
							bTriplet = true;
							iClosestIndex = i;
						}
					}
				}
			}
			// Reached only when no entry was matched or exceeded. The length is then at least the
			// last entry and maps to that index, dotted only when it is exactly 1.5 times it.
			if (iClosestIndex == -1)
			{
				iClosestIndex = this.faNoteDurations.Length - 1;
				if (fNoteFraction == (double)this.faNoteDurations[iClosestIndex] * 1.5)
				{
					bDotted = true;
				}
			}
			return iClosestIndex;
		}
		public NoteSubWindow.NoteTrackType GetTrackType()
		{
			return this.trackType;
		}
		/// <summary>
		/// Writes the new type into the first shown track's view options, builds a fresh
		/// PianoRollDraw or StaffDraw over those options with this window's position and snap
		/// callbacks, and resets the drawing state. When no track is shown, the new default
		/// ViewOptions does not get the type.
		/// </summary>
		public void SetTrackType(NoteSubWindow.NoteTrackType eTrackType)
		{
			ushort track = 0;
            ViewOptions viewOptions;
			if (this.viewFilter.GetFirstTrackShown(ref track))
			{
				viewOptions = this.song.GetTrackViewOptions(track);
				viewOptions.SetTrackType((ViewOptions.TrackType)eTrackType);
			}
			else
			{
				viewOptions = new ViewOptions();
			}
			this.trackType = eTrackType;
			if (eTrackType == NoteSubWindow.NoteTrackType.PIANO_ROLL_VIEW)
			{
				this.drawTrack = new PianoRollDraw(this.song, this.viewFilter, viewOptions, new BaseTrackDraw.NotePosNotify(this.NotePosNotify), new BaseTrackDraw.GetSnapResolution(this.GetTheSnapResolution));
			}
			else if (eTrackType == NoteSubWindow.NoteTrackType.STAFF_VIEW)
			{
				this.drawTrack = new StaffDraw(this.song, this.viewFilter, viewOptions, new BaseTrackDraw.NotePosNotify(this.NotePosNotify), new BaseTrackDraw.GetSnapResolution(this.GetTheSnapResolution));
			}
			// ResetDrawVars copies leftEdgeTime into the new drawer, so it opens at the same
			// horizontal position as the old one.
			this.ResetDrawVars();
		}
		/// <summary>
		/// Draws the placement preview only when ShowNotePlacement is on and the pointer is over no
		/// hot spot (IsInMouseHotSpot returns -1). Otherwise selectRect and cDrawSymbol are left
		/// exactly as the caller passed them.
		/// </summary>
		public override void PointerMove(double X, double Y, ref DrawRect selectRect, ref char cDrawSymbol)
		{
			if (GlobalSettings.GetBoolSetting("ShowNotePlacement")) 
			{ 
				if(IsInMouseHotSpot(X,Y) == -1)
				{
					this.ShowDraggedItemPos((float)X, (float)Y, this.GetNoteDurationFunc(), ref selectRect, ref cDrawSymbol);
				}
			}
		}
		/// <summary>
		/// Fills selectRect with where a note of iNoteDuration would be drawn under the pointer,
		/// using a throwaway MidiMsgNote only for CalcNotePos. Left and Top of -1 with zero size
		/// mean there is nothing to show; this happens when X is outside the note area or when the
		/// pitch or the time cannot be resolved.
		/// </summary>
		public override void ShowDraggedItemPos(float X, float Y, int iNoteDuration, ref DrawRect selectRect, ref char cDrawSymbol)
		{
			float fNoteX = -1f;
			float fNoteX2 = -1f;
			float fNoteY = -1f;
			float fNoteY2 = -1f;
			MidiMsgNote pMsg = new MidiMsgNote(255, 0, 0, (MidiTime)iNoteDuration, 0, 0, 0, 0, MidiMsgNote.AccidentalType.AT_DEFAULT);
			MidiTime time=new MidiTime();
			int iTimeX = 0;
			// Converts window coordinates to note-area coordinates, which YToMIDIValue and XToTime
			// expect.
			int xInNoteArea = (int)((double)X - this.subWinRectNoteArea.Left);
			int yInNoteArea = (int)((double)Y - this.subWinRectNoteArea.Top);
			if (xInNoteArea >= 0 && (double)xInNoteArea < this.subWinRectNoteArea.Width)
			{
				int iPitch = 0;
				bool bPitchValid = this.drawTrack.YToMIDIValue(yInNoteArea, ref iPitch);
				byte pitchRaw = (byte)iPitch;
				bool bTimeValid = this.drawTrack.XToTime(xInNoteArea, ref time, true, this.song.GetTicksPerQuarter());
				if (bTimeValid)
				{
					// CalcNotePos takes time as ticks past the drawer's left edge, not as absolute
					// song ticks.
					iTimeX = time.ticks - this.drawTrack.LeftEdgeTime;
				}
				else
				{
					iTimeX = this.oSelectIter.GetCurrentTime().ticks - this.drawTrack.LeftEdgeTime;
				}
				if (bTimeValid & bPitchValid)
				{
					pMsg.ucPitch = pitchRaw;
					this.drawTrack.CalcNotePos(pMsg, iTimeX, ref fNoteX, ref fNoteY, ref fNoteX2, ref fNoteY2, ref cDrawSymbol, this.subWinRectWithBorder);
					// CalcNotePos's results are shifted back to window coordinates: X by the note
					// area's left edge and Y by the bordered rectangle's top, which matches the
					// rectangle passed in.
					fNoteX += this.subWinRectNoteArea.Left;
					fNoteX2 += this.subWinRectNoteArea.Left;
					fNoteY += this.subWinRectWithBorder.Top;
					fNoteY2 += this.subWinRectWithBorder.Top;
					selectRect.Left = fNoteX;
					selectRect.Top = fNoteY;
					selectRect.Width = fNoteX2 - fNoteX;
					selectRect.Height = fNoteY2 - fNoteY;
					return;
				}
				selectRect.Left = -1f;
				selectRect.Top = -1f;
				selectRect.Width = 0f;
				selectRect.Height = 0f;
				return;
			}
			else
			{
				selectRect.Left = -1f;
				selectRect.Top = -1f;
				selectRect.Width = 0f;
				selectRect.Height = 0f;
			}
		}
		/// <summary>
		/// Always returns true after opening the context menu. Its only job is to choose which
		/// entries are disabled and to remember the click time for a later menu action.
		/// </summary>
		public override bool RightPointerClickOnPoint(MouseEvent me, RenroRel.MSong.MidiTime oAtTime)
		{
			this.rightClickTime = oAtTime;
			List<string> disableItems = new List<string>();
			SongIter iter = new SongIter(this.oSelectIter);
			RenroRel.MSong.MidiTime atTime;
			// HasLyricNearby works on a separate SongIter built from the selection, not on
			// oSelectIter. With no lyric nearby, change and delete are disabled. With a lyric
			// exactly at the click time, add is disabled instead.
			if (this.HasLyricNearby(ref iter, ref oAtTime, SubWindow.HasLyricType.NORMAL_LYRIC, 0, out atTime) == null)
			{
				disableItems.Add("rightChangeLyric");
				disableItems.Add("rightDeleteLyric");
			}else if(oAtTime == atTime)
			{
				disableItems.Add("rightAddLyric");
			}
			if (this.oGlobalEdit.GetClipboard() == null)
			{
				disableItems.Add("rightPaste");
			}
			this.PopupMenuFunc("rightClickMenu", disableItems);
			return true;
		}
		/// <summary>
		/// Adds a note at the click time with the pitch under the pointer and the current note
		/// duration. It returns false, adding nothing, when the Y position is not a pitch.
		/// </summary>
		public override bool PointerClickOnPoint(MouseEvent me, RenroRel.MSong.MidiTime oAtTime)
		{
			int iPitch = 0;
			bool bPitchValid = this.drawTrack.YToMIDIValue((int)me.upNoteAreaY, ref iPitch);
			byte ucPitch = (byte)iPitch;
			if (bPitchValid)
			{
				if (GlobalSettings.GetBoolSetting("MoveNoteToKey"))
				{
					// MOVE_TO_PITCH makes MoveToClosestPitch consult the key every time, no matter
					// which option it is given.
					this.MoveToClosestPitch(ref ucPitch, SubWindow.PitchChangeOption.MOVE_TO_PITCH);
				}
				// A new note takes its velocity and note-off velocity from the selected note when
				// there is one, and 96 and 0 otherwise.
				byte velocity = 96;
				byte noteOffVelocity = 0;
				if (this.oSelectIter.OnMsg() && this.oSelectIter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
				{
					velocity = ((MidiMsgNote)this.oSelectIter.MsgX()).GetVelocity();
					noteOffVelocity = ((MidiMsgNote)this.oSelectIter.MsgX()).GetNoteOffVelocity();
				}
				this.cmmdProcessor.Execute(new MC_PutMsgAtTime(this.oSelectIter, oAtTime, new MidiMsgNote(this.song.oTracks[this.uPlacementTrack].GetDefaultChannel(), this.uPlacementTrack, ucPitch, (RenroRel.MSong.MidiTime)this.GetNoteDurationFunc(), velocity, this.song.oTracks[this.uPlacementTrack].GetDefaultInstrument().GetBank(), this.song.oTracks[this.uPlacementTrack].GetDefaultInstrument().instrument, noteOffVelocity, MidiMsgNote.AccidentalType.AT_DEFAULT)));
				// The duration controls are refreshed and the note scrolled into view before
				// playback reads the selection time.
				this.NoteDurationChanged();
				this.EnsureSelectIsShown(SubWindow.SelShownEnum.CHECK_PITCH);
				if (GlobalSettings.GetBoolSetting("PlayOnHesitation"))
				{
					RenroRel.MSong.MidiTime startTime = this.oSelectIter.GetCurrentTime();
					RenroRel.MSong.MidiTime endTime = new RenroRel.MSong.MidiTime(this.oSelectIter.GetCurrentTime().ticks + this.GetNoteDurationFunc());
					this.PlayRangeFunc(startTime, endTime);
				}
				return true;
			}
			return false;
		}
		/// <summary>
		/// Clears the selection rectangle, the selected item type and the hot spots, and re-syncs
		/// the drawer's left edge with this window's. SetTrackType relies on this after replacing
		/// drawTrack.
		/// </summary>
		public override void ResetDrawVars()
		{
			this.selectedItemRect = new DrawRect(0f, 0f, 0f, 0f);
			this.iSelectedItemType = -1;
			this.oMouseHotSpots.Clear();
			this.drawTrack.m_LeftEdgeTime = this.leftEdgeTime;
		}
		/// <summary>
		/// Reads the setting on every call, so a change takes effect on the next pitch move.
		/// </summary>
		private bool MovePitchInKeyOn()
		{
			return GlobalSettings.GetBoolSetting("MoveNoteToKey");
		}
		/// <summary>
		/// Chooses between the key note found upward from ucPitch−1 and the one found downward from
		/// ucPitch+1. With iUpwardBias at 1, the upward candidate wins unless it is at least two
		/// semitones farther. In flat keys (negative flats) iUpwardBias is −1, so the downward
		/// candidate wins whenever it is no farther.
		/// </summary>
		private void MoveToClosestPitch(ref byte ucPitch, SubWindow.PitchChangeOption ePCO)
		{
			RenroRel.MSong.TimeAndKeySignature timeAndKeySignature = null;
			// The key is looked up only under the same conditions MovePitchInKey uses; without a
			// lookup, iUpwardBias stays 1.
			int iUpwardBias = 1;
			if (ePCO == SubWindow.PitchChangeOption.MOVE_TO_PITCH || (ePCO != SubWindow.PitchChangeOption.ONE_HALF_STEP && this.MovePitchInKeyOn()))
			{
				if (this.oSelectIter.TimeNotEnd())
				{
					// The key at the selection's time is used; once the iterator has run past the
					// end, the key at time 0 is used instead.
					this.song.TimeKeyAt(this.oSelectIter.GetCurrentTime(), out timeAndKeySignature);
				}
				else
				{
					this.song.TimeKeyAt(new RenroRel.MSong.MidiTime(0), out timeAndKeySignature);
				}
				if ((int)timeAndKeySignature.GetFlats() < 0)
				{
					iUpwardBias = -1;
				}
			}
			// Both searches start one step short of ucPitch, so a pitch that is already reachable
			// can come back unchanged. In plain semitone mode both candidates equal ucPitch.
			byte ucPitchUp = (byte)(ucPitch - 1);
			this.MovePitchInKey(ref ucPitchUp, 1, ePCO);
			byte ucPitchDown = (byte)(ucPitch + 1);
			this.MovePitchInKey(ref ucPitchDown, -1, ePCO);
			// For example, with ucPitch 61, up 62 and down 60, a bias of 1 compares 1 > 2, which
			// is false, so the result is 62. A bias of -1 compares 1 > 0, so the result is 60.
			if (ucPitchUp - ucPitch > ucPitch - ucPitchDown + iUpwardBias)
			{
				ucPitch = ucPitchDown;
				return;
			}
			ucPitch = ucPitchUp;
		}
		/// <summary>
		/// Appends a note at the end of what the selection's filter shows. If the selection sits on
		/// the last shown time, the new note follows the selected note and copies its pitch, length
		/// and velocities. Otherwise it uses the default pitch, moved in key, and the current
		/// duration.
		/// </summary>
		public override void AddNoteAtEnd()
		{
			this.RemoveRangeSelection();
			byte pitchRaw = 59;
			RenroRel.MSong.MidiTime noteDurationRaw = new RenroRel.MSong.MidiTime(0);
			RenroRel.MSong.MidiTime startTime = new RenroRel.MSong.MidiTime(0);
			int velocity = 96;
			int noteOffVelocity = 0;
			SongIter iter = new SongIter(this.song, this.oSelectIter.GetViewFilter(), null, false);
			// From the bottom, the iterator steps back to a time the filter accepts. When there is
			// none, TimeNotEnd fails and the start stays at 0.
			iter.TimeToBottom();
			if (iter.TimeNotEnd())
			{
				iter.MsgToTop();
				iter.GoNonFilteredTimeBackward(true);
			}
			if (iter.TimeNotEnd())
			{
				startTime = iter.GetCurrentTime();
			}
			else
			{
				startTime = new RenroRel.MSong.MidiTime(0);
			}
			bool bPlayNewNote = false;
			// The selected note counts as the last one only when its time equals the last shown
			// time.
			if (this.oSelectIter.OnMsg() && this.oSelectIter.GetCurrentTime() == iter.GetCurrentTime())
			{
				// The start is pushed past the selected note's length, so the copy begins where
				// that note ends.
				startTime += ((MidiMsgNote)this.oSelectIter.MsgX()).GetDuration();
				noteDurationRaw = ((MidiMsgNote)this.oSelectIter.MsgX()).GetDuration();
				pitchRaw = ((MidiMsgNote)this.oSelectIter.MsgX()).GetPitch();
				velocity = ((MidiMsgNote)this.oSelectIter.MsgX()).GetVelocity();
				noteOffVelocity = ((MidiMsgNote)this.oSelectIter.MsgX()).GetNoteOffVelocity();
			}
			else
			{
				pitchRaw = 59;
				this.MovePitchInKey(ref pitchRaw, 1, SubWindow.PitchChangeOption.USE_MOVE_TO_PITCH_OPTION);
				bPlayNewNote = true;
				velocity = 96;
				noteOffVelocity = 0;
				noteDurationRaw = (RenroRel.MSong.MidiTime)this.GetNoteDurationFunc();
				if (iter.TimeNotEnd())
				{
					// In this branch, the result of GetLongestMessageInFilter is added to the last
					// shown time to give the start.
					startTime += iter.GetLongestMessageInFilter();
				}
			}
			this.cmmdProcessor.Execute(new MC_PutMsgAtTime(this.oSelectIter, startTime, new MidiMsgNote(this.song.oTracks[this.uPlacementTrack].GetDefaultChannel(), this.uPlacementTrack, pitchRaw, noteDurationRaw, (byte)velocity, this.song.oTracks[this.uPlacementTrack].GetDefaultInstrument().GetBank(), this.song.oTracks[this.uPlacementTrack].GetDefaultInstrument().instrument, (byte)noteOffVelocity, MidiMsgNote.AccidentalType.AT_DEFAULT)));
			this.EnsureSelectIsShown(SubWindow.SelShownEnum.CHECK_PITCH);
			this.NoteDurationChanged();
			// Only the note built from default values is played; a copy of the selected note is
			// not played. The non-short-circuit & evaluates both operands.
			if (GlobalSettings.GetBoolSetting("PlayOnHesitation") & bPlayNewNote)
			{
				RenroRel.MSong.MidiTime playStartTime = this.oSelectIter.GetCurrentTime();
				RenroRel.MSong.MidiTime endTime = new RenroRel.MSong.MidiTime(this.oSelectIter.GetCurrentTime().ticks + noteDurationRaw.ticks);
				this.PlayRangeFunc(playStartTime, endTime);
			}
		}
		/// <summary>
		/// Duplicates the selected note immediately after it ends, keeping its pitch, length and
		/// both velocities and using the placement track's channel and instrument. Off a note it
		/// falls back to AddNoteAtEnd, and neither path plays a sound here.
		/// </summary>
		public override void AddNoteAfterSelect()
		{
			if (!this.oSelectIter.OnMsg() || this.oSelectIter.MsgX().GetMIDIType() != MidiMsg.MidiMsgType.MIDIMSG_NOTE)
			{
				this.AddNoteAtEnd();
				return;
			}
			RenroRel.MSong.MidiTime startTime = this.oSelectIter.GetCurrentTime();
			startTime += ((MidiMsgNote)this.oSelectIter.MsgX()).GetDuration();
			RenroRel.MSong.MidiTime duration = ((MidiMsgNote)this.oSelectIter.MsgX()).GetDuration();
			byte pitch = ((MidiMsgNote)this.oSelectIter.MsgX()).GetPitch();
			byte velocity = ((MidiMsgNote)this.oSelectIter.MsgX()).GetVelocity();
			this.cmmdProcessor.Execute(new MC_PutMsgAtTime(this.oSelectIter, startTime, new MidiMsgNote(this.song.oTracks[this.uPlacementTrack].GetDefaultChannel(), this.uPlacementTrack, pitch, duration, velocity, this.song.oTracks[this.uPlacementTrack].GetDefaultInstrument().GetBank(), this.song.oTracks[this.uPlacementTrack].GetDefaultInstrument().instrument, ((MidiMsgNote)this.oSelectIter.MsgX()).GetNoteOffVelocity(), MidiMsgNote.AccidentalType.AT_DEFAULT)));
			this.EnsureSelectIsShown(SubWindow.SelShownEnum.CHECK_PITCH);
			this.NoteDurationChanged();
		}
		/// <summary>
		/// Adds a second note at the same time as the selected one through MC_AddMultipleMsg, so
		/// both sound together. The new pitch is found by stepping down in key from two semitones
		/// below the selected note.
		/// </summary>
		public override void AddNoteAtCurrent()
		{
			this.RemoveRangeSelection();
			if (this.oSelectIter.OnMsg() && this.oSelectIter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
			{
				MidiMsgNote midiMsgNote = (MidiMsgNote)this.oSelectIter.MsgX();
				byte pitch = (byte)(midiMsgNote.GetPitch() - 2);
				// A downward move that fails leaves pitch at its starting value. The fallback then
				// moves it by 4 with the usual option, and its result is not checked.
				if (!this.MovePitchInKey(ref pitch, -1, SubWindow.PitchChangeOption.MOVE_TO_PITCH))
				{
					this.MovePitchInKey(ref pitch, 4, SubWindow.PitchChangeOption.USE_MOVE_TO_PITCH_OPTION);
				}
				this.cmmdProcessor.Execute(new MC_AddMultipleMsg(this.oSelectIter, new MidiMsgNote(this.song.oTracks[this.uPlacementTrack].GetDefaultChannel(), this.uPlacementTrack, pitch, midiMsgNote.GetDuration(), midiMsgNote.GetVelocity(), this.song.oTracks[this.uPlacementTrack].GetDefaultInstrument().GetBank(), this.song.oTracks[this.uPlacementTrack].GetDefaultInstrument().instrument, midiMsgNote.GetNoteOffVelocity(), MidiMsgNote.AccidentalType.AT_DEFAULT)));
				this.NoteDurationChanged();
				this.EnsureSelectIsShown(SubWindow.SelShownEnum.CHECK_PITCH);
				if (GlobalSettings.GetBoolSetting("PlayOnHesitation"))
				{
					RenroRel.MSong.MidiTime startTime = this.oSelectIter.GetCurrentTime();
					RenroRel.MSong.MidiTime endTime = new RenroRel.MSong.MidiTime(this.oSelectIter.GetCurrentTime().ticks + midiMsgNote.GetDuration().ticks);
					this.PlayRangeFunc(startTime, endTime);
				}
			}
		}
		/// <summary>
		/// Requires the selection to be on a note, since MsgX is cast without a check; callers test
		/// this first. The float is truncated to whole ticks. For example, UnDotNote on 100 ticks
		/// gives 66.67, which becomes 66.
		/// </summary>
		public override void ChangeNoteDuration(float fNewDuration)
		{
			MidiMsgNote midiMsgNote = (MidiMsgNote)this.oSelectIter.MsgX();
			this.cmmdProcessor.Execute(new MC_NoteProperties(this.oSelectIter, midiMsgNote.GetVelocity(), new RenroRel.MSong.MidiTime((int)fNewDuration), midiMsgNote.GetNoteOffVelocity(), midiMsgNote.GetAccidental(), this.oGlobalEdit));
			this.NoteDurationChanged();
		}
		/// <summary>
		/// Steps to the next standard length and wraps from the last index to 0. The new length is
		/// fraction × 4 × ticks per quarter; for example, 0.125 at 480 gives 240 ticks. The dotted
		/// and triplet flags are ignored, so a dotted note becomes a plain length.
		/// </summary>
		public override void IncreaseNoteDuration()
		{
			this.RemoveRangeSelection();
			if (this.oSelectIter.TimeNotEnd() && this.oSelectIter.MsgNotEnd() && this.oSelectIter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
			{
				bool bDot = false;
				bool bTrip = false;
				int closestNoteDurationIndex = this.GetClosestNoteDurationIndex((MidiMsgNote)this.oSelectIter.MsgX(), ref bDot, ref bTrip);
				closestNoteDurationIndex = ++closestNoteDurationIndex % this.faNoteDurations.Length;
				this.ChangeNoteDuration((int)((double)this.faNoteDurations[closestNoteDurationIndex] * 4.0 * (double)this.song.GetTicksPerQuarter()));
			}
		}
		/// <summary>
		/// Steps to the previous standard length, wrapping from index 0 to the last one.
		/// </summary>
		public override void DecreaseNoteDuration()
		{
			this.RemoveRangeSelection();
			if (this.oSelectIter.TimeNotEnd() && this.oSelectIter.MsgNotEnd() && this.oSelectIter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
			{
				bool bDot = false;
				bool bTrip = false;
				int closestNoteDurationIndex = this.GetClosestNoteDurationIndex((MidiMsgNote)this.oSelectIter.MsgX(), ref bDot, ref bTrip);
				closestNoteDurationIndex--;
				if (closestNoteDurationIndex < 0)
				{
					closestNoteDurationIndex = this.faNoteDurations.Length - 1;
				}
				this.ChangeNoteDuration((int)((double)this.faNoteDurations[closestNoteDurationIndex] * 4.0 * (double)this.song.GetTicksPerQuarter()));
			}
		}
		/// <summary>
		/// Adds 4 up to a ceiling of 127. For example, 125 becomes 129 and is clamped to 127. At
		/// 127 no command is issued.
		/// </summary>
		public override void IncreaseNoteVelocity()
		{
			if (this.oSelectIter.TimeNotEnd() && this.oSelectIter.MsgNotEnd() && this.oSelectIter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
			{
				MidiMsgNote midiMsgNote = (MidiMsgNote)this.oSelectIter.MsgX();
				byte ucVelocity = midiMsgNote.GetVelocity();
				if (ucVelocity <= 126)
				{
					ucVelocity += 4;
					if (ucVelocity > 127)
					{
						ucVelocity = 127;
					}
					this.cmmdProcessor.Execute(new MC_NoteProperties(this.oSelectIter, ucVelocity, midiMsgNote.GetDuration(), midiMsgNote.GetNoteOffVelocity(), midiMsgNote.GetAccidental(), this.oGlobalEdit));
				}
			}
		}
		/// <summary>
		/// Values below 5 are left alone. Values above 124 drop to 124, so 126 becomes 124 rather
		/// than 122. Everything else loses 4, so the lowest result is 1, reached from 5.
		/// </summary>
		public override void DecreaseNoteVelocity()
		{
			if (this.oSelectIter.TimeNotEnd() && this.oSelectIter.MsgNotEnd() && this.oSelectIter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
			{
				MidiMsgNote midiMsgNote = (MidiMsgNote)this.oSelectIter.MsgX();
				byte ucVelocity = midiMsgNote.GetVelocity();
				if (ucVelocity >= 5)
				{
					if (ucVelocity > 124)
					{
						ucVelocity = 124;
					}
					else
					{
						ucVelocity = (byte)(ucVelocity - 4);
					}
					this.cmmdProcessor.Execute(new MC_NoteProperties(this.oSelectIter, ucVelocity, midiMsgNote.GetDuration(), midiMsgNote.GetNoteOffVelocity(), midiMsgNote.GetAccidental(), this.oGlobalEdit));
				}
			}
		}
		/// <summary>
		/// Moves the note down one step in key or by a semitone. On success it scrolls the note
		/// into view and arms the hesitation timer with the note's length. A failed move issues no
		/// command.
		/// </summary>
		public override void DecrementPitch(SubWindow.PitchChangeOption ePCO)
		{
			if (this.oSelectIter.TimeNotEnd() && this.oSelectIter.MsgNotEnd() && this.oSelectIter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
			{
				int ticks = ((MidiMsgNote)this.oSelectIter.MsgX()).GetDuration().ticks;
				byte pitch = ((MidiMsgNote)this.oSelectIter.MsgX()).GetPitch();
				if (this.MovePitchInKey(ref pitch, -1, ePCO))
				{
					this.cmmdProcessor.Execute(new MC_ChangePitch(this.oSelectIter, ((MidiMsgNote)this.oSelectIter.MsgX()).GetPitch(), pitch, this.oGlobalEdit));
					this.EnsureSelectIsShown(SubWindow.SelShownEnum.CHECK_PITCH);
					this.SetHesitatePlayTimer(ticks);
				}
			}
		}
		/// <summary>
		/// Same as DecrementPitch but upward. At pitch 127 a semitone step gives 128, so
		/// MovePitchInKey fails and nothing changes.
		/// </summary>
		public override void IncrementPitch(SubWindow.PitchChangeOption ePCO)
		{
			if (this.oSelectIter.TimeNotEnd() && this.oSelectIter.MsgNotEnd() && this.oSelectIter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
			{
				MidiMsgNote midiMsgNote = (MidiMsgNote)this.oSelectIter.MsgX();
				byte pitch;
				int ticks = midiMsgNote.GetDuration().ticks;
				pitch = midiMsgNote.GetPitch();
				if (this.MovePitchInKey(ref pitch, 1, ePCO))
				{
					this.cmmdProcessor.Execute(new MC_ChangePitch(this.oSelectIter, midiMsgNote.GetPitch(), pitch, this.oGlobalEdit));
					this.EnsureSelectIsShown(SubWindow.SelShownEnum.CHECK_PITCH);
					this.SetHesitatePlayTimer(ticks);
				}
			}
		}
		/// <summary>
		/// Acts only on notes shorter than four quarters, for example below 1920 ticks at 480 per
		/// quarter. The checkbox state chooses between dotting and undotting.
		/// </summary>
		public override void DotNoteButton(bool bIsChecked)
		{
			if (this.oSelectIter.OnMsg() && this.oSelectIter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE && (float)((MidiMsgNote)this.oSelectIter.MsgX()).GetDuration().ticks < (float)(this.song.GetTicksPerQuarter() * 4))
			{
				if (bIsChecked)
				{
					this.DotNote();
					return;
				}
				this.UnDotNote();
			}
		}
		public override void DotNote()
		{
			if (this.oSelectIter.OnMsg() && this.oSelectIter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
			{
				// Multiplies the length by 1.5, for example 240 ticks to 360; UnDotNote divides by
				// 1.5 and takes 360 back to 240.
				float fNewDuration = (float)((MidiMsgNote)this.oSelectIter.MsgX()).GetDuration().ticks * 1.5f;
				this.ChangeNoteDuration(fNewDuration);
			}
		}
		public override void UnDotNote()
		{
			if (this.oSelectIter.OnMsg() && this.oSelectIter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
			{
				float fNewDuration = (float)((MidiMsgNote)this.oSelectIter.MsgX()).GetDuration().ticks / 1.5f;
				this.ChangeNoteDuration(fNewDuration);
			}
		}
		public override void TripletNoteButton(bool bIsChecked)
		{
			if (this.oSelectIter.OnMsg() && this.oSelectIter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
			{
				double dDuration = (double)((MidiMsgNote)this.oSelectIter.MsgX()).GetDuration().ticks;
				// Acts only on lengths strictly between an eighth of a quarter and three quarters,
				// for example 60 and 1440 ticks at 480 per quarter.
				if (dDuration > (double)this.song.GetTicksPerQuarter() / 8.0 && dDuration < (double)this.song.GetTicksPerQuarter() * 3.0)
				{
					if (bIsChecked)
					{
						this.TripletNote();
						return;
					}
					this.UnTripletNote();
				}
			}
		}
		public override void TripletNote()
		{
			if (this.oSelectIter.OnMsg() && this.oSelectIter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
			{
				float fDuration = (float)((MidiMsgNote)this.oSelectIter.MsgX()).GetDuration().ticks;
				if ((double)fDuration > (double)this.song.GetTicksPerQuarter() / 8.0 && (double)fDuration < (double)this.song.GetTicksPerQuarter() * 3.0)
				{
					// Scales to two thirds, for example 480 ticks to 320. UnTripletNote's factor
					// of 1.5 turns 320 back into 480.
					fDuration *= 0.6666667f;
					this.ChangeNoteDuration(fDuration);
				}
			}
		}
		public override void UnTripletNote()
		{
			if (this.oSelectIter.OnMsg() && this.oSelectIter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
			{
				float fDuration = (float)((MidiMsgNote)this.oSelectIter.MsgX()).GetDuration().ticks;
				if ((double)fDuration > (double)this.song.GetTicksPerQuarter() / 8.0 && (double)fDuration < (double)this.song.GetTicksPerQuarter() * 3.0)
				{
					fDuration *= 1.5f;
					this.ChangeNoteDuration(fDuration);
				}
			}
		}
		public override void MoveCurrentNoteDownOctave()
		{
			if (this.oSelectIter.TimeNotEnd() && this.oSelectIter.MsgNotEnd())
			{
				MidiMsg midiMsg = this.oSelectIter.MsgX();
				if (midiMsg.GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
				{
					MidiMsgNote midiMsgNote = (MidiMsgNote)midiMsg;
					// The check is on the int result, so pitches 0 to 11 are left unchanged
					// instead of wrapping the byte.
					if (midiMsgNote.GetPitch() - 12 >= 0)
					{
						byte ucNewPitch = (byte)(midiMsgNote.GetPitch() - 12);
						this.cmmdProcessor.Execute(new MC_ChangePitch(this.oSelectIter, ((MidiMsgNote)midiMsg).GetPitch(), ucNewPitch, this.oGlobalEdit));
						this.EnsureSelectIsShown(SubWindow.SelShownEnum.CHECK_PITCH);
						this.SetHesitatePlayTimer(midiMsgNote.GetDuration().ticks);
					}
				}
			}
		}
		public override void MoveCurrentNoteUpOctave()
		{
			if (this.oSelectIter.TimeNotEnd() && this.oSelectIter.MsgNotEnd())
			{
				MidiMsg midiMsg = this.oSelectIter.MsgX();
				if (midiMsg.GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
				{
					MidiMsgNote midiMsgNote = (MidiMsgNote)midiMsg;
					byte ucNewPitch = (byte)(midiMsgNote.GetPitch() + 12);
					// The sum is cut to a byte before this test, so a pitch such as 120 gives 132
					// and is rejected.
					if (ucNewPitch < 128)
					{
						this.cmmdProcessor.Execute(new MC_ChangePitch(this.oSelectIter, ((MidiMsgNote)midiMsg).GetPitch(), ucNewPitch, this.oGlobalEdit));
						this.EnsureSelectIsShown(SubWindow.SelShownEnum.CHECK_PITCH);
						this.SetHesitatePlayTimer(midiMsgNote.GetDuration().ticks);
					}
				}
			}
		}
		/// <summary>
		/// Moves the note to a pitch from the offset table within the block of 12 found by (pitch +
		/// 3) / 12 * 12. iLetterPitch must be 0 to 8. For example, pitch 60 with index 2 gives 60 +
		/// 0 - 1 = 59, and the upward step returns 60 in semitone mode. Pitch 57 also rounds into
		/// the 60 block, because 57 + 3 = 60.
		/// </summary>
		public override void SetCurrentNoteToPitch(int iLetterPitch)
		{
			int[] iaLetterOffsets = new int[]
			{
				-3,
				-1,
				0,
				2,
				4,
				5,
				7,
				9,
				11
			};
			if (this.oSelectIter.TimeNotEnd() && this.oSelectIter.MsgNotEnd())
			{
				MidiMsg midiMsg = this.oSelectIter.MsgX();
				if (midiMsg.GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
				{
					MidiMsgNote midiMsgNote = (MidiMsgNote)midiMsg;
					byte pitch = (byte)(((midiMsgNote.GetPitch() + 3) / 12 * 12 + iaLetterOffsets[iLetterPitch]) - 1);
					if (this.MovePitchInKey(ref pitch, 1, SubWindow.PitchChangeOption.USE_MOVE_TO_PITCH_OPTION))
					{
						this.cmmdProcessor.Execute(new MC_ChangePitch(this.oSelectIter, ((MidiMsgNote)midiMsg).GetPitch(), pitch, this.oGlobalEdit));
						this.EnsureSelectIsShown(SubWindow.SelShownEnum.CHECK_PITCH);
						this.SetHesitatePlayTimer(midiMsgNote.GetDuration().ticks);
					}
				}
			}
		}
		/// <summary>
		/// On a note it inserts a copy of that note through MC_InsertMsg, passing the note's
		/// length. On a non-note message nothing is inserted, but the scroll and duration refresh
		/// still run. Off any message it appends at the end instead.
		/// </summary>
		public override void InsertNoteBeforeCurrentTime()
		{
			this.RemoveRangeSelection();
			if (this.oSelectIter.OnMsg())
			{
				if (this.oSelectIter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
				{
					MidiMsgNote midiMsgNote = (MidiMsgNote)this.oSelectIter.MsgX();
					this.cmmdProcessor.Execute(new MC_InsertMsg(this.oSelectIter, new MidiMsgNote(this.song.oTracks[this.uPlacementTrack].GetDefaultChannel(), this.uPlacementTrack, midiMsgNote.GetPitch(), midiMsgNote.GetDuration(), midiMsgNote.GetVelocity(), this.song.oTracks[this.uPlacementTrack].GetDefaultInstrument().GetBank(), this.song.oTracks[this.uPlacementTrack].GetDefaultInstrument().instrument, midiMsgNote.GetNoteOffVelocity(), MidiMsgNote.AccidentalType.AT_DEFAULT), midiMsgNote.GetDuration()));
				}
				this.EnsureSelectIsShown(SubWindow.SelShownEnum.CHECK_PITCH);
				this.NoteDurationChanged();
				return;
			}
			this.AddNoteAtEnd();
		}
		/// <summary>
		/// MOVE_TO_PITCH always follows the key, ONE_HALF_STEP never does, and other options follow
		/// the MoveNoteToKey setting. iDirection may be larger than 1, as in AddNoteAtCurrent's
		/// step of 4. Any result above 127 restores the original pitch and returns false.
		/// </summary>
		public bool MovePitchInKey(ref byte ucPitch, int iDirection, SubWindow.PitchChangeOption ePCO = SubWindow.PitchChangeOption.USE_MOVE_TO_PITCH_OPTION)
		{
			byte ucOrigPitch = ucPitch;
			if (ePCO == SubWindow.PitchChangeOption.MOVE_TO_PITCH || (ePCO != SubWindow.PitchChangeOption.ONE_HALF_STEP && this.MovePitchInKeyOn()))
			{
				RenroRel.MSong.TimeAndKeySignature timeAndKeySignature = null;
				if (this.oSelectIter.TimeNotEnd())
				{
					this.song.TimeKeyAt(this.oSelectIter.GetCurrentTime(), out timeAndKeySignature);
				}
				else
				{
					this.song.TimeKeyAt(new RenroRel.MSong.MidiTime(0), out timeAndKeySignature);
				}
				ucPitch = timeAndKeySignature.GetNextNote(iDirection, ucPitch);
			}
			else
			{
				// In the default unchecked context, -1 becomes 255 and the byte sum wraps. For
				// example, 5 + 255 becomes 4, while 0 + 255 stays 255 and is rejected below.
				ucPitch += (byte)iDirection;
			}
			if (ucPitch > 127)
			{
				ucPitch = ucOrigPitch;
				return false;
			}
			return true;
		}
		/// <summary>
		/// This check reads Properties.Settings rather than GlobalSettings. Stopping before
		/// restarting means repeated key presses inside the wait keep postponing playback, and only
		/// the last note's length is played.
		/// </summary>
		private void SetHesitatePlayTimer(int iNoteDuration)
		{
			if (RenroRel.Properties.Settings.Default.PlayOnHesitation)
			{
				this.iHesitatePlayNoteDuration = iNoteDuration;
				this.hesPlayTimer.Stop();
				this.hesPlayTimer.Interval = new TimeSpan(0, 0, 0, 0, this.iHesitatePlayWait);
				this.hesPlayTimer.Start();
			}
		}
		/// <summary>
		/// Plays once from the selection's current time for the stored length, and only while the
		/// iterator is not past the end. The timer is stopped whatever happens, so each arm
		/// produces at most one playback.
		/// </summary>
		private void hesPlayTick(object sender, EventArgs e)
		{
			if (this.oSelectIter.TimeNotEnd() && this.iHesitatePlayNoteDuration > 0)
			{
				RenroRel.MSong.MidiTime startTime = this.oSelectIter.GetCurrentTime();
				RenroRel.MSong.MidiTime endTime = new RenroRel.MSong.MidiTime(this.oSelectIter.GetCurrentTime().ticks + this.iHesitatePlayNoteDuration);
				this.PlayRangeFunc(startTime, endTime);
			}
			this.hesPlayTimer.Stop();
		}
		/// <summary>
		/// Applies the dialog only on OK. A track-properties command runs only when exactly one
		/// track is selected and its properties changed, while the default channel and instrument
		/// are set for every selected track. The drawer is rebuilt only when the type actually
		/// changes.
		/// </summary>
		public override void OpenViewSettings()
		{
			ViewSettings viewSettings = new ViewSettings(this.song, this.GetViewFilter(), this.GetTrackType());
			viewSettings.ShowInTaskbar = false;
			viewSettings.Owner = Application.Current.MainWindow;
			bool? result = viewSettings.ShowDialog();
			if (result == true)
			{
				if (viewSettings.selectedTracks.Count == 1 && viewSettings.trackPropertiesChanged)
				{
					this.cmmdProcessor.Execute(new MC_TrackProperties(this.song, viewSettings.selectedTracks[0], viewSettings.selectedChannel, viewSettings.selectedInstrument));
				}
				this.SetDefaultTrackChannelInstrument(viewSettings.selectedTracks, viewSettings.selectedChannel, viewSettings.selectedInstrument);
				if (this.GetTrackType() != viewSettings.trackType)
				{
					this.SetTrackType(viewSettings.trackType);
				}
				if (viewSettings.bringUpStaffPianoRollOptions)
				{
					this.UserViewOptions();
				}
			}
		}
		/// <summary>
		/// The dialog is chosen by drawTrack's exact runtime type: StaffDraw gets the staff dialog
		/// and anything else gets the piano-roll dialog. Copying the options to every track happens
		/// only on OK with apply-to-all checked. With no track shown, nothing opens.
		/// </summary>
		public override void UserViewOptions()
		{
			ushort track = 0;
			if (this.viewFilter.GetFirstTrackShown(ref track))
			{
				ViewOptions pViewOptions = this.song.GetTrackViewOptions(track);
				if (this.drawTrack.GetType() == typeof(StaffDraw))
				{
					StaffOptionsDialog staffOptionsDialog = new StaffOptionsDialog(pViewOptions);
					staffOptionsDialog.ShowInTaskbar = false;
					staffOptionsDialog.Owner = Application.Current.MainWindow;
					bool? result = staffOptionsDialog.ShowDialog();
					if (result != true || !staffOptionsDialog.applyChangesToAllTracks)
					{
						return;
					}
				}
				else
				{
					PianoRollOptDlg pianoRollOptDlg = new PianoRollOptDlg(pViewOptions);
					pianoRollOptDlg.ShowInTaskbar = false;
					pianoRollOptDlg.Owner = Application.Current.MainWindow;
					bool? result = pianoRollOptDlg.ShowDialog();
					if (result != true || !pianoRollOptDlg.applyChangesToAllTracks)
					{
						return;
					}
				}
				this.song.SetAllTrackViewOptions(pViewOptions);
			}
		}
		/// <summary>
		/// Returns false with no range selected. Otherwise oSelectIter is first moved to the range
		/// start, even if the dialog is then cancelled, and the method returns true either way.
		/// </summary>
		public override bool SelectionProperties()
		{
			if (this.pSelectionRange != null)
			{
				int pitch = -1;
				Instrument pInst = new Instrument(-1, 255);
				int velocity = 96;
				this.oSelectIter.GoToClosestTimeAfter(this.pSelectionRange.GetStartTime());
				// The dialog starts from the velocity of the note found at the range start, or
				// from 96 when none is found there.
				if (this.oSelectIter.TimeNotEnd() && this.oSelectIter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
				{
					velocity = ((MidiMsgNote)this.oSelectIter.MsgX()).GetVelocity();
				}
				SelectionVelocityDialog selectionVelocityDialog = new SelectionVelocityDialog(velocity);
				selectionVelocityDialog.ShowInTaskbar = false;
				selectionVelocityDialog.Owner = Application.Current.MainWindow;
				bool? result = selectionVelocityDialog.ShowDialog();
				if (result == true)
				{
					this.cmmdProcessor.Execute(new MC_SelectionProperties(this.oSelectIter, this.pSelectionRange.GetStartTime(), this.pSelectionRange.GetEndTime(), selectionVelocityDialog.velocityByPercent, selectionVelocityDialog.newVelocity, selectionVelocityDialog.cresendoVelocity, pInst, pitch));
					this.EnsureSelectIsShown(SubWindow.SelShownEnum.CHECK_PITCH);
				}
				return true;
			}
			return false;
		}
		/// <summary>
		/// MsgX is cast straight to MidiMsgNote, so the null check catches only a null message. On
		/// OK, the slur is encoded by CreateSlurText and stored as a cue-point text message on the
		/// placement track at the dialog's start time.
		/// </summary>
		public override void CreateSlur(SongIter firstNoteIter, SongIter nextNoteIter)
		{
			MidiMsgNote firstNote = (MidiMsgNote)firstNoteIter.MsgX();
			MidiMsgNote nextNote = (MidiMsgNote)nextNoteIter.MsgX();
			if (firstNote != null && nextNote != null)
			{
				SlurWin slurWin = new SlurWin(this.song, firstNoteIter.GetCurrentTime(), firstNote.GetPitch(), -6, nextNote.GetPitch(), -6, true, nextNoteIter.GetCurrentTime() - firstNoteIter.GetCurrentTime());
				slurWin.ShowInTaskbar = false;
				slurWin.Owner = Application.Current.MainWindow;
				bool? result = slurWin.ShowDialog();
				if (result == true)
				{
					string strTxt = "";
					MidiMsgText.CreateSlurText(slurWin.pitchStart, slurWin.offsetStart, slurWin.pitchEnd, slurWin.offsetEnd, slurWin.curveUpward, slurWin.duration, ref strTxt);
					this.oSelectIter.GoToClosestTimeAfter(slurWin.startTime);
					// The selection filter's show type is switched for the insert and then
					// restored, so after the command the iterator again shows the types it showed
					// before.
					if (this.oSelectIter.viewFilter != null)
					{
						this.oSelectIter.viewFilter.SetTempShowType(MidiMsg.MidiMsgType.MIDIMSG_UNDEFINED, -1);
					}
					this.cmmdProcessor.Execute(new MC_PutMsgAtTime(this.oSelectIter, slurWin.startTime, new MidiMsgText(this.uPlacementTrack, MidiMsgText.TextType.TT_CUE_POINT, strTxt)));
					if (this.oSelectIter.viewFilter != null)
					{
						this.oSelectIter.viewFilter.RestoreShowType();
					}
					this.EnsureSelectIsShown(SubWindow.SelShownEnum.CHECK_PITCH);
				}
			}
		}
		/// <summary>
		/// Acts when there is no mouse event, on a double-click, or on a non-left button; a plain
		/// left single-click returns false. Once the dialog has been shown it returns true, whether
		/// or not OK was pressed.
		/// </summary>
		public override bool NoteProperties(MouseEvent me)
		{
			if (me == null || me.doubleClick || !me.leftMouseButton)
			{
				if (this.oSelectIter.OnMsg() && this.oSelectIter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
				{
					if (me == null || me.doubleClick || !me.leftMouseButton)
					{
						MidiMsgNote midiMsgNote = (MidiMsgNote)this.oSelectIter.MsgX();
						int startMeasure = 0;
						int iBeats = 0;
						int iTicks = 0;
						RenroRel.MSong.MidiTime ticksIntoBar = default(RenroRel.MSong.MidiTime);
						// The selection's tick time is split into measure, beat and tick values,
						// which is the form the dialog is given.
						this.song.TicksToBarTime(this.oSelectIter.GetCurrentTime(), ref startMeasure, ref iBeats, ref iTicks, ref ticksIntoBar);
						NotePropertiesDialog notePropertiesDialog = new NotePropertiesDialog(startMeasure, iBeats, iTicks, midiMsgNote, this.song.GetTicksPerQuarter(), true);
						notePropertiesDialog.ShowInTaskbar = false;
						notePropertiesDialog.Owner = Application.Current.MainWindow;
						bool? result = notePropertiesDialog.ShowDialog();
						if (result == true)
						{
							this.cmmdProcessor.Execute(new MC_NoteProperties(this.oSelectIter, notePropertiesDialog.noteVelocity, new RenroRel.MSong.MidiTime(notePropertiesDialog.noteTicks), notePropertiesDialog.noteOffVelocity, notePropertiesDialog.accidentalType, this.oGlobalEdit));
							this.EnsureSelectIsShown(SubWindow.SelShownEnum.CHECK_PITCH);
						}
						return true;
					}
				}
			}
			return false;
		}
		/// <summary>
		/// Needs a range of positive length. A slur is created only when both the start and the end
		/// resolve to a time before the iterator's end; otherwise nothing happens, with no message.
		/// </summary>
		public override void CreateSlurFromNoteRange()
		{
			if (this.pSelectionRange != null && this.pSelectionRange.GetEndTime() - this.pSelectionRange.GetStartTime() > (RenroRel.MSong.MidiTime)0)
			{
				this.oSelectIter.GoToClosestTimeAfter(this.pSelectionRange.GetStartTime());
				if (this.oSelectIter.TimeNotEnd())
				{
					// The end lookup uses a copy, so oSelectIter stays on the first note and both
					// positions can be handed to CreateSlur.
					SongIter songIter = new SongIter(this.oSelectIter);
					songIter.GoToClosestTimeAfter(this.pSelectionRange.GetEndTime());
					if (songIter.TimeNotEnd())
					{
						this.CreateSlur(this.oSelectIter, songIter);
					}
				}
			}
			else
			{
				MessageBox.Show("Select a note or range of notes\nbefore using the create slur command.", "Music MasterWorks", MessageBoxButton.OK, MessageBoxImage.Asterisk);
			}
		}
	}
}
