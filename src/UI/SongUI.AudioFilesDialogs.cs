/*
 * Handles the transport, file and dialog commands of the song editor. Playback and recording go
 * through the audio player shared by all instances, and its error text is shown through MsgBoxFunc
 * when a call fails. Changes to the song are run as commands on cmmdProcessor, so they can be
 * undone and they count toward the unsaved-change check. After a change, the track windows are
 * rebuilt or the view is moved and redrawn through the drawing delegates. Playback, recording and
 * converted notes all start from playBarAtTime, the play line kept with the rest of the editor
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Windows;
using System.Drawing.Imaging;
using System.IO;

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
		/// <summary>
		/// Sets up the audio system. A failure only shows the player's message, so callers cannot
		/// tell whether the audio system started.
		/// </summary>
		public void InitAudioDriver()
		{
			if (!audioPlayer.InitAudioSystem())
				MsgBoxFunc(audioPlayer.GetErrorMsg(), 6);
		}

		public bool PlaySong()
		{
			if (!SongIsOpen())
				return false;
			// Plays from tick 0 to the end of the last note, using a new range each time, so
			// playback always starts at the beginning whatever the play line shows.
			if (!audioPlayer.PlayRange(song, new MidiTime(0), new MidiTime(song.GetSongLengthWithLastNote().ticks), null, false, false, null, false, VCAudioPlayer.WaveRecordType.NO_WAVE_RECORD))
			{
				MsgBoxFunc(audioPlayer.GetErrorMsg(), 6);
				return false;
			}
			return true;
		}

		public void PlayRange(MidiTime startTime, MidiTime endTime)
		{
			// The play line moves to the start before the player is asked to play, so it stays
			// there even when playback fails.
			playBarAtTime = new MidiTime(startTime.ticks);
			if (!audioPlayer.PlayRange(song, startTime, endTime, null, false, false, null, false, VCAudioPlayer.WaveRecordType.NO_WAVE_RECORD))
			{
				MsgBoxFunc(audioPlayer.GetErrorMsg(), 6);
				return;
			}
			// The play bars are redrawn only after playback has started.
			DrawPlayBarsFunc();
		}

		/// <summary>
		/// Saves under a new name, then deletes the previous file if it is another file (the names
		/// are compared as full paths, without case). An error while deleting is ignored, and the
		/// rename still returns true.
		/// </summary>
		public bool Rename()
		{
			// The file name is read before saving, because Save As replaces it with the name
			// chosen in the dialog.
			string origFileName = song.GetFileName();
			if (SongSaveAs())
			{
				try
				{
					// Names that differ only in case or in relative form, such as "Song.mid" and
					// ".\song.MID" in the same folder, resolve to the same full path, so nothing
					// is deleted.
					if (origFileName != null && origFileName.Length > 0 && !string.Equals(Path.GetFullPath(origFileName), Path.GetFullPath(song.GetFileName()), StringComparison.OrdinalIgnoreCase))
					{
						if (File.Exists(origFileName))
						{
							File.Delete(origFileName);
						}
					}
				}
				catch (Exception)
				{ }

				return true;
			}
			return false;
		}

		private GenericDraw.DeviceDraw GetDeviceDraw(object renderToTarget)
		{
			// The cached drawer is reused only while it wraps the same Direct2D render target,
			// found by comparing native pointers. Any other target gets a new DeviceDrawSDX bound
			// to it. Both objects are cast to SharpDX render targets, so only that kind of target
			// can be passed.
			if (drawDevice == null|| ((SharpDX.Direct2D1.RenderTarget)drawDevice.GetRenderDevice()).NativePointer != ((SharpDX.Direct2D1.RenderTarget)renderToTarget).NativePointer)
			{
				drawDevice = new GenericDraw.DeviceDrawSDX();
				drawDevice.SetRenderDevice(renderToTarget);
			}
			return drawDevice;
		}

		public void PlayCommand()
		{
			if (SongIsOpen())
			{
				// Playback starts at the current play line, not at tick 0 as in PlaySong, and runs
				// to the end of the last note. Nothing happens when no song is open.
				if (!audioPlayer.PlayRange(song, playBarAtTime, new MidiTime(song.GetSongLengthWithLastNote().ticks), null, false, false, null, false, VCAudioPlayer.WaveRecordType.NO_WAVE_RECORD))
				{
					MsgBoxFunc(audioPlayer.GetErrorMsg(), 6);
					return;
				}
			}
		}

		public void StopPlaying()
		{
			audioPlayer.StopPlaying();
		}

		public bool IsPlaying()
		{
			return audioPlayer.IsPlaying();
		}

		public bool IsRecordingMIDI()
		{
			return audioPlayer.IsRecordingMIDI();
		}

		public bool IsRecordingWave()
		{
			return audioPlayer.IsRecordingWave();
		}

		public bool SelectMIDIOutDevice(int index, bool bInit = false)
		{
			// With bInit set, the audio system is started again so the new device is used. The
			// method returns false only when that restart fails.
			audioPlayer.SetMIDIOutputDevice(index, 0);
			if (bInit)
				if (!audioPlayer.InitAudioSystem())
				{
					MsgBoxFunc(audioPlayer.GetErrorMsg(), 6);
					return false;
				}
			return true;
		}

		public bool SetMIDIEcho(bool bOn, bool bInit = false)
		{
			// Same pattern as SelectMIDIOutDevice: the echo setting is stored first, and the
			// system is restarted only on request.
			audioPlayer.SetMIDIEcho(bOn);
			if (bInit)
				if (!audioPlayer.InitAudioSystem())
				{
					MsgBoxFunc(audioPlayer.GetErrorMsg(), 6);
					return false;
				}
			return true;
		}

		public bool SelectMIDIInputDevice(int index, bool bInit = false)
		{
			// The input device is stored first, and the audio system is restarted only when bInit
			// is set.
			audioPlayer.SetMIDIInputDevice(index);
			if (bInit)
				if (!audioPlayer.InitAudioSystem())
				{
					MsgBoxFunc(audioPlayer.GetErrorMsg(), 6);
					return false;
				}
			return true;
		}

		public int GetMIDIOutDevice()
		{
			// Returns one less than the index the player reports.
			return (audioPlayer.GetMIDIOutputDevice() - 1);
		}

		/******** FUNCTION ******************************************
		 *  Called when user clicks on File/Open.  This will open up
		 *  a dialog and have the user select the MIDI file to open.
		 */
		public string OpenSong(string fileNameToOpen = null)
		{
			// The user may save, discard or cancel. Cancel returns null before any dialog opens.
			if (!AskToCloseCurrentSong())
				return null;
			if (fileNameToOpen == null)
			{
				Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
				dlg.DefaultExt = ".mid";
				dlg.Multiselect = false;
				dlg.Filter = "MIDI files (*.mid)|*.mid|MIDI files (*.midi)|*.midi|RMI files (*.rmi)|*.rmi";
				// ShowDialog returns a nullable bool. Only true takes the chosen name, so a
				// cancelled dialog leaves the name null and the method returns null.
				Nullable<bool> result = dlg.ShowDialog();
				if (result == true)
					fileNameToOpen = dlg.FileName;
			}
			if (fileNameToOpen != null)
			{
				// The current song is closed before the new file is read. If reading fails, the
				// earlier song stays closed and null is returned.
				CloseCurrentSong();
				if (!mappGuts.OpenSong(fileNameToOpen, ref song))
				{
					MsgBoxFunc("There was a problem opening " + fileNameToOpen, 5, "Read Error");
					return null;
				}
				// A file without note tracks opens with one track, as a new song starts.
				if (song.oTracks.Count == 0)
					song.PutTrack(0, new Instrument((byte)0));
				// Builds a window for each track and resets the play line. The opened file name is
				// returned to the caller.
				CreateTracksForSong();
				return fileNameToOpen;
			}
			return null;
		}

		/// <summary>
		/// Called from File/Append. The chosen MIDI file is read into a new song, which is added
		/// after the current song's end through the command processor, so it counts as a change.
		/// </summary>
		public void AppendSong()
		{
			if (!SongIsOpen())
				return;
			// The same three MIDI extensions are offered as in OpenSong and SongSaveAs.
			Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
			dlg.DefaultExt = ".mid";
			dlg.Multiselect = false;
			dlg.Filter = "MIDI files (*.mid)|*.mid|MIDI files (*.midi)|*.midi|RMI files (*.rmi)|*.rmi";
			if (dlg.ShowDialog() != true)
				return;
			// The appended song is read into a separate Song that OpenSong fills through the ref
			// argument. The current song is not touched until the command runs.
			Song appendSong = null;
			if (!mappGuts.OpenSong(dlg.FileName, ref appendSong))
			{
				MsgBoxFunc("There was a problem opening " + dlg.FileName, 5, "Read Error");
				return;
			}
			// MC_AppendSong is run as a command, so the append can be undone.
			cmmdProcessor.Execute(new MC_AppendSong(song, appendSong));
			// Windows are added only for tracks that do not have one yet, so the existing windows
			// keep their settings.
			CreateSubWinsForAllTracks();
			DrawWindowFunc();
		}

		/// <summary>
		/// The dialog starts at the current file name. The saved command count is recorded once the
		/// song is saved.
		/// </summary>
		public bool SongSaveAs()
		{
			if (!SongIsOpen())
				return false;
			Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
			dlg.DefaultExt = ".mid";
			if (song.GetFileName() != null)
				dlg.FileName = song.GetFileName();
			dlg.Filter = "MIDI files (*.mid)|*.mid|MIDI files (*.midi)|*.midi|RMI files (*.rmi)|*.rmi";
			Nullable<bool> result = dlg.ShowDialog();
			if (result == true)
			{
				// A failed save returns false without a message here.
				if (!mappGuts.SaveSong(dlg.FileName, song, true))
					return false;
				// Recording the command count makes ChangedSinceLastSave false until the next
				// command runs.
				iNumCommandsAtLastSave = cmmdProcessor.NumCommandsExecuted();
				return true;
			}
			return false;
		}

		public void GoToBar()
		{
			int numBars = 0, numBeats = 0;
			// The song's total beats are turned into whole bars, and that count is the upper limit
			// the dialog allows.
			song.BeatsToBarAndBeats(song.GetNumBeatsInSong(), ref numBars, ref numBeats);
			// The dialog starts at iLeftEdgeBars + 1, and its result is stored back in
			// iLeftEdgeBars as it comes.
			GoToBarDialog oGoToBarDialog = new GoToBarDialog(iLeftEdgeBars + 1, numBars);
			oGoToBarDialog.ShowInTaskbar = false;
			oGoToBarDialog.Owner = Application.Current.MainWindow;
			Nullable<bool> result = oGoToBarDialog.ShowDialog();
			if (result == true)
			{
				iLeftEdgeBars = oGoToBarDialog.bar;
				iLeftEdgeBeats = 0;
				MidiTime newSongStart = new MidiTime(0);
				// The chosen bar is turned into ticks at beat 0, part 0, and every window scrolls
				// there with its selection reset.
				song.BarTimeToTicks(iLeftEdgeBars, 0, 0, ref newSongStart);
				ChangeTimePosForAll(newSongStart, true);
				DrawWindowFunc();
			}
		}

		public void MIDIRecord()
		{
			// Recording is placed at the current play line.
			MidiTime putRecordAtTime = new MidiTime(playBarAtTime.ticks);
			// These defaults fill the record dialog. The values used afterwards are read back from
			// the dialog's own fields.
			SongIter.PasteMethod eRecordPasteMethod = SongIter.PasteMethod.MIX;
			SongIter.TrackAssignMethod eRecordTrackAssignMethod = SongIter.TrackAssignMethod.ASSIGN_TRACK_BY_CHANNEL_AND_INSTRUMENT;
			bool alignRecord = false;
			int alignRecordToTicks = 0;
			bool alignRecordNoteBegin = false;
			bool alignRecordNoteDuration = false;
			bool bFitToTime = false;
			MidiTime fitToTime = new MidiTime(0);
			bool bDeleteDeadTimeBegin = false;
			int iCountInTicks = 0;
			bool playMetronome = RenroRel.Properties.Settings.Default.MetronomeOnMIDI;
			// Whether the metronome clicks and whether the song plays while recording both come
			// from saved settings.
			bool bPlayDuringRecord = RenroRel.Properties.Settings.Default.PlayDuringRecord;
			// get metronome settings, playline position, and song tempo
			// send it to the recording dialog window
			uint tempo = song.GetTempoAt(putRecordAtTime);
			// The saved metronome settings go to the player, which clicks and counts in with them.
			audioPlayer.SetMetronome();
			// The paste target iterator over the current song is built before the dialog opens and
			// is used by the paste command at the end.
			SongIter tempIterator = new SongIter(song, null, globalEdit);
			RecordDialog oRecordDialog = new RecordDialog(audioPlayer, song, tempo, putRecordAtTime,
					eRecordPasteMethod, eRecordTrackAssignMethod, alignRecord, alignRecordToTicks,
					alignRecordNoteBegin, alignRecordNoteDuration, bFitToTime, fitToTime, bDeleteDeadTimeBegin, iCountInTicks,
					playMetronome, bPlayDuringRecord);
			oRecordDialog.ShowInTaskbar = false;
			oRecordDialog.Owner = Application.Current.MainWindow;
			Nullable<bool> result = oRecordDialog.ShowDialog();
			if (result == true)
			{
				SongIter iter = new SongIter(oRecordDialog.recordedSong, null, globalEdit);
				UInt16 uTrack;
				Byte uChannel;
				Instrument oInst;
				// The track, channel and instrument for the recorded notes come from the selected
				// window.
				subWindows[iSelectedSubWindow].GetDefaultPlacementVars(out uTrack, out uChannel, out oInst);
				// In an empty song, the first recorded event gets a delta time of 0, so the
				// recording starts at tick 0 and not after the pause before the first note.
				if (song.GetSongLengthWithLastNote() == (MidiTime)0)
				{
					iter.TimeToTop();
					if (iter.TimeNotEnd())
					{
						iter.ChangeDeltaTime((MidiTime)0);
					}
				}
				//////////////  QUANTIZING AND FITTING
				if (oRecordDialog.bFitToTime)
					iter.FitToTime((MidiTime)0, oRecordDialog.recordedSong.GetSongLength(), oRecordDialog.fitToTime, true);
				if (oRecordDialog.bAlignTo)
					iter.AlignBlock((MidiTime)0, oRecordDialog.recordedSong.GetSongLength(), oRecordDialog.alignToTicks, oRecordDialog.bAlignNoteBegin, oRecordDialog.bAlignNoteDuration, true, false, false);
				/////////////// MAKE ZERO WIDTH AND LEFT CHANNELS AND INSTRUMENTS
				if (oRecordDialog.assignMethod == SongIter.TrackAssignMethod.ASSIGN_TRACK_BY_CHANNEL_AND_INSTRUMENT)
				{
					// Two passes over the recording. The first marks each channel (taken modulo
					// 16) that has at least one note. The second deletes every message, of any
					// type, on a channel with no notes.
					bool[] channelUsed = new bool[16];
					for (int i = 0; i < 16; i++)
						channelUsed[i] = false;
					iter.TimeToTop();
					while (iter.TimeNotEnd())
					{
						iter.MsgToTop();
						while (iter.MsgNotEnd())
						{
							if (iter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
							{
								int chan = iter.MsgX().GetChannel();
								chan %= 16;
								channelUsed[chan] = true;
							}
							iter.MsgNext();
						}
						iter.TimeNext();
					}
					iter.TimeToTop();
					while (iter.TimeNotEnd())
					{
						iter.MsgToTop();
						while (iter.MsgNotEnd())
						{
							MidiMsg msg = iter.MsgX();
							if (!channelUsed[msg.GetChannel() % 16])
							{
								MidiTime timeAfterDelete = default(MidiTime);
								// After a deletion the iterator's position changes. The message
								// scan restarts at the top of the current time slot if one is
								// still there.
								iter.DeleteCurrentMsg(false, ref timeAfterDelete);
								if (iter.TimeNotEnd())
									iter.MsgToTop();
							}
							else
								iter.MsgNext();
						}
						iter.TimeNext();
					}
				}

				// This check comes after the channel filtering, so a take with only messages on
				// channels without notes is also reported as empty.
				if (oRecordDialog.recordedSong.GetSongLengthWithLastNote() == (MidiTime)0)
				{
					MsgBoxFunc("Nothing was recorded.\n\nMake sure to plug in USB devices before starting Music Masterworks.", 1);
					return;
				}
				/////////////// CREATE PASTE COMMAND
				MC_PasteBlock oMC_PasteBlock = new MC_PasteBlock(tempIterator, oRecordDialog.putRecordAtTime,
									(MC_PasteBlock.PasteMethod)oRecordDialog.pasteMethod,
									uTrack, uChannel, oInst, 1, 0,
									(MC_PasteBlock.TrackAssignMethod)oRecordDialog.assignMethod,
									globalEdit, oRecordDialog.recordedSong);
				cmmdProcessor.Execute(oMC_PasteBlock);
				CreateSubWinsForAllTracks();
				// The record position is moved back to the start of its bar before the view
				// scrolls there with selections reset.
				song.GoBackToBarStart(ref oRecordDialog.putRecordAtTime);
				ChangeTimePosForAll(oRecordDialog.putRecordAtTime, true);
			}
		}
		/******** FUNCTION ******************************************
		 *  Allows the user to look at and change general settings
		 *  about a MIDI file.
		 */
		public bool SongProperties()
		{
			SongPropertiesDialog oSongPropertiesDialog = new SongPropertiesDialog(song.GetTitle(), song.GetAuthor(),
											song.GetCopyright(), song.GetInstructions(), song.GetTicksPerQuarter());
			oSongPropertiesDialog.ShowInTaskbar = false;
			oSongPropertiesDialog.Owner = Application.Current.MainWindow;
			Nullable<bool> result = oSongPropertiesDialog.ShowDialog();
			if (result == true)
			{
				// All edited values, including ticks per quarter, are applied by one undoable
				// command. Returns true only when the dialog was accepted.
				MC_SongProperties oMC_SongProperties = new MC_SongProperties(song, oSongPropertiesDialog.title,
											oSongPropertiesDialog.author, oSongPropertiesDialog.copyright,
											oSongPropertiesDialog.instructions, oSongPropertiesDialog.ticksPerQuarterNote);
				cmmdProcessor.Execute(oMC_SongProperties);
				return true;
			}
			return false;
		}
		/******** FUNCTION ******************************************
		 *  Brings up a dialog to change the tempo within the song.
		 */
		public void SongTempo()
		{
			// The dialog gets the command processor and applies its own changes. This method only
			// redraws when the dialog is accepted.
			TempoDialog oTempoDialog = new TempoDialog(song, cmmdProcessor);
			oTempoDialog.ShowInTaskbar = false;
			oTempoDialog.Owner = Application.Current.MainWindow;
			Nullable<bool> result = oTempoDialog.ShowDialog();
			if (result == true)
				DrawWindowFunc();
		}

		/******** FUNCTION ******************************************
		 *  Brings up a dialog to change the time and key signatures
		 *  within the song.
		 */
		public void TimeKeySig()
		{
			// As with the tempo dialog, the time and key signature dialog runs its own commands,
			// and only the redraw happens here.
			TimeKeySigDialog oTimeKeySigDialog = new TimeKeySigDialog(song, cmmdProcessor);
			oTimeKeySigDialog.ShowInTaskbar = false;
			oTimeKeySigDialog.Owner = Application.Current.MainWindow;
			Nullable<bool> result = oTimeKeySigDialog.ShowDialog();
			if (result == true)
				DrawWindowFunc();
		}

		/******** FUNCTION ******************************************
		 *  Brings up a dialog to view and change the metronome
		 *  settings.
		 */
		public void MetronomeSettings()
		{
			MetronomeSettingsDialog oMetronomeSettingsDialog = new MetronomeSettingsDialog();
			oMetronomeSettingsDialog.ShowInTaskbar = false;
			oMetronomeSettingsDialog.Owner = Application.Current.MainWindow;
			Nullable<bool> result = oMetronomeSettingsDialog.ShowDialog();
			if (result == true)
			{
				// nothing needs to be done, the dialog takes care of the updating of
				//  metronome variables.
			}
		}

		/******** FUNCTION ******************************************
		 *  Brings up dialog to look at and change the snap to
		 *  settings.
		 */
		public void SnapToResolution()
		{
			// The dialog opens with the current snap resolution and the saved guideline setting.
			SnapToDialog oSnapToDialog = new SnapToDialog(dSnapResolution, RenroRel.Properties.Settings.Default.ShowSnapGuidelines);
			oSnapToDialog.ShowInTaskbar = false;
			oSnapToDialog.Owner = Application.Current.MainWindow;
			Nullable<bool> result = oSnapToDialog.ShowDialog();
			if (result == true)
			{
				dSnapResolution = oSnapToDialog.dSnapResolution;
				// Once set, this flag makes SetSnapResolution ignore the automatic snap chosen
				// from a song's shortest notes. Nothing in the editor clears it again, not even
				// closing the song.
				bSnapResolutionSetByUser = true;
				RenroRel.Properties.Settings.Default.ShowSnapGuidelines = oSnapToDialog.bShowSnapGuidelines;
				// The guideline choice is written to the saved settings at once, so it persists.
				RenroRel.Properties.Settings.Default.Save();
				DrawWindowFunc();
			}
		}

		public void VoiceToNoteOptions()
		{
			VoiceToNoteOptWin oVoiceToNoteOptWin = new VoiceToNoteOptWin();
			oVoiceToNoteOptWin.ShowInTaskbar = false;
			oVoiceToNoteOptWin.Owner = Application.Current.MainWindow;
			oVoiceToNoteOptWin.ShowDialog();
		}

		public void WaveToNotesThread()
		{
			Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
			dlg.DefaultExt = ".wav";
			dlg.Multiselect = false;
			dlg.Filter = "Wave files (*.wav)|*.wav|Wave files (*.wav)|*.wave|Wave files (*.wave)|*.wave";
			Nullable<bool> result = dlg.ShowDialog();
			if (result == true)
			{
				// The reader is disposed when the block ends, including on the early returns.
				using (var reader = new NAudio.Wave.WaveFileReader(dlg.FileName))
				{
					// Only mono files are accepted.
					if (reader.WaveFormat.Channels != 1)
					{
						MsgBoxFunc("Wave file must be in mono format, not stereo.", 5);
						return;
					}
					short[] shortArray = null;
					int numSamples = 0;
					// Each supported encoding is turned into signed 16-bit samples. Float samples
					// are scaled by 32767, so 0.5 becomes 16383.
					if (reader.WaveFormat.Encoding == NAudio.Wave.WaveFormatEncoding.IeeeFloat)
					{
						byte[] dataArray = new byte[reader.Length];
						reader.Read(dataArray, 0, (Int32)(reader.Length));
						// Sample counts come from the data length in bytes divided by the bytes
						// per sample: 4 here, 1 for 8-bit, 2 for 16-bit, 3 for 24-bit and 4 for
						// 32-bit.
						numSamples = (Int32)(reader.Length / 4);
						shortArray = new short[numSamples];
						for (int i = 0; i < numSamples; i++)
							shortArray[i] = (short)(BitConverter.ToSingle(dataArray, i * 4) * 0x00007fff);
					}
					else if (reader.WaveFormat.Encoding == NAudio.Wave.WaveFormatEncoding.Pcm)
					{
						// 8-bit samples are unsigned around 128 and are centred and scaled to 16 bits;
						// example: 192 becomes 16384.
						if (reader.WaveFormat.BitsPerSample == 8)
						{
							byte[] dataArray = new byte[reader.Length];
							reader.Read(dataArray, 0, (Int32)(reader.Length));
							numSamples = (Int32)(reader.Length);
							shortArray = new short[numSamples];
							for (int i = 0; i < numSamples; i++)
								shortArray[i] = (short)((dataArray[i] - 128) << 8);
						}
						else if (reader.WaveFormat.BitsPerSample == 16)
						{
							byte[] dataArray = new byte[reader.Length];
							reader.Read(dataArray, 0, (Int32)(reader.Length));
							numSamples = (Int32)(reader.Length / 2);
							shortArray = new short[numSamples];
							for (int i = 0; i < numSamples; i++)
								shortArray[i] = BitConverter.ToInt16(dataArray, i * 2);
						}
						else if (reader.WaveFormat.BitsPerSample == 24)
						{
							byte[] dataArray = new byte[reader.Length];
							reader.Read(dataArray, 0, (Int32)(reader.Length));
							numSamples = (Int32)(reader.Length / 3);
							shortArray = new short[numSamples];
							// Three little-endian bytes are combined and shifted right by 8, which
							// keeps the top 16 bits. Example: bytes 00 00 40 give 0x400000, then
							// 0x4000 = 16384. With a top byte of C0, the result 0xC000 wraps to
							// -16384 in the Int16 cast.
							for (int i = 0; i < numSamples; i++)
								shortArray[i] = (Int16)((dataArray[i * 3 + 0] +
													(dataArray[i * 3 + 1] << 8) +
													(dataArray[i * 3 + 2] << 16)) >> 8);
						}
						else if (reader.WaveFormat.BitsPerSample == 32)
						{
							byte[] dataArray = new byte[reader.Length];
							reader.Read(dataArray, 0, (Int32)(reader.Length));
							numSamples = (Int32)(reader.Length / 4);
							shortArray = new short[numSamples];
							for (int i = 0; i < numSamples; i++)
								shortArray[i] = (short)(BitConverter.ToInt32(dataArray, i * 4) / 0x00010000);
						}
					}
					// The array is still null for any other encoding, or for a PCM bit depth other
					// than 8, 16, 24 or 32.
					if (shortArray == null)
					{
						MsgBoxFunc("Unrecognized wave file encoding format..", 5);
						return;
					}
					// Conversion options come from the saved settings here, not from a dialog.
					WaveToNoteOptions.WaveToNotesOptions waveToNoteOptions = GetUserWTNOpts();
					CallVoiceToNPost(waveToNoteOptions, shortArray, (uint)(numSamples), (uint)(reader.WaveFormat.SampleRate));
				}
			}
		}
		private void CallVoiceToNPost(WaveToNoteOptions.WaveToNotesOptions waveToNoteOptions,
						short[] shortArray, uint numSamples, uint sampleRate)
		{
			UInt16 uTrack;
			Byte uChannel;
			Instrument oInst;
			// Converted notes are placed on the selected window's default track, channel and
			// instrument, at the tempo in effect at the play line.
			subWindows[iSelectedSubWindow].GetDefaultPlacementVars(out uTrack, out uChannel, out oInst);
			uint tempo = song.GetTempoAt(playBarAtTime);
			WaveToNote.WaveToNote.MusicalKey correctToKey = WaveToNote.WaveToNote.MusicalKey.NO_SPECIFIC_KEY;
			TimeAndKeySignature oTimeKeySig;
			// The key offered to the conversion dialog comes from the signature at bar 0. A song
			// with the default signature gets no key. Otherwise only the flats value is checked,
			// and each flat key is given as a sharp major, for example KEY_Bf as A_SHARP_MAJOR.
			// Any value not listed stays NO_SPECIFIC_KEY.
			song.GetTimeKeyAtBars(0, out oTimeKeySig);
			if (song.HasDefaultKeySig())
				correctToKey = WaveToNote.WaveToNote.MusicalKey.NO_SPECIFIC_KEY;
			else if (oTimeKeySig.eFlats == TimeAndKeySignature.Flats.KEY_C) correctToKey = WaveToNote.WaveToNote.MusicalKey.C_MAJOR;
			else if (oTimeKeySig.eFlats == TimeAndKeySignature.Flats.KEY_A) correctToKey = WaveToNote.WaveToNote.MusicalKey.A_MAJOR;
			else if (oTimeKeySig.eFlats == TimeAndKeySignature.Flats.KEY_Bf) correctToKey = WaveToNote.WaveToNote.MusicalKey.A_SHARP_MAJOR;
			else if (oTimeKeySig.eFlats == TimeAndKeySignature.Flats.KEY_B) correctToKey = WaveToNote.WaveToNote.MusicalKey.B_MAJOR;
			else if (oTimeKeySig.eFlats == TimeAndKeySignature.Flats.KEY_G) correctToKey = WaveToNote.WaveToNote.MusicalKey.G_MAJOR;
			else if (oTimeKeySig.eFlats == TimeAndKeySignature.Flats.KEY_Df) correctToKey = WaveToNote.WaveToNote.MusicalKey.C_SHARP_MAJOR;
			else if (oTimeKeySig.eFlats == TimeAndKeySignature.Flats.KEY_D) correctToKey = WaveToNote.WaveToNote.MusicalKey.D_MAJOR;
			else if (oTimeKeySig.eFlats == TimeAndKeySignature.Flats.KEY_Ef) correctToKey = WaveToNote.WaveToNote.MusicalKey.D_SHARP_MAJOR;
			else if (oTimeKeySig.eFlats == TimeAndKeySignature.Flats.KEY_E) correctToKey = WaveToNote.WaveToNote.MusicalKey.E_MAJOR;
			else if (oTimeKeySig.eFlats == TimeAndKeySignature.Flats.KEY_F) correctToKey = WaveToNote.WaveToNote.MusicalKey.F_MAJOR;
			else if (oTimeKeySig.eFlats == TimeAndKeySignature.Flats.KEY_Gf) correctToKey = WaveToNote.WaveToNote.MusicalKey.F_SHARP_MAJOR;
			else if (oTimeKeySig.eFlats == TimeAndKeySignature.Flats.KEY_Af) correctToKey = WaveToNote.WaveToNote.MusicalKey.G_SHARP_MAJOR;

			VoiceToNPostWin oVoiceToNPostWin = new VoiceToNPostWin(waveToNoteOptions, shortArray, numSamples, sampleRate,
										uTrack, uChannel, oInst, tempo, song.GetTicksPerQuarter(), dSnapResolution, correctToKey);
			oVoiceToNPostWin.ShowInTaskbar = false;
			oVoiceToNPostWin.Owner = Application.Current.MainWindow;
			Nullable<bool> result = oVoiceToNPostWin.ShowDialog();
			if (result == true)
			{
				// A key is written only when the song still has its default signature and the user
				// chose a key. It is set at bar 0 in 4/4. A minor key is stored as its relative
				// major's signature marked natural minor, for example E_MINOR as KEY_G. Keys not
				// listed here write nothing.
				if (song.HasDefaultKeySig() && oVoiceToNPostWin.correctToKey != WaveToNote.WaveToNote.MusicalKey.NO_SPECIFIC_KEY)
				{
					if (oVoiceToNPostWin.correctToKey == WaveToNote.WaveToNote.MusicalKey.A_MAJOR)
						cmmdProcessor.Execute(new MC_SetTimeKeySig(song, 0, 4, 4, TimeAndKeySignature.Flats.KEY_A,
								TimeAndKeySignature.MajorMinor.MAJOR));
					if (oVoiceToNPostWin.correctToKey == WaveToNote.WaveToNote.MusicalKey.A_MINOR)
						cmmdProcessor.Execute(new MC_SetTimeKeySig(song, 0, 4, 4, TimeAndKeySignature.Flats.KEY_C,
								TimeAndKeySignature.MajorMinor.NATURAL_MINOR));
					if (oVoiceToNPostWin.correctToKey == WaveToNote.WaveToNote.MusicalKey.B_MAJOR)
						cmmdProcessor.Execute(new MC_SetTimeKeySig(song, 0, 4, 4, TimeAndKeySignature.Flats.KEY_B,
								TimeAndKeySignature.MajorMinor.MAJOR));
					if (oVoiceToNPostWin.correctToKey == WaveToNote.WaveToNote.MusicalKey.B_MINOR)
						cmmdProcessor.Execute(new MC_SetTimeKeySig(song, 0, 4, 4, TimeAndKeySignature.Flats.KEY_D,
								TimeAndKeySignature.MajorMinor.NATURAL_MINOR));
					if (oVoiceToNPostWin.correctToKey == WaveToNote.WaveToNote.MusicalKey.C_MAJOR)
						cmmdProcessor.Execute(new MC_SetTimeKeySig(song, 0, 4, 4, TimeAndKeySignature.Flats.KEY_C,
								TimeAndKeySignature.MajorMinor.MAJOR));
					if (oVoiceToNPostWin.correctToKey == WaveToNote.WaveToNote.MusicalKey.C_MINOR)
						cmmdProcessor.Execute(new MC_SetTimeKeySig(song, 0, 4, 4, TimeAndKeySignature.Flats.KEY_Ef,
								TimeAndKeySignature.MajorMinor.NATURAL_MINOR));
					if (oVoiceToNPostWin.correctToKey == WaveToNote.WaveToNote.MusicalKey.D_MAJOR)
						cmmdProcessor.Execute(new MC_SetTimeKeySig(song, 0, 4, 4, TimeAndKeySignature.Flats.KEY_D,
								TimeAndKeySignature.MajorMinor.MAJOR));
					if (oVoiceToNPostWin.correctToKey == WaveToNote.WaveToNote.MusicalKey.D_MINOR)
						cmmdProcessor.Execute(new MC_SetTimeKeySig(song, 0, 4, 4, TimeAndKeySignature.Flats.KEY_F,
								TimeAndKeySignature.MajorMinor.NATURAL_MINOR));
					if (oVoiceToNPostWin.correctToKey == WaveToNote.WaveToNote.MusicalKey.E_MAJOR)
						cmmdProcessor.Execute(new MC_SetTimeKeySig(song, 0, 4, 4, TimeAndKeySignature.Flats.KEY_E,
								TimeAndKeySignature.MajorMinor.MAJOR));
					if (oVoiceToNPostWin.correctToKey == WaveToNote.WaveToNote.MusicalKey.E_MINOR)
						cmmdProcessor.Execute(new MC_SetTimeKeySig(song, 0, 4, 4, TimeAndKeySignature.Flats.KEY_G,
								TimeAndKeySignature.MajorMinor.NATURAL_MINOR));
					if (oVoiceToNPostWin.correctToKey == WaveToNote.WaveToNote.MusicalKey.F_MAJOR)
						cmmdProcessor.Execute(new MC_SetTimeKeySig(song, 0, 4, 4, TimeAndKeySignature.Flats.KEY_F,
								TimeAndKeySignature.MajorMinor.MAJOR));
					if (oVoiceToNPostWin.correctToKey == WaveToNote.WaveToNote.MusicalKey.F_MINOR)
						cmmdProcessor.Execute(new MC_SetTimeKeySig(song, 0, 4, 4, TimeAndKeySignature.Flats.KEY_Af,
								TimeAndKeySignature.MajorMinor.NATURAL_MINOR));
					if (oVoiceToNPostWin.correctToKey == WaveToNote.WaveToNote.MusicalKey.G_MAJOR)
						cmmdProcessor.Execute(new MC_SetTimeKeySig(song, 0, 4, 4, TimeAndKeySignature.Flats.KEY_G,
								TimeAndKeySignature.MajorMinor.MAJOR));
					if (oVoiceToNPostWin.correctToKey == WaveToNote.WaveToNote.MusicalKey.G_MINOR)
						cmmdProcessor.Execute(new MC_SetTimeKeySig(song, 0, 4, 4, TimeAndKeySignature.Flats.KEY_Bf,
								TimeAndKeySignature.MajorMinor.NATURAL_MINOR));
				}
				// The converted notes are inserted, not mixed, at the play line, by an undoable
				// paste command.
				SongIter initialInsertPlaceIter = new SongIter(song, null, globalEdit);
				cmmdProcessor.Execute(new MC_PasteBlock(initialInsertPlaceIter, playBarAtTime,
					MC_PasteBlock.PasteMethod.INSERT, uTrack, uChannel, oInst, 1, 0, MC_PasteBlock.TrackAssignMethod.ASSIGN_TRACK_BY_CHANNEL_AND_INSTRUMENT, globalEdit, oVoiceToNPostWin.outSong));
				// The play line moves back to the start of its bar, and the view follows with
				// selections kept.
				song.GoBackToBarStart(ref playBarAtTime);
				ChangeTimePosForAll(playBarAtTime, false);
				DrawWindowFunc();
			}
		}
		/******** FUNCTION ******************************************
		 *  Brings up dialog to view and change options for the WAVE
		 *  to NOTE method used for voice recognition.
		 */
        public void VoiceToNotes()
        {
			WaveToNoteOptions.WaveToNotesOptions waveToNoteOptions = GetUserWTNOpts();
			// The options are passed by ref, so changes made in the dialog reach CallVoiceToNPost.
			VoiceToNoteWin oVoiceToNoteWin = new VoiceToNoteWin(ref waveToNoteOptions);
			oVoiceToNoteWin.ShowInTaskbar = false;
			oVoiceToNoteWin.Owner = Application.Current.MainWindow;
			Nullable<bool> result = oVoiceToNoteWin.ShowDialog();
			if (result == true)
			{
				// The dialog's buffer end position is used as the number of captured samples.
				CallVoiceToNPost(waveToNoteOptions, oVoiceToNoteWin.waveBuffer,
									(uint)(oVoiceToNoteWin.bufferEndPos), oVoiceToNoteWin.samplesPerSecond);
			}
		}

		public void RecordSongToWave()
		{
			if (!SongIsOpen())
				return;
			// The wave file name is built from the song's file name, so an unsaved song cannot be
			// recorded.
			if (song.GetFileName() == null || song.GetFileName().Length == 0)
			{
				MessageBox.Show("This function requires the song to be saved first.", "Music Masterworks", MessageBoxButton.OK);
				return;
			}
			// The wave goes next to the song with the extension changed, so tune.mid becomes
			// tune.wav.
			string waveFile = Path.ChangeExtension(song.GetFileName(), "wav");
			if (!audioPlayer.PlayRange(song, new MidiTime(0), new MidiTime(song.GetSongLengthWithLastNote().ticks), null, false, false, waveFile, false, VCAudioPlayer.WaveRecordType.RECORD_SONG_TO_WAVE))
				MsgBoxFunc(audioPlayer.GetErrorMsg(), 6);
		}

		public void WaveRecord()
		{
			if (!SongIsOpen())
				return;
			if (song.GetFileName() == null || song.GetFileName().Length == 0)
			{
				MessageBox.Show("This function requires the song to be saved first.", "Music Masterworks", MessageBoxButton.OK);
				return;
			}
			int waveFileNumber = 1;
			string waveFile;
			do
			{
				// Picks the first name that does not exist yet in the song's folder:
				// WaveRecord1_MM.wav, then WaveRecord2_MM.wav, and so on.
				waveFile = string.Format("{0}\\WaveRecord{1}_MM.wav", Path.GetDirectoryName(song.GetFileName()), waveFileNumber++);
			}
			while (File.Exists(waveFile));
			((WaveSubWindow)(subWindows[iSelectedSubWindow])).AddWaveCuePoint(playBarAtTime, waveFile, 1);
			// The stream is one channel at 44100 samples per second. Its callback,
			// NewWaveRecordData, redraws the selected window as data arrives.
			DrawWave.NAStreamingWaveform newStream = new DrawWave.NAStreamingWaveform(1, 44100, waveFile,
																	new DrawWave.NAStreamingWaveform.NewWaveData(NewWaveRecordData));
			// The stream is added to the player's cache so the player and the wave window use the
			// same data while recording.
			audioPlayer.AddWaveformToCache(newStream);
			// PLAY THE TRACK AS USUAL, WITH AUTOMATIC WAVE RECORD
			// The saved metronome clicks along when it is asked for while recording audio.
			audioPlayer.SetMetronome();
			// Recording runs from the play line to the end of the last note. The metronome plays
			// only if the MetronomeOnWave setting is on.
			if (!audioPlayer.PlayRange(song, (MidiTime)playBarAtTime.ticks, new MidiTime(song.GetSongLengthWithLastNote().ticks), null, RenroRel.Properties.Settings.Default.MetronomeOnWave, false, waveFile, false, VCAudioPlayer.WaveRecordType.RECORD_WAVE, newStream))
				MsgBoxFunc(audioPlayer.GetErrorMsg(), 6);
		}

		public bool SetWaveRecordDevice(List<WaveInCapabilities> wavInDevices, List<MMDevice> wasapiDevs, string selRecordDev)
		{
			// The device lists and chosen name go to the player, and the method returns true
			// whatever the outcome.
			audioPlayer.SetWaveRecordDevice(wavInDevices, wasapiDevs, selRecordDev);
			return true;
		}

		public void CreateControllerView(int iSubWin)
		{
			// The new view copies the parent window's filter and narrows it to control change
			// messages.
			ViewFilter viewFilter = new ViewFilter(subWindows[iSubWin].GetViewFilter());
			viewFilter.SetShowOnlyType(MidiMsg.MidiMsgType.MIDIMSG_CONTROLCHANGE);
			ControllerSubWindow oNewWindow = new ControllerSubWindow(song, viewFilter, cmmdProcessor, iterChords,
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
											globalEdit, 10.0, subWindows[iSubWin]);
			// The controller view is inserted right after its parent, which is also passed in as
			// its last argument.
			subWindows.Insert(iSubWin+1, oNewWindow);
		}

		public void ControllerViewToggle()
		{
			if (iSelectedSubWindow != -1)
			{
				// If the selected window is a controller view, or is directly followed by one,
				// that view is removed; a following view is the one chosen when both apply.
				// Otherwise a note window gets a new controller view. Other window types only
				// cause a redraw.
				if (subWindows[iSelectedSubWindow].GetType() == typeof(ControllerSubWindow) || 
						(iSelectedSubWindow < subWindows.Count - 1 && 
						 subWindows[iSelectedSubWindow + 1].GetType() == typeof(ControllerSubWindow)))
				{
					int iIndex = iSelectedSubWindow;
					if (iSelectedSubWindow < subWindows.Count - 1 && subWindows[iSelectedSubWindow + 1].GetType() == typeof(ControllerSubWindow))
						iIndex = iSelectedSubWindow + 1;
					subWindows.RemoveAt(iIndex);
					// A removed selected view hands the selection to the window above it.
					if (iSelectedSubWindow >= iIndex)
					{
						// The selection is cleared first, so SetSelectedSubWindow does not
						// deselect the removed index and always applies the new one. When the
						// removed view was selected itself, iIndex - 1 is its parent.
						iSelectedSubWindow = -1;
						SetSelectedSubWindow(iIndex - 1);
					}
					// Keeps the scroll position in range after the removal. Example: with 7
					// windows and 5 shown, the position is at most 2.
					iViewScrollPos = Math.Max(0, Math.Min(iViewScrollPos, subWindows.Count - RenroRel.Properties.Settings.Default.MaxNumSubWindows));
				}
				else if (subWindows[iSelectedSubWindow].GetType() == typeof(NoteSubWindow))
				{
					CreateControllerView(iSelectedSubWindow);
				}
				CreateScrollBarsFunc(Math.Min(subWindows.Count, RenroRel.Properties.Settings.Default.MaxNumSubWindows));
				DrawWindowFunc();
			}
		}
	}
}
