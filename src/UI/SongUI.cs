/*
 * Holds the editor state for one song: the song, the ordered list of track windows, the command
 * processor with its undo history, the play line and the left edge of the time view. It talks to
 * the WPF view only through the delegates given to the constructor. The audio player is static, so
 * all instances share it, and the first instance to be built receives its play time callbacks.
 * Pointer presses are kept per device in mouseEvents, from press to release, and go to the window
 * under the pointer within the visible range. That range starts at iViewScrollPos and holds at
 * most MaxNumSubWindows windows, and the layout, drawing and scrolling code works within it.
 * Opening or creating a song builds the windows in CreateTracksForSong; CloseCurrentSong resets
 * everything.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Threading;
using System.Windows;
using System.Drawing.Imaging;

using NAudio;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using RenroRel;
using RenroRel.MSong;
using RenroRel.TrackDraw;
using RenroRel.MCommand;

using JalreLin;

/////////////////////////////////////////////////////////////////////
namespace RenroRel.UI
{
	public partial class SongUI
	{
		// DELEGATES
		public delegate void DrawWindow(int iSelectedSubWin = -1);
		public delegate void DrawPlayBars();
		public delegate void CreateScrollBars(int iNumScrollBars);
		public delegate void NewNoteDuration(int iNoteDurationIndex, bool bDotted, bool bTriplet);
		public delegate void GetNoteButtonDur(out int iNoteDurationIndex, out bool bDotted, out bool bTriplet);
		public delegate void UpdateVertScrollPos(int scrollIndex, double dPosition);
		public delegate void UpdateTimeScrollPos(int iLeftBar, int iNumBars);
		public delegate void SetPitchGuideText(string pitchGuideText);
		public delegate void UpdateProgressBar(string taskText, int progressPercent);
		public delegate void MsgBox(string message, int msgType, string header = null);
		/// <summary>
		/// The answer is a number. AskToCloseCurrentSong treats 2 as cancel and 1 as yes, and any
		/// other answer closes the song without saving.
		/// </summary>
		public delegate int QuestionBox(string message, int questionType, string header = null);
		public delegate void PopupMenu(string menuName, List<string> disableItems);
		public delegate void ResetTimer();
		public delegate void SongChanged();

		// CONSTANTS
		public enum ViewTrackType { DEFAULT_VIEW=0, STAFF_VIEW=1, PIANO_ROLL_VIEW=2, DRUM_VIEW=3, WAVE_VIEW=4 };

		// STATIC VARIABLES
		static private VCAudioPlayer audioPlayer = null;

		// MEMBER VARIABLES
		private List<SubWindow> subWindows = new List<SubWindow>();
		/// <summary>
		/// Cached drawer that GetDeviceDraw replaces when the render target changes.
		/// </summary>
		private GenericDraw.DeviceDraw drawDevice = null;
		/// <summary>
		/// Index into subWindows, or -1 when no window is selected, as after a song is closed.
		/// </summary>
		public int iSelectedSubWindow = -1;

		// protected state variables
		private CommandProcessor cmmdProcessor = new CommandProcessor(500, null);
		/// <summary>
		/// One entry for each pressed device and button, added in PointerDown and removed by
		/// MouseClear. Each entry records the window the press started in.
		/// </summary>
		private List<MouseEvent> mouseEvents = new List<MouseEvent>();
		public Song song = null;
		private Chords iterChords;
		/// <summary>
		/// Bar and beat at the left edge of the time view. GoToBar and TimeScroll set them, and
		/// CheckIfPlayLineAndViewPastEnd reads them.
		/// </summary>
		public int iLeftEdgeBars = 0;
		public int iLeftEdgeBeats = 0;
		/// <summary>
		/// The snap grid as a fraction of a whole note, so 1/4 is a quarter note.
		/// SetSnapResBasedOnSong picks this same scale.
		/// </summary>
		private double dSnapResolution = (1.0 / 4.0);
		private int iViewScrollPos;    // first index in range of subWindows that will be displayed within client area
		private MAppGuts mappGuts = new MAppGuts();
		/// <summary>
		/// Play line in ticks. It is where playing, recording and converted notes start, and the
		/// audio player moves it through PlayTimeNotify.
		/// </summary>
		private MidiTime playBarAtTime = new MidiTime(0);

		/// <summary>
		/// The selected note's blink state, toggled by DrawSelected.
		/// </summary>
		private bool bTimerFlash = false;
		private GlobalEdit globalEdit = null;

		/// <summary>
		/// Command count at the last save. ChangedSinceLastSave compares the processor's count with
		/// it.
		/// </summary>
		private int iNumCommandsAtLastSave = 0;
		/// <summary>
		/// Set by the snap dialog, after which automatic snap changes are ignored.
		/// </summary>
		private bool bSnapResolutionSetByUser = false;

		// DELEGATE VARIABLES
		protected DrawWindow DrawWindowFunc;
		protected DrawPlayBars DrawPlayBarsFunc;
		protected CreateScrollBars CreateScrollBarsFunc;
		protected NewNoteDuration NewNoteDurationFunc;
		protected GetNoteButtonDur GetNoteButtonDurFunction;
		protected UpdateVertScrollPos UpdateVertScrollPosFunc;
		protected UpdateTimeScrollPos UpdateTimeScrollPosFunc;
		protected SetPitchGuideText SetPitchGuideTextFunc;
		private UpdateProgressBar UpdateProgressBarFunc;
		protected MsgBox MsgBoxFunc;
		protected QuestionBox QuestionBoxFunc;
		protected PopupMenu PopupMenuFunc;
		protected ResetTimer ResetTimerFunc;
		protected SongChanged SongChangedFunc;

		/////////////////////////////////////////////////////////////////
		// EXTERNALLY (WPF VIEW) CALLABLE FUNCTIONS
		public SongUI(DrawWindow drawWinFunc, DrawPlayBars drawPlyBars, CreateScrollBars crScrBars,
						NewNoteDuration newNoteDur, GetNoteButtonDur gnbd,
						UpdateVertScrollPos updateVScrollPos, UpdateTimeScrollPos updateTScrollPos,
						SetPitchGuideText setPitchGuideText, UpdateProgressBar updateProgBar,
						MsgBox msgBox, QuestionBox qBox, PopupMenu popup, ResetTimer resetT,
						SongChanged songChgd, GlobalEdit glEdit)
		{
			// The player is static, so only the first instance's PlayTimeNotify and AutoStopNotify
			// are wired to it. Later instances use the same player.
			if (audioPlayer == null)
				audioPlayer = new VCAudioPlayer(new VCAudioPlayer.MIDITimeNotify(this.PlayTimeNotify),
											new VCAudioPlayer.AutoStopNotify(this.AutoStopNotify));
			// delegates
			DrawWindowFunc = drawWinFunc;
			DrawPlayBarsFunc = drawPlyBars;
			CreateScrollBarsFunc = crScrBars;
			NewNoteDurationFunc = newNoteDur;
			GetNoteButtonDurFunction = gnbd;
			UpdateVertScrollPosFunc = updateVScrollPos;
			UpdateTimeScrollPosFunc = updateTScrollPos;
			SetPitchGuideTextFunc = setPitchGuideText;
			UpdateProgressBarFunc = updateProgBar;
			MsgBoxFunc = msgBox;
			QuestionBoxFunc = qBox;
			PopupMenuFunc = popup;
			ResetTimerFunc = resetT;
			SongChangedFunc = songChgd;
			globalEdit = glEdit;
			// The chord table is read once for each instance and given to every window created
			// later.
			iterChords = new Chords();
			iterChords.ReadInChords();
		}


		public void PlayTimeNotify(int ticks)
		{
			// Every window gets the new play bar time, but only windows in the visible range can
			// make the view scroll.
			playBarAtTime = (MidiTime)ticks;
			MidiTime newStartTime = new MidiTime(-1);
			for (int i = 0; i < subWindows.Count; i++)
			{
				subWindows[i].SetPlayBarTime(ticks);
				if (i < iViewScrollPos || i >= Math.Min(iViewScrollPos + GlobalSettings.GetIntSetting("MaxNumSubWindows"), subWindows.Count))
					continue;
				// A play line before a visible window's left edge scrolls back to the play line. A
				// play line past a window's last bar start scrolls forward to the largest such bar
				// start. newStartTime stays at -1 when no scroll is needed.
				if ((MidiTime)ticks < subWindows[i].leftEdgeTime)
					newStartTime = (MidiTime)ticks;
				if ((MidiTime)ticks > subWindows[i].LastBarStartTime() && subWindows[i].LastBarStartTime() > (MidiTime)0 && subWindows[i].LastBarStartTime() > newStartTime)
					newStartTime = subWindows[i].LastBarStartTime();
			}
			// When scrolling, the whole window is redrawn. Otherwise only the play bars are
			// redrawn.
			if (newStartTime.ticks != -1)
			{
				ChangeTimePosForAll(newStartTime, false);
				DrawWindowFunc();
			}
			else
				DrawPlayBarsFunc();
			// The player is told once the play line reaches the end of the last note. This reads
			// song, so a song must be open.
			if ((MidiTime)ticks >= song.GetSongLengthWithLastNote())
			{
				audioPlayer.EndOfSongNotify();
			}
		}

		private void AutoStopNotify()
		{
		}

		public bool SongIsOpen()
		{
			return song != null;
		}

		public void NewWaveRecordData()
		{
			DrawWindowFunc(iSelectedSubWindow);
		}

		public void RecordCommand()
		{
			if (!SongIsOpen())
				return;
			// Recording is wave audio when the selected window is a wave window, and MIDI
			// otherwise.
			if (subWindows[iSelectedSubWindow].GetType() == typeof(WaveSubWindow))
			{
				WaveRecord();
			}
			else
			{
				MIDIRecord();
			}
		}


		private void CreateSubWinsForAllTracks()
		{
			// Collects the track of every existing window, controller views included, so that a
			// window is created only for tracks that have none. The first window is selected
			// afterwards.
			List<UInt16> tracksInAWindow = new List<UInt16>();
			for (int i = 0; i < subWindows.Count; i++)
			{
				UInt16 uTrack = 0;
				Byte uChannel = 0;
				Instrument oInst = null;
				subWindows[i].GetDefaultPlacementVars(out uTrack, out uChannel, out oInst);
				tracksInAWindow.Add(uTrack);
			}
			for (UInt16 i = 0; i < song.oTracks.Count; i++)
				if (!tracksInAWindow.Contains(i))
					CreateSubWinForTrack(i);
			CreateScrollBarsFunc(Math.Min(subWindows.Count, GlobalSettings.GetIntSetting("MaxNumSubWindows")));
			SetSelectedSubWindow(0);
		}

		public bool WindowClosing()
		{
			// Playback stops before the save question. A cancel returns false so the main window
			// stays open.
			if (audioPlayer != null)
				audioPlayer.StopPlaying();
			if (ChangedSinceLastSave() && !AskToCloseCurrentSong())
				return false;
			if (audioPlayer != null)
			{
				// The audio process is shut down, with a 200 ms wait before the window may close.
				audioPlayer.ShutdownAudioEXE();
				Thread.Sleep(200);
			}
			return true;
		}

		public void NewTrack(ViewTrackType eType)
		{
			ViewFilter viewFilter = new ViewFilter();
			viewFilter.SetAllTracks(false);
			// The new track's number is the current count of active tracks, and the filter shows
			// only that track.
			UInt16 uNewTrack = song.NumActiveTracks();
			viewFilter.SetTrackShown(uNewTrack, true);
			song.PutTrack((Byte)(uNewTrack % 16), new Instrument((byte)0));
			// The drum view shows channel 9, which is channel 10 in General MIDI's one-based
			// numbering. Other views show the track's default channel.
			if (eType == ViewTrackType.DRUM_VIEW)
				viewFilter.SetChannelShown(9, true);
			else
				viewFilter.SetChannelShown((song.oTracks[uNewTrack].GetDefaultChannel()), true);
			viewFilter.SetInstrumentShown(song.oTracks[uNewTrack].GetDefaultInstrument().instrument, true);

			SubWindow oNewWindow;
			if (eType == ViewTrackType.PIANO_ROLL_VIEW || eType == ViewTrackType.STAFF_VIEW || eType == ViewTrackType.DEFAULT_VIEW)
			{
				NoteSubWindow.NoteTrackType eNewNoteTrackType = NoteSubWindow.NoteTrackType.PIANO_ROLL_VIEW;
				// The default view becomes a staff view when the StaffDefaultTrackType setting is
				// on, and a piano roll otherwise.
				if (eType == ViewTrackType.DEFAULT_VIEW)
				{ if (GlobalSettings.GetBoolSetting("StaffDefaultTrackType")) eNewNoteTrackType = NoteSubWindow.NoteTrackType.STAFF_VIEW; }
				else if (eType == ViewTrackType.STAFF_VIEW)
					eNewNoteTrackType = NoteSubWindow.NoteTrackType.STAFF_VIEW;
				oNewWindow = new NoteSubWindow(song, viewFilter, eNewNoteTrackType, cmmdProcessor, iterChords,
											new SubWindow.NewNoteDuration(SubWinNewNoteDuration),
											new SubWindow.GetNoteDuration(GetNoteButtonDurFunc),
											new SubWindow.UpdateVerticalScroll(UpdateVertScroll),
											new SubWindow.ChgTimePosForAll(ChangeTimePosForAll),
											new SubWindow.SetPitchGuideText(SetPitchGuideTxt),
											new SubWindow.GetSnapResolution(GetSnapResolution),
											new SubWindow.SetSnapResolution(SetSnapResolution),
											new SubWindow.PlayRange(PlayRange),
											new SubWindow.PopupMenu(PopupAMenu),
											new SubWindow.AddWaveToCache(CacheWave),
											globalEdit);
			}
			else if (eType == ViewTrackType.WAVE_VIEW)
			{
				oNewWindow = new WaveSubWindow(song, viewFilter, cmmdProcessor, iterChords,
											new SubWindow.NewNoteDuration(SubWinNewNoteDuration),
											new SubWindow.GetNoteDuration(GetNoteButtonDurFunc),
											new SubWindow.UpdateVerticalScroll(UpdateVertScroll),
											new SubWindow.ChgTimePosForAll(ChangeTimePosForAll),
											new SubWindow.SetPitchGuideText(SetPitchGuideTxt),
											new SubWindow.GetSnapResolution(GetSnapResolution),
											new SubWindow.SetSnapResolution(SetSnapResolution),
											new SubWindow.PlayRange(PlayRange),
											new SubWindow.PopupMenu(PopupAMenu),
											new SubWindow.AddWaveToCache(CacheWave),
											globalEdit, audioPlayer.waveCache);
			}
			else if (eType == ViewTrackType.DRUM_VIEW)
			{
				oNewWindow = new DrumSubWindow(song, viewFilter, cmmdProcessor, iterChords,
											new SubWindow.NewNoteDuration(SubWinNewNoteDuration),
											new SubWindow.GetNoteDuration(GetNoteButtonDurFunc),
											new SubWindow.UpdateVerticalScroll(UpdateVertScroll),
											new SubWindow.ChgTimePosForAll(ChangeTimePosForAll),
											new SubWindow.SetPitchGuideText(SetPitchGuideTxt),
											new SubWindow.GetSnapResolution(GetSnapResolution),
											new SubWindow.SetSnapResolution(SetSnapResolution),
											new SubWindow.PlayRange(PlayRange),
											new SubWindow.PopupMenu(PopupAMenu),
											new SubWindow.AddWaveToCache(CacheWave),
											globalEdit);
			}
			else
				oNewWindow = null;
			subWindows.Add(oNewWindow);
			// The view scrolls so that the new window, appended last, is visible at the bottom,
			// and then it is selected.
			SetViewScrollPos(Math.Max(subWindows.Count - GlobalSettings.GetIntSetting("MaxNumSubWindows"), 0));
			CreateScrollBarsFunc(Math.Min(subWindows.Count, GlobalSettings.GetIntSetting("MaxNumSubWindows")));
			SetSelectedSubWindow(subWindows.Count - 1);
			DrawWindowFunc();
		}

		public bool CacheWave(string origWaveFileName, bool useOrigNameForCacheKey,
								Song song, out string wavFileName, out int numRep)
		{
			// Passes the request straight to the shared player's wave cache.
			return audioPlayer.CacheWave(origWaveFileName, useOrigNameForCacheKey, song, out wavFileName, out numRep);
		}

		public void PopupAMenu(string menuName, List<string> disableItems)
		{
			PopupMenuFunc(menuName, disableItems);
		}

		public void SetPitchGuideTxt(string pitchGuideText)
		{
			SetPitchGuideTextFunc(pitchGuideText);
		}

		public void ChangeTimePosForAll(MidiTime newStartTime, bool resetSelection)
		{
			MidiTime errorBeyondMeasure = new MidiTime(0);
			int iLeftBars = 0, iLeftBeats = 0, iLeftParts = 0;
			bool bLastPartEmpty;
			// errorBeyondMeasure is the part of the time that TicksToBarTime cannot express in
			// bars, beats and parts. Subtracting it moves the start back onto that position. The
			// left bar number then sets the time scroll bar.
			song.TicksToBarTime(newStartTime, ref iLeftBars, ref iLeftBeats, ref iLeftParts, ref errorBeyondMeasure);
			newStartTime.ticks -= errorBeyondMeasure.ticks;
			for (int i = 0; i < subWindows.Count; i++)
				subWindows[i].SetLeftEdgeTime(newStartTime, resetSelection);
			// The bar count is raised by one when the song's last part is empty, so that bar can
			// also be scrolled to.
			int totalNumBars = song.GetNumBarsInSong(out bLastPartEmpty);
			if (bLastPartEmpty) totalNumBars++;
			UpdateTimeScrollPosFunc(iLeftBars, totalNumBars);
		}

		/// <summary>
		/// The selected window's track is deleted. The last remaining track cannot be deleted.
		/// </summary>
		public void DeleteTrack()
		{
			if (!SongIsOpen() || iSelectedSubWindow < 0)
				return;
			if (song.NumActiveTracks() <= 1)
			{
				MsgBoxFunc("Cannot delete the last track in the song.", 1);
				return;
			}
			UInt16 uTrack = 0, uShownTrack = 0;
			// The track removed is the first one shown by the selected window.
			subWindows[iSelectedSubWindow].GetViewFilter().GetFirstTrackShown(ref uTrack);
			cmmdProcessor.Execute(new MC_DeleteTrack(song, uTrack));
			// The track's window goes together with its controller view.
			subWindows.RemoveAll(w => w.GetViewFilter().GetFirstTrackShown(ref uShownTrack) && uShownTrack == uTrack);
			// Keeps the scroll position in range after windows are removed.
			iViewScrollPos = Math.Max(0, Math.Min(iViewScrollPos, subWindows.Count - GlobalSettings.GetIntSetting("MaxNumSubWindows")));
			// Tracks after the removed one shift down, so each window of a later track is pointed
			// at its new track number.
			for (int i = 0; i < subWindows.Count; i++)
				if (subWindows[i].GetViewFilter().GetFirstTrackShown(ref uShownTrack) && uShownTrack > uTrack)
					subWindows[i].SetViewedTrack((UInt16)(uShownTrack - 1));
			CreateScrollBarsFunc(Math.Min(subWindows.Count, GlobalSettings.GetIntSetting("MaxNumSubWindows")));
			// Selects the first window. SetSelectedSubWindow skips deselecting an old index that
			// now lies past the end of the list.
			SetSelectedSubWindow(0);
			DrawWindowFunc();
		}

		public void DoubleClick(Int32 id, double X, double Y)
		{
			// A double click is handled as a left button release with the double click flag set.
			PointerUp(id, true, X, Y, true);
		}

		public void MouseDown(Int32 id, bool bLeftMouseButton, double X, double Y)
		{
			PointerDown(id, bLeftMouseButton, X, Y);
		}

		public void MouseUp(Int32 id, bool bLeftMouseButton, double X, double Y)
		{
			PointerUp(id, bLeftMouseButton, X, Y);
		}

		public void MouseMove(Int32 id, double X, double Y, ref DrawRect selectRect, ref char cDrawSymbol)
		{
			PointerMove(id, X, Y, ref selectRect, ref cDrawSymbol);
		}

		public void TouchDown(Int32 id, double X, double Y)
		{
			// Touch input is handled as the left button.
			PointerDown(id, true, X, Y);
		}

		public void TouchUp(Int32 id, double X, double Y)
		{
			PointerUp(id, true, X, Y);
		}

		public void TouchMove(Int32 id, double X, double Y, ref DrawRect selectRect, ref char cDrawSymbol)
		{
			PointerMove(id, X, Y, ref selectRect, ref cDrawSymbol);
		}

		private void PointerDown(Int32 id, bool bLeftMouseButton, double X, double Y)
		{
			// Any older press of the same device and button is dropped first, so each device and
			// button has at most one pending press after this.
			MouseClear(id, bLeftMouseButton);
			for (int i = iViewScrollPos; i < Math.Min(iViewScrollPos + GlobalSettings.GetIntSetting("MaxNumSubWindows"), subWindows.Count); i++)
			{
				// The bounds are inclusive. Hitting a window selects it, stores the press with the
				// window's index, and passes the press to that window.
				if (X >= subWindows[i].subWinRect.Left && X <= subWindows[i].subWinRect.Right &&
					Y >= subWindows[i].subWinRect.Top && Y <= subWindows[i].subWinRect.Bottom)
				{
					if (i != iSelectedSubWindow)
					{
						SetSelectedSubWindow(i);
						DrawWindowFunc();
					}
					MouseEvent oNewMouseEvent = new MouseEvent(id, bLeftMouseButton, X, Y, i);
					mouseEvents.Add(oNewMouseEvent);
					subWindows[i].PointerDown(oNewMouseEvent);
				}
			}
		}

		private void PointerUp(Int32 id, bool bLeftMouseButton, double X, double Y, bool doubleClick = false)
		{
			bool bRedrawWindows = false;
			// Every pending press of this device, with either button, is checked. A release
			// reaches a window only if it happens inside the window where the press started; a
			// release elsewhere is dropped.
			for (int j = 0; j < mouseEvents.Count; j++)
			{
				if (mouseEvents[j].deviceID == id)
				{
					mouseEvents[j].upX = X;
					mouseEvents[j].upY = Y;
					for (int i = iViewScrollPos; i < Math.Min(iViewScrollPos + GlobalSettings.GetIntSetting("MaxNumSubWindows"), subWindows.Count); i++)
					{
						if (i == mouseEvents[j].subWindow &&
							subWindows[i].subWinRect.Contains((float)(X), (float)(Y)))
						{
							mouseEvents[j].doubleClick = doubleClick;
							MEnums.MouseDownArea result = subWindows[i].PointerUp(mouseEvents[j]);
							// A redraw is needed when the selection changed or the window reports
							// a hit area. The instrument select area also opens that window's view
							// settings.
							if (SetSelectedSubWindow(i) || result != MEnums.MouseDownArea.NONE)
								bRedrawWindows = true;
							if (result == MEnums.MouseDownArea.INSTRUMENT_SELECT_AREA)
							{
								ViewSettingsCmmd();
								bRedrawWindows = true;
							}
						}
					}
				}
			}
			// Only the press with the released button is cleared.
			MouseClear(id, bLeftMouseButton);
			if (bRedrawWindows)
			{
				DrawWindowFunc();
				// The timer is restarted only after a redraw.
				ResetTimerFunc();
			}
		}

		public int MouseWheel(double X, double Y, int Delta)
		{
			// Returns the index within the visible range, or -1 when no window is hit. Example:
			// with the scroll position at 2, a hit on window 3 returns 1.
			for (int i = iViewScrollPos; i < Math.Min(iViewScrollPos + GlobalSettings.GetIntSetting("MaxNumSubWindows"), subWindows.Count); i++)
				if (subWindows[i].subWinRect.Contains((float)(X), (float)(Y)))
					return i - iViewScrollPos;
			return -1;
		}

		private void ViewSettingsCmmd()
		{
			subWindows[iSelectedSubWindow].OpenViewSettings();
		}

		public bool SubWinHasMIDIControllers(int iSubWin)
		{
			// A copy of the window's selection iterator is narrowed to control change messages, so
			// the cast below holds. The whole song is scanned, and the result is true if any
			// controller differs from its default value.
			SongIter iter = new SongIter(subWindows[iSubWin].oSelectIter);
			iter.viewFilter.SetShowOnlyType(MidiMsg.MidiMsgType.MIDIMSG_CONTROLCHANGE);
			bool foundMIDIController = false;
			iter.GoToClosestTimeAfter((MidiTime)0);
			while (iter.TimeNotEnd())
			{
				iter.MsgToTop();
				while (iter.MsgNotEnd())
				{
					if (!((MidiMsgControlChange)(iter.MsgX())).IsDefaultValue())
						foundMIDIController = true;
					iter.MsgNext();
				}
				iter.TimeNext();
			}
			return foundMIDIController;
		}

		private void PointerMove(Int32 id, double X, double Y, ref DrawRect selectRect, ref char cDrawSymbol)
		{
			bool bFoundEvent = false;
			// While a press of this device is pending, a drag reaches only the window the press
			// started in, and only while the pointer is inside it.
			for (int j = 0; j < mouseEvents.Count; j++)
				if (mouseEvents[j].deviceID == id)
				{
					bFoundEvent = true;
					if (mouseEvents[j].subWindow >= 0)	// dragging
						for (int i = iViewScrollPos; i < Math.Min(iViewScrollPos + GlobalSettings.GetIntSetting("MaxNumSubWindows"), subWindows.Count); i++)
							if (i == mouseEvents[j].subWindow &&
								subWindows[i].subWinRect.Contains((float)(X), (float)(Y)))
							{
								subWindows[i].PointerDrag(mouseEvents[j], X, Y, ref selectRect, ref cDrawSymbol);
								if (SetSelectedSubWindow(i))
									DrawWindowFunc();
							}
				}
			// With no press pending, the move is a hover passed to the window under the pointer.
			if (!bFoundEvent)
			{
				for (int i = iViewScrollPos; i < Math.Min(iViewScrollPos + GlobalSettings.GetIntSetting("MaxNumSubWindows"), subWindows.Count); i++)
					if (subWindows[i].subWinRect.Contains((float)(X), (float)(Y)))
						subWindows[i].PointerMove(X, Y, ref selectRect, ref cDrawSymbol);
			}
		}

		private void MouseClear(Int32 idToClear, bool bLeftMouseButton)
		{
			for (int i = 0; i < mouseEvents.Count; i++)
				if (mouseEvents[i].deviceID == idToClear && mouseEvents[i].leftMouseButton == bLeftMouseButton)
				{
					// The window is told before the press is dropped from the list.
					subWindows[mouseEvents[i].subWindow].MouseClear(mouseEvents[i]);
					mouseEvents.RemoveAt(i);
				}
		}

		public void CalcTrackWindowRects(DrawRect drawArea)
		{
			int heightPixelsUsed = 0;
			List<int> containerList = new List<int>();
			int numPercentContainers = 0;
			// First pass: each visible window with a heightPercentOfTotal above 0 gets that share
			// of the area height, in whole pixels.
			for (int i = iViewScrollPos; i < iViewScrollPos + Math.Min(subWindows.Count, GlobalSettings.GetIntSetting("MaxNumSubWindows")); i++)
			{
				if (subWindows[i].heightPercentOfTotal > 0.0)
				{
					int heightInPixels = (int)(drawArea.Height * subWindows[i].heightPercentOfTotal / 100.0);
					containerList.Add(heightInPixels);
					heightPixelsUsed += heightInPixels;
					numPercentContainers++;
				}
			}
			int heightPixelsRemaining = (int)(drawArea.Height - heightPixelsUsed);
			int heightPixelsPossibleLeft = heightPixelsRemaining;
			int yPos = (int)drawArea.Top;
			int j = 0;
			for (int i = iViewScrollPos; i < iViewScrollPos + Math.Min(subWindows.Count, GlobalSettings.GetIntSetting("MaxNumSubWindows")); i++)
			{
				int heightOfContainer;
				if (subWindows[i].heightPercentOfTotal > 0.0)
				{
					heightOfContainer = containerList[j];
					j++;
				}
				else if (i == (iViewScrollPos + Math.Min(subWindows.Count, GlobalSettings.GetIntSetting("MaxNumSubWindows")) - (numPercentContainers - j) - 1))
					heightOfContainer = heightPixelsPossibleLeft;
				else
				{
					heightOfContainer = heightPixelsRemaining / (Math.Min(subWindows.Count, GlobalSettings.GetIntSetting("MaxNumSubWindows")) - numPercentContainers);
					heightPixelsPossibleLeft -= heightOfContainer;
				}
				DrawRect subWinRect = default(DrawRect);
				subWinRect.Left = drawArea.Left;
				subWinRect.Width = drawArea.Right - drawArea.Left;
				subWinRect.Top = yPos;
				// One pixel is taken off each height, which leaves a one-pixel gap between stacked
				// windows.
				subWinRect.Height = heightOfContainer - 1;
				yPos += heightOfContainer;
				subWindows[i].SetWindowRect(subWinRect);
			}
		}

		public List<DrawRect> GetSubWinPlayBarRects()
		{
			List<DrawRect> playBarRects = new List<DrawRect>();
			// One rectangle for each visible window, in display order.
			for (int i = iViewScrollPos; i < iViewScrollPos + Math.Min(subWindows.Count, GlobalSettings.GetIntSetting("MaxNumSubWindows")); i++)
				playBarRects.Add(subWindows[i].GetSubWinPlayBarRect());
			return playBarRects;
		}

		public void DrawWhiteout(object twoDRenderTarget)
		{
			BaseTrackDraw.ClearAll(twoDRenderTarget, true);
		}


		public bool GetShownTrackScrollPos(int shownTrackIndex, out double initialScrollVal)
		{
			// shownTrackIndex counts from the top visible window, not from the start of the list.
			return subWindows[shownTrackIndex + iViewScrollPos].GetVertScrollPos(out initialScrollVal, (int)subWindows[shownTrackIndex + iViewScrollPos].subWinRectWithBorder.Height);
		}


		public void GetShownTrackRects(int iShownTrackIndex, ref DrawRect trackRect, ref DrawRect trackRectWithBorder)
		{
			trackRect = subWindows[iShownTrackIndex + iViewScrollPos].subWinRect;
			trackRectWithBorder = subWindows[iShownTrackIndex + iViewScrollPos].subWinRectWithBorder;
		}


		public void Draw(object renderTarget, DrawRect drawArea, double xTranslate, double yTranslate, int justShownTrack = -1)
		{
			// With no song, the area is only cleared.
			if (song == null)
			{
				BaseTrackDraw.ClearAll(renderTarget, false);
				return;
			}
			// The layout is worked out again on every draw, so size changes take effect at once.
			CalcTrackWindowRects(drawArea);
			// justShownTrack is an absolute list index. When it is given, only that window's
			// rectangle is cleared and redrawn; -1 redraws all visible windows.
			if (justShownTrack == -1)
				BaseTrackDraw.ClearAll(renderTarget, true);
			else
				BaseTrackDraw.ClearRect(renderTarget, subWindows[justShownTrack].subWinRect);
			for (int i = 0; i < Math.Min(subWindows.Count, GlobalSettings.GetIntSetting("MaxNumSubWindows")); i++)
			{
				if (justShownTrack != -1 && i + iViewScrollPos != justShownTrack)
					continue;
				bool selectedSubWindow = (iSelectedSubWindow == (i + iViewScrollPos));
				SubWindow.MasterSlave eMasterSlave = SubWindow.MasterSlave.NEITHER;
				// A window is drawn as master when the next visible window has a master, which is
				// its controller view, and as slave when it has a master itself.
				if (i < Math.Min(subWindows.Count, GlobalSettings.GetIntSetting("MaxNumSubWindows")) - 1 &&
					subWindows[i + iViewScrollPos + 1].masterSubWindow != null)
					eMasterSlave = SubWindow.MasterSlave.MASTER;
				else if (subWindows[i + iViewScrollPos].masterSubWindow != null)
					eMasterSlave = SubWindow.MasterSlave.SLAVE;
				subWindows[i + iViewScrollPos].Draw(GetDeviceDraw(renderTarget), selectedSubWindow, eMasterSlave, xTranslate, yTranslate);
			}
		}

		public void DrawSelected(object renderToTarget, bool resetFlash)
		{
			if (!SongIsOpen())
				return;
			// resetFlash forces the highlight on. Otherwise each call flips it, so repeated timer
			// calls make the selected note blink.
			if (resetFlash)
				bTimerFlash = true;
			else
				bTimerFlash = !bTimerFlash;
			subWindows[iSelectedSubWindow].DrawSelectedNote(GetDeviceDraw(renderToTarget), bTimerFlash);
		}

		public void NewSong()
		{
			if (!AskToCloseCurrentSong())
				return;
			CloseCurrentSong();
			song = new Song();
			// A new song starts with one track using instrument 0.
			song.PutTrack(0, new Instrument((byte)0));
			CreateTracksForSong();
		}

		public void CloseSongCmmd()
		{
			StopPlaying();
			// If the user cancels, the song stays open, but the window is still redrawn.
			if (AskToCloseCurrentSong())
				CloseCurrentSong();
			DrawWindowFunc();
		}

		private void CloseCurrentSong()
		{
			// Resets the view state so that no index into the old window list survives.
			song = null;
			iLeftEdgeBars = iLeftEdgeBeats = 0;
			subWindows.Clear();
			iViewScrollPos = 0;
			iSelectedSubWindow = -1;
			// A new or opened song starts with its own undo history and reads as unchanged.
			cmmdProcessor = new CommandProcessor(500, null);
			iNumCommandsAtLastSave = 0;
		}

		public bool CanSave()
		{
			// Saving is offered when there are changes, or when the song has never been saved and
			// so has no file name.
			return song != null && (ChangedSinceLastSave() || song.GetFileName() == null);
		}

		public bool ChangedSinceLastSave()
		{
			return (cmmdProcessor.NumCommandsExecuted() != iNumCommandsAtLastSave);
		}

		private bool AskToCloseCurrentSong()
		{
			if (SongIsOpen() && ChangedSinceLastSave())
			{
				int response = QuestionBoxFunc("Save changes to current song?", 1);
				if (response == 2)  // cancel
					return false;
				else if (response == 1) // yes
				{
					// If saving fails or its dialog is cancelled, the song is kept open.
					if (!SongSave())
						return false;
				}
			}
			return true;
		}

		public bool SongSave()
		{
			if (!SongIsOpen())
				return false;
			// A song without a file name goes through the Save As dialog.
			if (song.GetFileName() == null)
				return SongSaveAs();

			if (mappGuts.SaveSong(song.GetFileName(), song, false))
			{
				// The command count is recorded only after a successful write.
				iNumCommandsAtLastSave = cmmdProcessor.NumCommandsExecuted();
				return true;
			}
			return false;
		}

		private void CreateSubWinForTrack(UInt16 uTrack)
		{
			ViewFilter viewFilter = new ViewFilter();
			viewFilter.SetAllTracks(false);
			viewFilter.SetTrackShown(uTrack, true);
			// A default channel or instrument of 255 makes the filter show all channels or all
			// instruments. Otherwise only the track's default is shown.
			if (song.oTracks[uTrack].GetDefaultChannel() == 255)
				viewFilter.SetAllChannels(true);
			else
				viewFilter.SetChannelShown((song.oTracks[uTrack].GetDefaultChannel()), true);
			if (song.oTracks[uTrack].GetDefaultInstrument().instrument == 255)
				viewFilter.SetAllInstruments(true);
			else
				viewFilter.SetInstrumentShown((song.oTracks[uTrack].GetDefaultInstrument().instrument), true);
			// A track on channel 9 always gets a drum window that shows every instrument. A track
			// with only cue points gets a wave window. Any other track gets a note window of the
			// type saved in the track's view options.
			if (song.oTracks[uTrack].GetDefaultChannel() == 9)
			{
				viewFilter.SetAllInstruments(true);
				subWindows.Add(new DrumSubWindow(song, viewFilter, cmmdProcessor, iterChords,
											new SubWindow.NewNoteDuration(SubWinNewNoteDuration),
											new SubWindow.GetNoteDuration(GetNoteButtonDurFunc),
											new SubWindow.UpdateVerticalScroll(UpdateVertScroll),
											new SubWindow.ChgTimePosForAll(ChangeTimePosForAll),
											new SubWindow.SetPitchGuideText(SetPitchGuideTxt),
											new SubWindow.GetSnapResolution(GetSnapResolution),
											new SubWindow.SetSnapResolution(SetSnapResolution),
											new SubWindow.PlayRange(PlayRange),
											new SubWindow.PopupMenu(PopupAMenu),
											new SubWindow.AddWaveToCache(audioPlayer.CacheWave),
											globalEdit));
			}
			else if (song.TrackHasOnlyCuePoints(uTrack))
			{
				subWindows.Add(new WaveSubWindow(song, viewFilter, cmmdProcessor, iterChords,
											new SubWindow.NewNoteDuration(SubWinNewNoteDuration),
											new SubWindow.GetNoteDuration(GetNoteButtonDurFunc),
											new SubWindow.UpdateVerticalScroll(UpdateVertScroll),
											new SubWindow.ChgTimePosForAll(ChangeTimePosForAll),
											new SubWindow.SetPitchGuideText(SetPitchGuideTxt),
											new SubWindow.GetSnapResolution(GetSnapResolution),
											new SubWindow.SetSnapResolution(SetSnapResolution),
											new SubWindow.PlayRange(PlayRange),
											new SubWindow.PopupMenu(PopupAMenu),
											new SubWindow.AddWaveToCache(audioPlayer.CacheWave),
											globalEdit, audioPlayer.waveCache));
			}
			else
			{
				subWindows.Add(new NoteSubWindow(song, viewFilter, (NoteSubWindow.NoteTrackType)(song.oTracks[uTrack].oViewOptions.GetTrackType()), cmmdProcessor, iterChords,
											new SubWindow.NewNoteDuration(SubWinNewNoteDuration),
											new SubWindow.GetNoteDuration(GetNoteButtonDurFunc),
											new SubWindow.UpdateVerticalScroll(UpdateVertScroll),
											new SubWindow.ChgTimePosForAll(ChangeTimePosForAll),
											new SubWindow.SetPitchGuideText(SetPitchGuideTxt),
											new SubWindow.GetSnapResolution(GetSnapResolution),
											new SubWindow.SetSnapResolution(SetSnapResolution),
											new SubWindow.PlayRange(PlayRange),
											new SubWindow.PopupMenu(PopupAMenu),
											new SubWindow.AddWaveToCache(CacheWave),
											globalEdit));
			}
		}

		private int GetNoteButtonDurFunc()
		{
			int iNoteIndex;
			bool bDotted, bTriplet;
			GetNoteButtonDurFunction(out iNoteIndex, out bDotted, out bTriplet);

			// Index 0 to 6 picks 1/64 up to a whole note, and ticks are ticks per quarter × 4 ×
			// that fraction. Example at 480 per quarter: index 4 gives 480, dotted gives 720,
			// triplet gives 320, and dotted triplet gives 480. The cast truncates.
			float[] durationArray = new float[] { 1.0f / 64.0f, 1.0f / 32.0f, 1.0f / 16.0f, 1.0f / 8f, 1.0f / 4f, 1.0f / 2f, 1.0f / 1f };
			float fNoteDuration = song.GetTicksPerQuarter() * 4.0f * durationArray[iNoteIndex];
			if (bDotted)
				fNoteDuration *= (1.5f);
			if (bTriplet)
				fNoteDuration *= ((2.0f / 3.0f));
			return (int)(fNoteDuration);
		}

		private void SetSnapResBasedOnSong()
		{
			float[] snapResBasedOnSong = new float[] { 1.0f / 32.0f, 1.0f / 16.0f, 1.0f / 12.0f, 1.0f / 8.0f, 1.0f / 6.0f, 1.0f / 4.0f };
			// The shortest note is capped at a quarter and given as a fraction of a whole note.
			double lowestDuration = (Math.Min(song.GetLowestNoteDuration(false), song.GetTicksPerQuarter()) / (4.0 * song.GetTicksPerQuarter()));
			double chosenSnap = snapResBasedOnSong[0];
			// Scans from the coarsest snap down, taking the first one whose midpoint with the next
			// finer snap does not exceed the shortest note; index 0 is the fallback. Example: a
			// shortest note of 1/16 (0.0625) fails the midpoints 0.208, 0.146, 0.104 and 0.073,
			// then passes 0.047 and gives 1/16.
			for (int i = snapResBasedOnSong.Length - 1; i >= 0; i--)
				if (i == 0 || lowestDuration >= ((snapResBasedOnSong[i] + snapResBasedOnSong[i - 1]) / 2.0))
				{
					chosenSnap = snapResBasedOnSong[i];
					break;
				}
			// This goes through SetSnapResolution, so a snap chosen by the user is kept.
			SetSnapResolution(chosenSnap);
		}
		private void CreateTracksForSong()
		{
			// The wave cache is prepared for this song before any wave window is built with
			// audioPlayer.waveCache.
			audioPlayer.SetupWaveCache(song);
			SetSnapResBasedOnSong();
			for (UInt16 i = 0; i < song.oTracks.Count; i++)
			{
				CreateSubWinForTrack(i);
				// A controller view is added right after each track window whose track has
				// controllers with non-default values.
				if (SubWinHasMIDIControllers(subWindows.Count - 1))
					CreateControllerView(subWindows.Count - 1);
			}
			// The play line is reset to 0, then the window is drawn, the scroll bars are built and
			// the first window is selected.
			playBarAtTime = (MidiTime)0;
			DrawWindowFunc();
			CreateScrollBarsFunc(Math.Min(subWindows.Count, GlobalSettings.GetIntSetting("MaxNumSubWindows")));
			SetSelectedSubWindow(0);
		}


		public void SubWinNewNoteDuration(int iNoteIndex, bool bDotted, bool bTriplet)
		{
			NewNoteDurationFunc(iNoteIndex, bDotted, bTriplet);
			// The snap is worked out again from the song after the note duration changes.
			SetSnapResBasedOnSong();
		}

		public void UpdateVertScroll(SubWindow caller, double dVertScrollPos)
		{
			// Only a caller in the visible range moves a scroll bar. The index passed is counted
			// from the top visible window.
			for (int i = 0; i < subWindows.Count; i++)
				if (subWindows[i] == caller && i >= iViewScrollPos && i < iViewScrollPos + GlobalSettings.GetIntSetting("MaxNumSubWindows"))
					UpdateVertScrollPosFunc(i - iViewScrollPos, dVertScrollPos);
		}

		public void TimeScroll(int scrollValue)
		{
			// Ignored unless a song with a length above 0 is open. The scroll value becomes the
			// left edge bar, at beat 0.
			if (SongIsOpen() && song.GetSongLength() > (MidiTime)0)
			{
				iLeftEdgeBars = scrollValue;
				iLeftEdgeBeats = 0;
				MidiTime newStartTime = new MidiTime(0);
				song.BarTimeToTicks(iLeftEdgeBars, iLeftEdgeBeats, 0, ref newStartTime);
				ChangeTimePosForAll(newStartTime, true);
				DrawWindowFunc();
			}
		}

		public bool CanScrollTracks()
		{
			return subWindows.Count > GlobalSettings.GetIntSetting("MaxNumSubWindows");
		}

		public int NumTrackScrollPositions()
		{
			return Math.Max(subWindows.Count - GlobalSettings.GetIntSetting("MaxNumSubWindows"), 0);
		}

		public void MajorVerticalScroll(double scrollValue, bool forceRefresh)
		{
			NumTrackScrollPositions();	// ignore truncation error, scroll position will stay within bounds
			// Adding 0.1 before truncating keeps values just under a whole number from dropping a
			// step. Example: 2.95 gives 3.
			int newPos = (int)(scrollValue + 0.1);
			if (SetViewScrollPos(newPos) || forceRefresh)
			{
				CreateScrollBarsFunc(Math.Min(subWindows.Count, GlobalSettings.GetIntSetting("MaxNumSubWindows")));
				DrawWindowFunc();
			}
		}

		public void CheckSelectedSubWindow()
		{
			// If the selection has scrolled out of view, the top visible window becomes selected.
			if (iSelectedSubWindow < iViewScrollPos || iSelectedSubWindow >= Math.Min(iViewScrollPos + GlobalSettings.GetIntSetting("MaxNumSubWindows"), subWindows.Count))
				SetSelectedSubWindow(iViewScrollPos);
		}

		public bool SetSelectedSubWindow(int iSubSel)
		{
			// Returns true only when the selection actually changes. An old index is deselected
			// only if it is still in range, but the new index is not checked.
			if (iSubSel != iSelectedSubWindow)
			{
				if (iSelectedSubWindow >= 0 && iSelectedSubWindow < subWindows.Count)
					subWindows[iSelectedSubWindow].SetSelectedTrack(false);
				iSelectedSubWindow = iSubSel;
				subWindows[iSelectedSubWindow].SetSelectedTrack(true);
				return true;
			}
			return false;
		}

		public bool SetViewScrollPos(int iNewPos)
		{
			if (iNewPos != iViewScrollPos)
			{
				iViewScrollPos = iNewPos;
				// A controller view is never left as the top visible window: the position moves
				// down past it. If the position then goes beyond the last valid one, it is set to
				// that last position, moving up one when that lands on a controller view so its
				// parent is shown with it. Example: 8 windows with 5 shown gives a last position
				// of 3.
				if (iViewScrollPos < subWindows.Count && subWindows[iViewScrollPos].GetType() == typeof(ControllerSubWindow))
					iViewScrollPos++;
				if (iViewScrollPos > subWindows.Count - GlobalSettings.GetIntSetting("MaxNumSubWindows"))
				{
					iViewScrollPos = Math.Max(0, subWindows.Count - GlobalSettings.GetIntSetting("MaxNumSubWindows"));
					if (iViewScrollPos > 0 && subWindows[iViewScrollPos].GetType() == typeof(ControllerSubWindow))
						iViewScrollPos--;
				}
				// Returns true whenever the requested position differed from the current one, even
				// if limiting brings it back to the same value.
				CheckSelectedSubWindow();
				return true;
			}
			return false;
		}

		public void WithinTrackVerticalScroll(int iShownTrackIndex, double scrollValue)
		{
			// The index counts from the top visible window.
			subWindows[iViewScrollPos + iShownTrackIndex].SetVertScrollPos(scrollValue);
		}

		public void RenderSizeChanged(bool resetScrollBars)
		{
			for (int i = 0; i < subWindows.Count; i++)
				subWindows[i].RenderSizeChanged();
			if (resetScrollBars)
				CreateScrollBarsFunc(Math.Min(subWindows.Count, GlobalSettings.GetIntSetting("MaxNumSubWindows")));
		}

		public void AddLyricAtRClick()
		{
			subWindows[iSelectedSubWindow].AddLyricAtRClick();
			DrawWindowFunc();
		}

		public void ChangeLyricAtRClick()
		{
			subWindows[iSelectedSubWindow].ChangeLyricAtRClick();
			DrawWindowFunc();
		}

		public void DeleteLyricAtRClick()
		{
			subWindows[iSelectedSubWindow].DeleteLyricAtRClick();
			DrawWindowFunc();
		}

		public void CreateSlurFromNoteRange()
		{
			subWindows[iSelectedSubWindow].CreateSlurFromNoteRange();
		}

		public void ChangeSlur()
		{
			subWindows[iSelectedSubWindow].ChangeSlurAtRClick();
			DrawWindowFunc();
		}

		public void DeleteSlur()
		{
			subWindows[iSelectedSubWindow].DeleteSlurAtRClick();
			DrawWindowFunc();
		}

		public void InsertSpaceAtSelect()
		{
			subWindows[iSelectedSubWindow].InsertSpaceAtSelect();
			DrawWindowFunc();
		}

		public void InsertSpaceAtRClick()
		{
			subWindows[iSelectedSubWindow].InsertSpaceAtRClick();
			DrawWindowFunc();
		}

		public void InsertWaveAtClick()
		{
			subWindows[iSelectedSubWindow].InsertWaveAtClick();
			DrawWindowFunc();
		}

		public void DeleteSpaceAtRClick()
		{
			subWindows[iSelectedSubWindow].DeleteSpaceAtRClick();
			DrawWindowFunc();
		}

		public void DeleteSpaceAtSelect()
		{
			subWindows[iSelectedSubWindow].DeleteSpaceAtSelect();
			DrawWindowFunc();
		}

		public void SelectTimeRange()
		{
			subWindows[iSelectedSubWindow].SelectTimeRange();
			DrawWindowFunc();
		}

		public void SelectAll()
		{
			subWindows[iSelectedSubWindow].SelectAll();
			DrawWindowFunc();
		}

		public bool SelectionProperties()
		{
			if (subWindows[iSelectedSubWindow].SelectionProperties())
			{
				DrawWindowFunc();
				return true;
			}
			return false;
		}

		public bool Transpose()
		{
			if (subWindows[iSelectedSubWindow].Transpose())
			{
				DrawWindowFunc();
				return true;
			}
			return false;
		}

		public bool Quantize()
		{
			if (subWindows[iSelectedSubWindow].Quantize())
			{
				DrawWindowFunc();
				return true;
			}
			return false;
		}

		public bool NoteProperties()
		{
			if (subWindows[iSelectedSubWindow].NoteProperties(null))
			{
				DrawWindowFunc();
				return true;
			}
			return false;
		}

		public double GetSnapResolution()
		{
			return dSnapResolution;
		}

		private void SetSnapResolution(double dSnapRes)
		{
			if (!bSnapResolutionSetByUser)
				dSnapResolution = dSnapRes;
		}

		public void UserViewOptions()
		{
			if (subWindows.Count <= 0 || iSelectedSubWindow < 0)
				return;
			subWindows[iSelectedSubWindow].UserViewOptions();
			DrawWindowFunc();
		}

		public string GetSongFileName()
		{
			return song.GetFileName();
		}

		public string GetSongTitle()
		{
			return song.GetTitle();
		}

		public void CheckIfPlayLineAndViewPastEnd()
		{
			// After an undo or redo the song may be shorter. A play line past the last note is
			// pulled back to it, and a left edge past it moves the view to the song's end.
			if (playBarAtTime > song.GetSongLengthWithLastNote())
				PlayTimeNotify(song.GetSongLengthWithLastNote().ticks);
			MidiTime newStartTime = default(MidiTime);
			song.BarTimeToTicks(iLeftEdgeBars, iLeftEdgeBeats, 0, ref newStartTime);
			if (newStartTime > song.GetSongLengthWithLastNote())
				ChangeTimePosForAll(song.GetSongLength(), true);
		}

		public bool CanUndo()
		{
			return cmmdProcessor.CanUndo();
		}

		public bool CanRedo()
		{
			return cmmdProcessor.CanRedo();
		}

		public void DoUndo()
		{
			if (!cmmdProcessor.CanUndo())
				return;
			// Playback stops before the song is changed.
			StopPlaying();
			cmmdProcessor.Undo();
			CheckIfPlayLineAndViewPastEnd();
			DrawWindowFunc();
		}

		public void DoRedo()
		{
			if (!cmmdProcessor.CanRedo())
				return;
			StopPlaying();
			cmmdProcessor.Redo();
			CheckIfPlayLineAndViewPastEnd();
			DrawWindowFunc();
		}

		public void PasteAtSelect()
		{
			if (subWindows.Count <= 0 || iSelectedSubWindow < 0)
				return;
			subWindows[iSelectedSubWindow].PasteAtSelect();
			DrawWindowFunc();
		}


		public void PasteAtRClick()
		{
			if (subWindows.Count <= 0 || iSelectedSubWindow < 0)
				return;
			subWindows[iSelectedSubWindow].PasteAtRClick();
			DrawWindowFunc();
		}

		public void SetPlaybarAtRClick()
		{
			PlayTimeNotify(subWindows[iSelectedSubWindow].rightClickTime.ticks);
		}

		public void CopyBlock()
		{
			if (subWindows.Count <= 0 || iSelectedSubWindow < 0)
				return;
			subWindows[iSelectedSubWindow].CopyBlock();
			DrawWindowFunc();
		}

		public void ClearBlock()
		{
			if (subWindows.Count <= 0 || iSelectedSubWindow < 0)
				return;
			subWindows[iSelectedSubWindow].ClearBlock();
			DrawWindowFunc();
		}

		public void CutBlock()
		{
			if (subWindows.Count <= 0 || iSelectedSubWindow < 0)
				return;
			subWindows[iSelectedSubWindow].CutBlock();
			DrawWindowFunc();
		}

		public void ExecuteKeyCommand(KeyCommand keyCommand)
		{
			switch (keyCommand)
			{
				case KeyCommand.KC_UNDO:
					DoUndo();
					break;
				case KeyCommand.KC_REDO:
					DoRedo();
					break;
				case KeyCommand.KC_PLAY:
					PlayCommand();
					break;
				case KeyCommand.KC_REWIND:
					Rewind();
					break;
				case KeyCommand.KC_REWIND_TO_BEGINNING:
					RewindToBegin();
					break;
				case KeyCommand.KC_RECORD:
					RecordCommand();
					break;
				case KeyCommand.KC_FAST_FORWARD:
					FastForward();
					break;
				case KeyCommand.KC_FAST_FORWARD_TO_END:
					ForwardToEnd();
					break;
				case KeyCommand.KC_STOP_PLAYING:
					StopPlaying();
					break;
				case KeyCommand.KC_SAVE:
					// The view is told about the change only when the save succeeds.
					if (SongSave())
						SongChangedFunc();
					break;
				default:
					// Any other key goes to the selected window, and the window is redrawn only if
					// it handled the key.
					if (subWindows.Count > 0 && iSelectedSubWindow >= 0)
						if (subWindows[iSelectedSubWindow].ExecuteKeyCommand(keyCommand))
							DrawWindowFunc();
					break;
			}
		}

		public void NoteButtonChange(float fNoteFraction, bool bDotted, bool bTriplet)
		{
			if (SongIsOpen())
			{
				subWindows[iSelectedSubWindow].NoteButtonChange(fNoteFraction, bDotted, bTriplet);
				DrawWindowFunc();
			}
		}

		public void DotNoteButton(bool bIsChecked)
		{
			if (SongIsOpen())
			{
				subWindows[iSelectedSubWindow].DotNoteButton(bIsChecked);
				DrawWindowFunc();
			}
		}

		public void TripletNoteButton(bool bIsChecked)
		{
			if (SongIsOpen())
			{
				subWindows[iSelectedSubWindow].TripletNoteButton(bIsChecked);
				DrawWindowFunc();
			}
		}

		public void AddNoteAfterSelect()
		{
			if (SongIsOpen())
			{
				subWindows[iSelectedSubWindow].AddNoteAfterSelect();
				DrawWindowFunc();
			}
		}

		public void AddNoteAtEnd()
		{
			if (SongIsOpen())
			{
				subWindows[iSelectedSubWindow].AddNoteAtEnd();
				DrawWindowFunc();
			}
		}

		public void AddNoteAtCurrent()
		{
			if (SongIsOpen())
			{
				subWindows[iSelectedSubWindow].AddNoteAtCurrent();
				DrawWindowFunc();
			}
		}

		public void RewindToBegin()
		{
			audioPlayer.StopPlaying();
			DrawWindowFunc();
			PlayTimeNotify(0);
		}

		public void Rewind()
		{
			audioPlayer.StopPlaying();
			if (!SongIsOpen())
				return;
			int currBar = 0, currBeat = 0, currPart = 0;
			MidiTime currMeasureErrorTicks = default(MidiTime);
			// Steps back one beat position. Inside a beat it goes to the beat's start. On a beat
			// it goes to the previous beat. At a bar start it reads the tick before, which lies in
			// the previous bar's last beat, and goes to that beat's start.
			song.TicksToBarTime(playBarAtTime, ref currBar, ref currBeat, ref currPart, ref currMeasureErrorTicks);
			if (currPart > 0)
			{
				currPart = 0;
			}
			else if (currBeat > 0)
				currBeat--;
			else if (currBar > 0)
				if (playBarAtTime.ticks > 0)
				{
					song.TicksToBarTime(new MidiTime(playBarAtTime.ticks - 1), ref currBar, ref currBeat, ref currPart, ref currMeasureErrorTicks);
					currPart = 0;
				}
			song.BarTimeToTicks(currBar, currBeat, currPart, ref playBarAtTime);
			PlayTimeNotify(playBarAtTime.ticks);
		}

		public void FastForward()
		{
			audioPlayer.StopPlaying();
			if (!SongIsOpen())
				return;
			int currBar = 0, currBeat = 0, currPart = 0;
			MidiTime currMeasureErrorTicks = default(MidiTime);
			song.TicksToBarTime(playBarAtTime, ref currBar, ref currBeat, ref currPart, ref currMeasureErrorTicks);
			// Both branches move on one beat and drop the part, so the play line goes to the start
			// of the next beat.
			if (currPart > 0)
			{
				currBeat++;
				currPart = 0;
			}
			else
				currBeat++;
			// When that beat does not exist in the bar, the play line goes to beat 0 of the next
			// bar.
			if (!song.BarTimeToTicks(currBar, currBeat, currPart, ref playBarAtTime))
			{
				currBar++;
				currBeat = 0;
				song.BarTimeToTicks(currBar, currBeat, currPart, ref playBarAtTime);
			}
			PlayTimeNotify(playBarAtTime.ticks);
		}

		public void ForwardToEnd()
		{
			audioPlayer.StopPlaying();
			if (!SongIsOpen())
				return;
			// Uses the song length, not the end of the last note as playback does.
			PlayTimeNotify(song.GetSongLength().ticks);
		}

		public void WaveToNotes()
		{
			WaveToNotesThread();
		}

		private void WTNProgressCallback(string message, int percent)
		{
			UpdateProgressBarFunc(message, percent);
		}

		public WaveToNoteOptions.WaveToNotesOptions GetUserWTNOpts()
		{
			WaveToNoteOptions.WaveToNotesOptions oWaveToNoteOptions = new WaveToNoteOptions.WaveToNotesOptions();
			// The saved pitch range is widened by 2 on each side. Example: 40 to 80 becomes 38 to
			// 82. Both frequency limits are set to 0.
			oWaveToNoteOptions.iLowestMIDIPitchDetected = GlobalSettings.GetIntSetting("WTNLowPitch") - 2;
			oWaveToNoteOptions.iHighestMIDIPitchDetected = GlobalSettings.GetIntSetting("WTNHighPitch") + 2;
			oWaveToNoteOptions.dLowestFrequencyDetected = 0;
			oWaveToNoteOptions.dHighestFrequencyDetected = 0;
			// Both minimum note lengths are 2,000,000 divided by the saved setting. Example: a
			// setting of 16 gives 125000.
			oWaveToNoteOptions.uMinInputNoteActualDetectedDuration = (uint)(2000000.0 / GlobalSettings.GetDoubleSetting("WTNMinInNote"));
			oWaveToNoteOptions.uMinOutNoteMicroseconds = (uint)(2000000.0 / GlobalSettings.GetDoubleSetting("WTNMinOutNote"));
			oWaveToNoteOptions.uMinimumVolumeLevel = GlobalSettings.GetUIntSetting("WTNMinVolumeLevel");
			return oWaveToNoteOptions;
		}
	}
}
