/*
 * Connects the window to the SongUI editor: the constructor gives SongUI callbacks for drawing,
 * scroll bars, note-length buttons, progress, message boxes, popup menus and the title, and maps
 * menu item names to SongUI commands. Window events from menus, keys, mouse, touch and scroll bars
 * become SongUI calls, and SongUI calls back into the drawing and scroll methods here. Songs are
 * drawn through a Direct2D render target on mainCanvas. Play bars and drag previews are WPF shapes
 * on overlayCanvas, told apart by their Tag strings. Several callbacks check the dispatcher and
 * re-post themselves to the UI thread before touching controls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using MahApps.Metro.Controls;
using NAudio.CoreAudioApi;
using NAudio.Midi;
using NAudio.Wave;
using JalreLin;
using RenroRel.UI;

namespace RenroRel
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml. Holds the program's SongUI and hands it the window's
	/// drawing surface, scroll bars, buttons, menus and message boxes through its delegates.
	/// </summary>
	public partial class MainWindow : MetroWindow
	{
		/// <summary>
		/// The menu, key, pointer and scroll handlers below forward their input to this object.
		/// </summary>
		private SongUI songUI;
		private GlobalEdit globalEdit = new GlobalEdit();
		private KeyTranslator keyTranslator = new KeyTranslator();
		/// <summary>
		/// One vertical bar per shown track window. A bar's index is the shown-window index passed
		/// to WithinTrackVerticalScroll and GetShownTrackRects, and CreateScrollBars rebuilds the
		/// list.
		/// </summary>
		private List<ScrollBar> trackScrollBars = new List<ScrollBar>();
		/// <summary>
		/// Every 500 ms it draws the selection with DrawSelected(false); ResetTimer draws it with
		/// true and restarts the wait.
		/// </summary>
		private DispatcherTimer flashTimer = new DispatcherTimer();
		/// <summary>
		/// Keyed by the Name of the clicked MenuItem; a click on an item whose name is not here
		/// does nothing in Menu_Click.
		/// </summary>
		private Dictionary<string, Action> menuActions;
		/// <summary>
		/// Ordered from 1/64 to whole, and a button's position here is the index that
		/// NewNoteDuration and GetNoteButtonDur exchange.
		/// </summary>
		private ToggleButton[] durationButtons;

		// NoteSubWindow sends an index into its 11 lengths (1/64, 1/32, 1/24, 1/16, 1/12, 1/8, 1/6,
		// 1/4, 1/3, 1/2, 1); the buttons hold 7 (1/64 ... 1), the thirds shown as triplets.
		private static readonly int[] iaNoteIndexToButton = { 0, 1, 2, 2, 3, 3, 4, 4, 5, 5, 6 };

		public MainWindow()
		{
			this.InitializeComponent();
			this.durationButtons = new ToggleButton[] { dur64, dur32, dur16, dur8, dur4, dur2, dur1 };
			// The arguments are positional, so their order must match SongUI's constructor; each
			// delegate is a method of this window.
			this.songUI = new SongUI(DrawWindow, DrawPlayBars, CreateScrollBars, NewNoteDuration, GetNoteButtonDur,
									UpdateVertScrollPos, UpdateTimeScrollPos, SetPitchGuideText, UpdateProgressBar,
									MsgBox, QuestionBox, PopupMenu, ResetTimer, SongChanged, globalEdit);
			this.flashTimer.Interval = TimeSpan.FromMilliseconds(500);
			// The tick passes false, and ResetTimer passes true, so the two calls alternate how
			// the selection is drawn.
			this.flashTimer.Tick += (s, e) => DrawOnCanvas(rt => songUI.DrawSelected(rt, false));
			// New and Open also call ShowSongStart so that the fresh song's views start at time 0.
			this.menuActions = new Dictionary<string, Action>
			{
				{ "menuNew", () => { songUI.NewSong(); ShowSongStart(); } },
				{ "menuOpen", () => { songUI.OpenSong(); ShowSongStart(); } },
				{ "menuAppend", () => songUI.AppendSong() },
				{ "menuSave", () => songUI.SongSave() },
				{ "menuSaveAs", () => songUI.SongSaveAs() },
				{ "menuRename", () => songUI.Rename() },
				{ "menuClose", () => songUI.CloseSongCmmd() },
				{ "menuRecordToWave", () => songUI.RecordSongToWave() },
				{ "menuExit", () => Close() },
				{ "menuUndo", () => songUI.DoUndo() },
				{ "menuRedo", () => songUI.DoRedo() },
				{ "menuCut", () => songUI.CutBlock() },
				{ "menuCopy", () => songUI.CopyBlock() },
				{ "menuPaste", () => songUI.PasteAtSelect() },
				{ "menuClear", () => songUI.ClearBlock() },
				{ "menuSelectAll", () => songUI.SelectAll() },
				{ "menuSelectRange", () => songUI.SelectTimeRange() },
				{ "menuAddNoteAfter", () => songUI.AddNoteAfterSelect() },
				{ "menuAddNoteAtEnd", () => songUI.AddNoteAtEnd() },
				{ "menuAddNoteAtCurrent", () => songUI.AddNoteAtCurrent() },
				{ "menuInsertSpace", () => songUI.InsertSpaceAtSelect() },
				{ "menuDeleteSpace", () => songUI.DeleteSpaceAtSelect() },
				{ "menuTranspose", () => songUI.Transpose() },
				{ "menuQuantize", () => songUI.Quantize() },
				{ "menuSelectionProps", () => songUI.SelectionProperties() },
				{ "menuNoteProps", () => songUI.NoteProperties() },
				{ "menuCreateSlur", () => songUI.CreateSlurFromNoteRange() },
				{ "menuSongProps", () => songUI.SongProperties() },
				{ "menuTempo", () => songUI.SongTempo() },
				{ "menuTimeKey", () => songUI.TimeKeySig() },
				{ "menuGoToBar", () => songUI.GoToBar() },
				{ "menuSnapTo", () => songUI.SnapToResolution() },
				{ "menuMetronome", () => songUI.MetronomeSettings() },
				{ "menuNewTrack", () => songUI.NewTrack(SongUI.ViewTrackType.DEFAULT_VIEW) },
				{ "menuNewStaffTrack", () => songUI.NewTrack(SongUI.ViewTrackType.STAFF_VIEW) },
				{ "menuNewPianoRollTrack", () => songUI.NewTrack(SongUI.ViewTrackType.PIANO_ROLL_VIEW) },
				{ "menuNewDrumTrack", () => songUI.NewTrack(SongUI.ViewTrackType.DRUM_VIEW) },
				{ "menuNewWaveTrack", () => songUI.NewTrack(SongUI.ViewTrackType.WAVE_VIEW) },
				{ "menuDeleteTrack", () => songUI.DeleteTrack() },
				{ "menuControllerView", () => songUI.ControllerViewToggle() },
				{ "menuViewOptions", () => songUI.UserViewOptions() },
				{ "menuPlay", () => songUI.PlayCommand() },
				{ "menuPlaySong", () => songUI.PlaySong() },
				{ "menuStop", () => songUI.StopPlaying() },
				{ "menuRewind", () => songUI.Rewind() },
				{ "menuFastForward", () => songUI.FastForward() },
				{ "menuToBegin", () => songUI.RewindToBegin() },
				{ "menuToEnd", () => songUI.ForwardToEnd() },
				{ "menuRecord", () => songUI.RecordCommand() },
				{ "menuVoiceToNotes", () => songUI.VoiceToNotes() },
				{ "menuWaveToNotes", () => songUI.WaveToNotes() },
				{ "menuVoiceOptions", () => songUI.VoiceToNoteOptions() },
				{ "menuMidiEcho", () => songUI.SetMIDIEcho(menuMidiEcho.IsChecked, true) },
				{ "menuHelp", () => LoadHelp("index.html") },
				{ "rightAddLyric", () => songUI.AddLyricAtRClick() },
				{ "rightChangeLyric", () => songUI.ChangeLyricAtRClick() },
				{ "rightDeleteLyric", () => songUI.DeleteLyricAtRClick() },
				{ "rightPaste", () => songUI.PasteAtRClick() },
				{ "rightInsertSpace", () => songUI.InsertSpaceAtRClick() },
				{ "rightDeleteSpace", () => songUI.DeleteSpaceAtRClick() },
				{ "rightSetPlayBar", () => songUI.SetPlaybarAtRClick() },
				{ "rightChangeSlur", () => songUI.ChangeSlur() },
				{ "rightDeleteSlur", () => songUI.DeleteSlur() },
				{ "rightInsertWave", () => songUI.InsertWaveAtClick() },
			};
		}

		/// <summary>
		/// The unlock check that ShutdownWin calls after UnlockWin stored the name and code. The
		/// format of a valid code is not part of this program, so no code is accepted.
		/// </summary>
		public bool CU()
		{
			return false;
		}

		/// <summary>
		/// Opens a page of the help that ships in the Help folder beside the program.
		/// </summary>
		public static void LoadHelp( string htmlPage )
		{
			string sFile = System.IO.Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "Help", htmlPage );
			// UseShellExecute lets the shell open the .html page with its associated program;
			// without it Process.Start would try to run the file as an executable.
			Process.Start( new ProcessStartInfo( sFile ) { UseShellExecute = true } );
		}

		/////////////////////////////////////////////////////////////////
		// START AND CLOSE
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// Sets up the audio driver before the capture devices are listed and handed to SongUI.
			songUI.InitAudioDriver();
			List<WaveInCapabilities> waveInDevices = new List<WaveInCapabilities>();
			for (int i = 0; i < WaveIn.DeviceCount; i++)
				waveInDevices.Add(WaveIn.GetCapabilities(i));
			// Only active capture endpoints are listed, so disabled or unplugged inputs are left
			// out.
			List<MMDevice> wasapiDevices = new MMDeviceEnumerator().EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active).ToList();
			songUI.SetWaveRecordDevice(waveInDevices, wasapiDevices, null);

			// args[0] is the program itself, so args[1] is the first argument given, opened as a
			// song if such a file exists.
			string[] args = Environment.GetCommandLineArgs();
			if (args.Length > 1 && File.Exists(args[1]))
			{
				// A null result is treated as a failed open, and an empty song is made so the
				// editor still has one.
				if (songUI.OpenSong(args[1]) == null)
					songUI.NewSong();
			}
			else if (Properties.Settings.Default.AskToSeeTutorial)
			{
				StartupQuestionsWin startWin = new StartupQuestionsWin();
				startWin.Owner = this;
				startWin.ShowDialog();
				// Every answer ends with a song made or opened; the default branch also covers a
				// dialog closed without a choice.
				switch (startWin.eResult)
				{
					case StartupQuestionsWin.QuestionResult.OPEN_EXISTING:
						if (songUI.OpenSong() == null)
							songUI.NewSong();
						break;
					case StartupQuestionsWin.QuestionResult.SEE_TUTORIAL:
						songUI.NewSong();
						LoadHelp("index.html");
						break;
					case StartupQuestionsWin.QuestionResult.TRY_VOICE_TO_NOTE:
						songUI.NewSong();
						songUI.VoiceToNotes();
						break;
					default:
						songUI.NewSong();
						break;
				}
			}
			else
				songUI.NewSong();
			// The start-up path never runs through Menu_Click, so the title and the time scroll
			// bar are set here, and focus goes to the canvas so key commands work at once.
			ShowSongStart();
			SongChanged();
			mainCanvas.Focus();
		}

		/// <summary>
		/// Puts the views of a new or opened song at its start, which also sizes the time scroll bar
		/// to the song's bars.
		/// </summary>
		private void ShowSongStart()
		{
			if (songUI.SongIsOpen())
				songUI.ChangeTimePosForAll(0, false);
		}

		/// <summary>
		/// A cancelled save question keeps the window open; then, while the copy is not unlocked,
		/// the unregistered-copy window shows until its Exit is chosen.
		/// </summary>
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (!songUI.WindowClosing())
			{
				e.Cancel = true;
				return;
			}
			flashTimer.Stop();
			while (!CU())
			{
				ShutdownWin shutdownWin = new ShutdownWin();
				shutdownWin.Owner = this;
				if (shutdownWin.ShowDialog() == true)
					break;
			}
		}

		/////////////////////////////////////////////////////////////////
		// MENUS AND KEYS
		private void Menu_Click(object sender, RoutedEventArgs e)
		{
			// Click bubbles up from submenu items, so OriginalSource is the item actually clicked,
			// not the menu that holds the handler.
			MenuItem item = e.OriginalSource as MenuItem;
			Action action;
			if (item != null && menuActions.TryGetValue(item.Name, out action))
			{
				action();
				// Runs after every command because open, save as, rename and close can change the
				// file name or song title shown in Title.
				SongChanged();
			}
		}

		/// <summary>
		/// Enables each item by its Tag: "song" needs an open song, "save" a song that can be saved,
		/// "undo"/"redo" a command to take back or repeat, "play" and "edit" an open song not
		/// playing, "idle" no song playing (the player's time notices walk the song's windows),
		/// "stop" a song playing. The MIDI device lists are filled as their menu opens.
		/// </summary>
		private void Menu_SubmenuOpened(object sender, RoutedEventArgs e)
		{
			MenuItem menu = e.OriginalSource as MenuItem;
			// The device lists are rebuilt on each opening, so devices added since the last
			// opening appear.
			if (menu == menuMidi)
			{
				FillDeviceMenu(menuMidiOut);
				FillDeviceMenu(menuMidiIn);
			}
			bool bOpen = songUI.SongIsOpen();
			// Only direct MenuItem children are checked, so separators are skipped, and items
			// without a known Tag keep their state.
			foreach (MenuItem item in menu.Items.OfType<MenuItem>())
			{
				switch (item.Tag as string)
				{
					case "song": item.IsEnabled = bOpen; break;
					case "save": item.IsEnabled = bOpen && songUI.CanSave(); break;
					case "undo": item.IsEnabled = songUI.CanUndo(); break;
					case "redo": item.IsEnabled = songUI.CanRedo(); break;
					case "play":
					case "edit": item.IsEnabled = bOpen && !songUI.IsPlaying(); break;
					case "idle": item.IsEnabled = !songUI.IsPlaying(); break;
					case "stop": item.IsEnabled = songUI.IsPlaying(); break;
				}
			}
		}

		private void FillDeviceMenu(MenuItem menu)
		{
			menu.Items.Clear();
			bool bOut = menu == menuMidiOut;
			int iNumDevices = bOut ? MidiOut.NumberOfDevices : MidiIn.NumberOfDevices;
			for (int i = 0; i < iNumDevices; i++)
			{
				MenuItem device = new MenuItem();
				device.Header = bOut ? MidiOut.DeviceInfo(i).ProductName : MidiIn.DeviceInfo(i).ProductName;
				// Only the output list shows a check mark; input devices are listed unchecked.
				device.IsChecked = bOut && songUI.GetMIDIOutDevice() == i;
				// A for loop shares one variable across iterations, so capturing i would hand
				// every handler iNumDevices; the copy gives each its own value.
				int iDevice = i;
				if (bOut)
					device.Click += (s, e) => songUI.SelectMIDIOutDevice(iDevice + 1, true);
				else
					device.Click += (s, e) => songUI.SelectMIDIInputDevice(iDevice, true);
				menu.Items.Add(device);
			}
		}

		private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Preview fires before the focused control sees the key, so keys typed into a text box
			// or pressed on a menu are left to that control.
			if (!songUI.SongIsOpen() || e.OriginalSource is TextBox || e.OriginalSource is MenuItem)
				return;
			KeyCommand eKeyCommand = default(KeyCommand);
			// While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
			Key key = (e.Key == Key.System) ? e.SystemKey : e.Key;
			if (keyTranslator.TranslateKey((int)key, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift),
					Keyboard.Modifiers.HasFlag(ModifierKeys.Control), Keyboard.Modifiers.HasFlag(ModifierKeys.Alt), ref eKeyCommand))
			{
				// Handled is set only for keys that translate to a command, so other keys still
				// reach the rest of the window.
				songUI.ExecuteKeyCommand(eKeyCommand);
				e.Handled = true;
			}
		}

		private void DurationButton_Click(object sender, RoutedEventArgs e)
		{
			ToggleButton button = e.OriginalSource as ToggleButton;
			if (button == dottedButton)
				songUI.DotNoteButton(dottedButton.IsChecked == true);
			else if (button == tripletButton)
				songUI.TripletNoteButton(tripletButton.IsChecked == true);
			else if (button != null)
			{
				// The buttons act as a radio group: clicking the checked button would uncheck it,
				// but this loop checks it again.
				foreach (ToggleButton other in durationButtons)
					other.IsChecked = (other == button);
				songUI.NoteButtonChange(0, dottedButton.IsChecked == true, tripletButton.IsChecked == true);
			}
			// Returns focus to the canvas so key commands keep working after a button click.
			mainCanvas.Focus();
		}

		/////////////////////////////////////////////////////////////////
		// POINTER INPUT
		private void mainCanvas_MouseDown(object sender, MouseButtonEventArgs e)
		{
			Point p = e.GetPosition(mainCanvas);
			mainCanvas.Focus();
			// On a double click, MouseDown is sent as a left press before DoubleClick, and the
			// mouse is not captured.
			if (e.ClickCount == 2)
			{
				songUI.MouseDown(0, true, p.X, p.Y);
				songUI.DoubleClick(0, p.X, p.Y);
			}
			else
			{
				// Capture keeps MouseMove and MouseUp coming to the canvas while the button is
				// dragged outside it; MouseUp releases it.
				mainCanvas.CaptureMouse();
				songUI.MouseDown(0, e.ChangedButton == MouseButton.Left, p.X, p.Y);
			}
		}

		private void mainCanvas_MouseUp(object sender, MouseButtonEventArgs e)
		{
			Point p = e.GetPosition(mainCanvas);
			mainCanvas.ReleaseMouseCapture();
			// The drag preview is removed before SongUI handles the release, which may redraw the
			// window.
			ClearOverlay("preview");
			songUI.MouseUp(0, e.ChangedButton == MouseButton.Left, p.X, p.Y);
		}

		private void mainCanvas_MouseMove(object sender, MouseEventArgs e)
		{
			Point p = e.GetPosition(mainCanvas);
			// A Left of -1 means nothing to preview, unless MouseMove fills the rectangle or
			// symbol in.
			DrawRect selectRect = new DrawRect(-1, 0, 0, 0);
			char cSymbol = '\0';
			songUI.MouseMove(0, p.X, p.Y, ref selectRect, ref cSymbol);
			ShowPreview(selectRect, cSymbol);
		}

		private void mainCanvas_MouseWheel(object sender, MouseWheelEventArgs e)
		{
			Point p = e.GetPosition(mainCanvas);
			int iShown = songUI.MouseWheel(p.X, p.Y, e.Delta);
			// Only a valid index for a visible bar scrolls; other results leave the bars alone.
			if (iShown >= 0 && iShown < trackScrollBars.Count && trackScrollBars[iShown].IsVisible)
			{
				ScrollBar bar = trackScrollBars[iShown];
				// A wheel notch has a Delta of 120, so one notch moves the bar 0.1 of its 0 to 1
				// range. Wheel up gives a positive Delta and lowers the value, and the result is
				// kept within the bar's range.
				bar.Value = Math.Max(bar.Minimum, Math.Min(bar.Maximum, bar.Value - e.Delta / 1200.0));
				songUI.WithinTrackVerticalScroll(iShown, bar.Value);
				DrawWindow();
			}
		}

		private void mainCanvas_TouchDown(object sender, TouchEventArgs e)
		{
			Point p = e.GetTouchPoint(mainCanvas).Position;
			// Capture keeps this finger's TouchMove and TouchUp on the canvas after it leaves it;
			// the pointer id is the touch device's, where the mouse uses 0.
			e.TouchDevice.Capture(mainCanvas);
			songUI.TouchDown(e.TouchDevice.Id, p.X, p.Y);
			// Marking touch events handled stops WPF from also raising promoted mouse events for
			// the same touch.
			e.Handled = true;
		}

		private void mainCanvas_TouchUp(object sender, TouchEventArgs e)
		{
			Point p = e.GetTouchPoint(mainCanvas).Position;
			ClearOverlay("preview");
			songUI.TouchUp(e.TouchDevice.Id, p.X, p.Y);
			e.Handled = true;
		}

		private void mainCanvas_TouchMove(object sender, TouchEventArgs e)
		{
			Point p = e.GetTouchPoint(mainCanvas).Position;
			DrawRect selectRect = new DrawRect(-1, 0, 0, 0);
			char cSymbol = '\0';
			songUI.TouchMove(e.TouchDevice.Id, p.X, p.Y, ref selectRect, ref cSymbol);
			ShowPreview(selectRect, cSymbol);
			e.Handled = true;
		}

		private void mainCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// SongUI is told of the new size before the redraw so the views are laid out for it.
			songUI.RenderSizeChanged(true);
			DrawWindow();
		}

		/////////////////////////////////////////////////////////////////
		// SCROLL BARS
		private void timeScrollBar_Scroll(object sender, ScrollEventArgs e)
		{
			// The bar's value is the bar number at the left edge, as UpdateTimeScrollPos sets it.
			songUI.TimeScroll((int)timeScrollBar.Value);
		}

		private void trackScrollBar_Scroll(object sender, ScrollEventArgs e)
		{
			songUI.MajorVerticalScroll(trackScrollBar.Value, false);
		}

		private void CreateScrollBars(int iNumScrollBars)
		{
			scrollBarCanvas.Children.Clear();
			trackScrollBars.Clear();
			for (int i = 0; i < iNumScrollBars; i++)
			{
				ScrollBar bar = new ScrollBar();
				bar.Orientation = Orientation.Vertical;
				bar.Minimum = 0;
				// Each bar runs from 0 to 1, the same scale that WithinTrackVerticalScroll and
				// GetShownTrackScrollPos use.
				bar.Maximum = 1;
				bar.SmallChange = 0.05;
				bar.LargeChange = 0.2;
				bar.ViewportSize = 0.2;
				// A per-iteration copy, so each Scroll handler reports its own window's index.
				int iShown = i;
				bar.Scroll += (s, e) => { songUI.WithinTrackVerticalScroll(iShown, ((ScrollBar)s).Value); DrawWindow(); };
				trackScrollBars.Add(bar);
				scrollBarCanvas.Children.Add(bar);
			}
			trackScrollBar.Visibility = songUI.CanScrollTracks() ? Visibility.Visible : Visibility.Collapsed;
			// The major bar's range comes from SongUI's count of track scroll positions, and it
			// shows only when SongUI says the tracks can scroll.
			trackScrollBar.Maximum = songUI.NumTrackScrollPositions();
			PlaceScrollBars();
		}

		/// <summary>
		/// Puts each window's scroll bar at the right of its border; a window without a vertical
		/// scroll hides its bar. A new song may be drawn before its bars are made, so only the
		/// bars of shown windows are placed.
		/// </summary>
		private void PlaceScrollBars()
		{
			for (int i = 0; i < Math.Min(trackScrollBars.Count, songUI.GetSubWinPlayBarRects().Count); i++)
			{
				DrawRect trackRect = default(DrawRect), trackRectWithBorder = default(DrawRect);
				songUI.GetShownTrackRects(i, ref trackRect, ref trackRectWithBorder);
				double dPos;
				ScrollBar bar = trackScrollBars[i];
				// A bar is hidden when its window has no scroll position or has no height.
				bar.Visibility = (songUI.GetShownTrackScrollPos(i, out dPos) && trackRect.Height > 0) ? Visibility.Visible : Visibility.Hidden;
				bar.Value = dPos;
				// The bar fills the border strip right of the track, but is never narrower than
				// the system scroll bar width.
				bar.Width = Math.Max(SystemParameters.VerticalScrollBarWidth, trackRectWithBorder.Right - trackRect.Right);
				bar.Height = Math.Max(0, trackRect.Height);
				Canvas.SetLeft(bar, trackRectWithBorder.Right - bar.Width);
				Canvas.SetTop(bar, trackRect.Top);
			}
		}

		private void UpdateVertScrollPos(int scrollIndex, double dPosition)
		{
			if (scrollIndex >= 0 && scrollIndex < trackScrollBars.Count)
				trackScrollBars[scrollIndex].Value = dPosition;
		}

		private void UpdateTimeScrollPos(int iLeftBar, int iNumBars)
		{
			// CheckAccess is false off the UI thread; BeginInvoke queues the same call there, and
			// this call returns without waiting.
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new Action(() => UpdateTimeScrollPos(iLeftBar, iNumBars)));
				return;
			}
			// A negative bar count is floored to 0 so Maximum never drops below Minimum.
			timeScrollBar.Maximum = Math.Max(0, iNumBars);
			timeScrollBar.Value = iLeftBar;
		}

		/////////////////////////////////////////////////////////////////
		// DRAWING
		private void DrawOnCanvas(Action<SharpDX.Direct2D1.RenderTarget> draw)
		{
			// Drawing is skipped until the canvas has a render target.
			if (mainCanvas.TwoDRenderTarget == null)
				return;
			mainCanvas.BeginDraw();
			draw(mainCanvas.TwoDRenderTarget);
			mainCanvas.EndDraw();
		}

		private void DrawWindow(int iSelectedSubWin = -1)
		{
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new Action(() => DrawWindow(iSelectedSubWin)));
				return;
			}
			// The screen offset (for dialogs placed at a note) in the units that window positions use.
			Point offset = new Point(0, 0);
			PresentationSource source = PresentationSource.FromVisual(mainCanvas);
			if (source != null)
				offset = source.CompositionTarget.TransformFromDevice.Transform(mainCanvas.PointToScreen(offset));
			// The whole canvas, from its top-left corner, is the area SongUI draws into.
			DrawRect drawArea = new DrawRect(0, 0, (float)mainCanvas.ActualWidth, (float)mainCanvas.ActualHeight);
			DrawOnCanvas(rt => songUI.Draw(rt, drawArea, offset.X, offset.Y, iSelectedSubWin));
			// With a song open, the bars are moved to the new layout; with none, any old bars are
			// removed.
			if (songUI.SongIsOpen())
				PlaceScrollBars();
			else if (trackScrollBars.Count > 0)
				CreateScrollBars(0);
			// Play bars live on the overlay, so they are drawn again after every full redraw.
			DrawPlayBars();
		}

		private void DrawPlayBars()
		{
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new Action(DrawPlayBars));
				return;
			}
			// The old play bar shapes go first, so bars do not pile up from one call to the next.
			ClearOverlay("playbar");
			if (!songUI.SongIsOpen())
				return;
			// Zero-sized rectangles are skipped.
			foreach (DrawRect bar in songUI.GetSubWinPlayBarRects())
				if (bar.Width > 0 && bar.Height > 0)
					AddOverlayRect(bar, "playbar", Brushes.Red, null);
		}

		/// <summary>
		/// The drag band or the preview of a dragged item; a Left of -1 means nothing to show.
		/// </summary>
		private void ShowPreview(DrawRect selectRect, char cSymbol)
		{
			ClearOverlay("preview");
			if (selectRect.Left < 0)
				return;
			// A '\0' symbol means a drag band, drawn with a blue outline and a blue fill at alpha
			// 48 of 255. Any other character is shown in blue at the rectangle, at least 8 units
			// high.
			if (cSymbol == '\0')
				AddOverlayRect(selectRect, "preview", new SolidColorBrush(Color.FromArgb(48, 0, 0, 255)), Brushes.Blue);
			else
			{
				TextBlock symbol = new TextBlock();
				symbol.Text = cSymbol.ToString();
				symbol.FontFamily = new FontFamily("Segoe UI Symbol");
				symbol.FontSize = Math.Max(8, selectRect.Height);
				symbol.Foreground = Brushes.Blue;
				symbol.Tag = "preview";
				Canvas.SetLeft(symbol, selectRect.Left);
				Canvas.SetTop(symbol, selectRect.Top);
				overlayCanvas.Children.Add(symbol);
			}
		}

		private void AddOverlayRect(DrawRect rect, string sTag, Brush fill, Brush stroke)
		{
			Rectangle shape = new Rectangle();
			// Width and height are floored at 1 so a zero-width play bar still shows as a one-unit
			// line.
			shape.Width = Math.Max(1, rect.Width);
			shape.Height = Math.Max(1, rect.Height);
			shape.Fill = fill;
			shape.Stroke = stroke;
			shape.Tag = sTag;
			Canvas.SetLeft(shape, rect.Left);
			Canvas.SetTop(shape, rect.Top);
			overlayCanvas.Children.Add(shape);
		}

		private void ClearOverlay(string sTag)
		{
			// The matches are copied with ToList first, because Children cannot change while it is
			// being enumerated.
			foreach (FrameworkElement element in overlayCanvas.Children.OfType<FrameworkElement>().Where(c => (c.Tag as string) == sTag).ToList())
				overlayCanvas.Children.Remove(element);
		}

		private void ResetTimer()
		{
			// Stop then Start restarts the 500 ms wait, so the next false draw comes a full
			// interval after this true one.
			flashTimer.Stop();
			DrawOnCanvas(rt => songUI.DrawSelected(rt, true));
			flashTimer.Start();
		}

		/////////////////////////////////////////////////////////////////
		// OTHER DELEGATES
		/// <summary>
		/// Shows the selected note's length on the buttons. An index past the 7 buttons comes
		/// from a note window's 11 lengths; -1 means no note.
		/// </summary>
		private void NewNoteDuration(int iNoteDurationIndex, bool bDotted, bool bTriplet)
		{
			if (iNoteDurationIndex < 0 || iNoteDurationIndex >= iaNoteIndexToButton.Length)
				return;
			// For example, index 4 (1/12) maps to button 3, the 1/8 button, and the triplet button
			// then shows it as a third.
			int iButton = iaNoteIndexToButton[iNoteDurationIndex];
			for (int i = 0; i < durationButtons.Length; i++)
				durationButtons[i].IsChecked = (i == iButton);
			dottedButton.IsChecked = bDotted;
			tripletButton.IsChecked = bTriplet;
		}

		private void GetNoteButtonDur(out int iNoteDurationIndex, out bool bDotted, out bool bTriplet)
		{
			// When no button is checked, FindIndex gives -1, which becomes 0, the 1/64 button.
			iNoteDurationIndex = Math.Max(0, Array.FindIndex(durationButtons, b => b.IsChecked == true));
			bDotted = dottedButton.IsChecked == true;
			bTriplet = tripletButton.IsChecked == true;
		}

		private void SetPitchGuideText(string sPitchGuide)
		{
			pitchGuideText.Text = sPitchGuide;
		}

		private void UpdateProgressBar(string taskText, int progressPercent)
		{
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new Action(() => UpdateProgressBar(taskText, progressPercent)));
				return;
			}
			progressText.Text = taskText;
			progressBar.Value = progressPercent;
		}

		/// <summary>
		/// Types 5 and 6 are errors (reading a file, the audio player); the others are notices.
		/// </summary>
		private void MsgBox(string message, int msgType, string header = null)
		{
			// A null header uses the window title.
			MessageBox.Show(this, message, header ?? Title, MessageBoxButton.OK,
							(msgType == 5 || msgType == 6) ? MessageBoxImage.Error : MessageBoxImage.Information);
		}

		/// <summary>
		/// Type 1 asks Yes/No/Cancel and answers 1 for Yes, 2 for Cancel and 0 for No; other types
		/// ask Yes/No.
		/// </summary>
		private int QuestionBox(string message, int questionType, string header = null)
		{
			MessageBoxResult result = MessageBox.Show(this, message, header ?? Title,
							questionType == 1 ? MessageBoxButton.YesNoCancel : MessageBoxButton.YesNo, MessageBoxImage.Question);
			// For type 2, Yes gives 1 and No gives 0; for type 1, Cancel gives 2.
			if (result == MessageBoxResult.Yes)
				return 1;
			return (result == MessageBoxResult.Cancel) ? 2 : 0;
		}

		private void PopupMenu(string menuName, List<string> disableItems)
		{
			ContextMenu menu = (ContextMenu)Resources[menuName];
			foreach (MenuItem item in menu.Items.OfType<MenuItem>())
				item.IsEnabled = !disableItems.Contains(item.Name);
			menu.PlacementTarget = mainCanvas;
			// Setting IsOpen shows the menu over mainCanvas, at the mouse position by default.
			menu.IsOpen = true;
		}

		private void SongChanged()
		{
			// For example, an open song with no file name and no title gives "RenroRel -
			// Untitled", and with no song open the title is just "RenroRel".
			string sTitle = "RenroRel";
			if (songUI.SongIsOpen())
			{
				string sFile = songUI.GetSongFileName();
				sTitle += " - " + (string.IsNullOrEmpty(sFile) ? "Untitled" : System.IO.Path.GetFileName(sFile));
				if (!string.IsNullOrEmpty(songUI.GetSongTitle()))
					sTitle += " (" + songUI.GetSongTitle() + ")";
			}
			Title = sTitle;
		}
	}
}
