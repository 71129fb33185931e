/*
 * Plays and records songs through a separate audio helper process that this class starts and talks
 * to only through named events and memory-mapped files, most of them named with this process's ID
 * and, for per-play objects, a play counter. InitAudioSystem launches or reconnects to the helper
 * and runs the init handshake. PlayRange then writes the chosen range as an in-memory MIDI image,
 * puts the play header, wave cue list and notification times into shared maps, signals the helper
 * and waits for its acknowledgement before starting a monitor thread. The monitor thread turns
 * helper signals into the time, auto-stop and record callbacks. StopPlaying or the auto-stop path
 * runs the two-step stop handshake and, for MIDI recording, reads the captured bytes back and
 * converts them into messages on recordedSong. Wave files named by cue-point text are converted
 * and kept in waveCache so a play can pass their paths to the helper.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Security.Principal;
using System.Threading;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Text;
using DrawWave;
using RenroRel.MCommand;
using RenroRel.MSong;
using RenroRel.Reader;
using RenroRel.Writer;
using NAudio;
using NAudio.Wave;
using NAudio.CoreAudioApi;

namespace RenroRel.MCommand
{
    /// <summary>
    /// Holds one connection to the helper process and the state of the play it is running; the
    /// methods that start, stop or initialize the helper take one shared lock.
    /// </summary>
    public class VCAudioPlayer
    {
        [DllImport("User32", EntryPoint = "SetForegroundWindow")]
        private static extern int SetForegroundWindow(IntPtr hwnd);

        [DllImport("User32.DLL", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        public delegate void MIDIRecordNotify();  //Notify that something is available to be read already so I can update the file.
        /// <summary>
        /// Receives the helper's current tick position; it is invoked on the monitor thread, not on
        /// the caller's thread.
        /// </summary>
        public delegate void MIDITimeNotify(Int32 iTicks);
        /// <summary>
        /// Invoked on the monitor thread after the helper signals the end of a play and the final
        /// stop step has run.
        /// </summary>
        public delegate void AutoStopNotify();

        /// <summary>
        /// Selects the capture PlayRange starts: RECORD_WAVE opens a WaveRecorder on the chosen
        /// input device, RECORD_SONG_TO_WAVE starts the loopback recorder, and NO_WAVE_RECORD
        /// starts neither.
        /// </summary>
        public enum WaveRecordType
        {
            NO_WAVE_RECORD = 0,
            RECORD_WAVE = 1,
            RECORD_SONG_TO_WAVE = 2
        };

        /// <summary>
        /// Empty means no error. InErrorState and PlayRange's result both test its length, and the
        /// init and play paths refill it from the helper's error maps.
        /// </summary>
        private string sErrorMsg = "";
        private Thread audioThread;
        private bool _bVCAudioEXERunning = false;
        private bool _bMusicPlaying = false;
        private bool _bRecordingMIDI = false;
        private bool _bRecordingWave = false;
        /// <summary>
        /// Raised by one before each play, so the first play uses 101; it suffixes the per-play
        /// event and map names, so each play's objects get names distinct from the previous play's.
        /// </summary>
        private uint _uPlayIter = 100;
        /// <summary>
        /// Tells the monitor thread to leave its wait loop; the thread checks it between waits of
        /// at most 100 ms.
        /// </summary>
        private bool _bStopThreadASAP = false;
        private int _iMIDIOutputDevice = 1;
        private uint _uMIDIOutputLatency = 0;
        private bool _bMIDIEchoOn = false;
        private int _iMIDIInputDevice = -1;
        /// <summary>
        /// When true, metronome spacing comes from the time signature at the play start; when
        /// false, from the two stored setting values.
        /// </summary>
        private bool _bUseFirstTimeSigForBeat = true;
        /// <summary>
        /// Named events shared with the helper: Init and InitDone form the startup handshake,
        /// SentBlock and DoneBlock hand over and acknowledge a play block, Stop, StopFinal and
        /// FinallyStopped form the stop handshake, Shutdown ends the helper, and MRTransferDone
        /// reports that recorded MIDI is ready.
        /// </summary>
        private EventWaitHandle hVCAudioInit = null;
        private EventWaitHandle hVCInitDone = null;
        private EventWaitHandle hVCSentBlock = null;
        private EventWaitHandle hVCDoneBlock = null;
        private EventWaitHandle hVCAudioStop = null;
        private EventWaitHandle hVCStopFinal = null;
        private EventWaitHandle hVCFinallyStopped = null;
        private EventWaitHandle hVCAudioShutdown = null;
        private EventWaitHandle hMRTransferDone = null;

        /// <summary>
        /// Count-in and click note settings plus the per-play beat spacing and click length; handed
        /// to the song writer only when a play asks for the metronome.
        /// </summary>
        private MetronomeInfo metronomeInfo = new MetronomeInfo();
        private VCAudioPlayer.MIDIRecordNotify MIDIRecordNotifyFunc;
        private VCAudioPlayer.MIDITimeNotify MIDITimeNotifyFunc;
        private VCAudioPlayer.AutoStopNotify AutoStopNotifyFunc;
        private LoopbackRecorder loopbackRecorder = new LoopbackRecorder();
        private Process audioEXEProcess = null;
        private MemoryMappedFile recordInfoFile = null;
        // Held so the maps stay open until the helper has read them.
        private MemoryMappedFile initParamsFile = null;
        /// <summary>
        /// Holds the current play's wave cue block until the helper acknowledges the play.
        /// </summary>
        private MemoryMappedFile waveDataFile = null;
        private RecordInfoSharedMem recordInfoStruct;
        /// <summary>
        /// Target song for converted MIDI recording. StopPlaying writes into it, so it must be set
        /// before stopping a play that recorded MIDI.
        /// </summary>
        public Song recordedSong = null;
        /// <summary>
        /// Keyed by the cue-point file name as written in the song, or by the converted file's
        /// path, depending on how CacheWave was called. AddWaveData looks up cue names here and
        /// sends the stored waveform's file name.
        /// </summary>
        public Dictionary<string, DrawWave.IWaveform> waveCache = new Dictionary<string, DrawWave.IWaveform>();
        /// <summary>
        /// Remembers whether the running play had the click, so StopPlaying knows to remove the
        /// count-in from recorded MIDI.
        /// </summary>
        private bool _bMetronomeOn = false;
        private Int32 _iMetronomeBeatEverySetting = 0;
        private Int32 _iMetronomeNoteDurationSetting = 0;
        private List<WaveInCapabilities> waveInDevices = null;
        private List<MMDevice> wasapiDevices = null;
        private string selRecordDev = null;
        private WaveRecorder waveRecorder = null;
        /// <summary>
        /// Static, so every player in the process serializes through this one lock. Monitor locks
        /// are reentrant, which lets PlayRange call StopPlaying while holding it.
        /// </summary>
        private static readonly Object LockingVar = new Object();

        /// <summary>
        /// The record callback starts unset. SetMIDIRecordNotify must supply it before a play whose
        /// helper signals received MIDI, since the monitor thread calls it without a null check.
        /// </summary>
        public VCAudioPlayer(VCAudioPlayer.MIDITimeNotify timeNotify, VCAudioPlayer.AutoStopNotify stopNotify)
        {
            this.MIDIRecordNotifyFunc = null;
            this.MIDITimeNotifyFunc = timeNotify;
            this.AutoStopNotifyFunc = stopNotify;
        }

        ~VCAudioPlayer()
        {
        }

        public bool IsRecordingMIDI()
        {
            return (this._bRecordingMIDI);
        }

        public bool IsRecordingWave()
        {
            return (this._bRecordingWave);
        }

        /// <summary>
        /// Joins the monitor thread first, then sets Shutdown only if the helper is believed to be
        /// running.
        /// </summary>
        public void ShutdownAudioEXE()
        {
            this.StopVCAudioMsgCheckThread();
            if (this._bVCAudioEXERunning)
            {
                this.hVCAudioShutdown.Set();
            }
        }

        /// <summary>
        /// Stores the count-in and click note settings in metronomeInfo, but keeps the fixed beat
        /// spacing and click length apart. SetMetronomeBeatDuration uses those two only when
        /// bUseFirstTimeSigForBeat is false.
        /// </summary>
        public void SetMetronome(bool bUseFirstTimeSigForBeat, int iMetronomeCountInBeats, byte iMetronomeChannel, byte iMetronomeInstrument, byte iMetronomePitch, byte iMetronomeVolume, Int32 iMetronomeBeatEvery, Int32 iMetronomeNoteDuration)
        {
            this._bUseFirstTimeSigForBeat =  bUseFirstTimeSigForBeat;
            this.metronomeInfo.iNumCountInBeats = iMetronomeCountInBeats;
            this.metronomeInfo.iMetronomeChannel = iMetronomeChannel;
            this.metronomeInfo.iMetronomeInstrument = iMetronomeInstrument;
            this.metronomeInfo.iMetronomePitch = iMetronomePitch;
            this.metronomeInfo.iMetronomeVolume = iMetronomeVolume;
            this._iMetronomeBeatEverySetting = iMetronomeBeatEvery;
            this._iMetronomeNoteDurationSetting = iMetronomeNoteDuration;
        }

        /// <summary>
        /// Takes the saved metronome settings (Song › Metronome…), with which a play asked to click
        /// clicks and counts in. A MIDI or wave record hands them over before it plays.
        /// </summary>
        public void SetMetronome()
        {
            this.SetMetronome(Properties.Settings.Default.MetronomeTimeSig, Properties.Settings.Default.MetronomeCountInBeats,
                    (byte)Properties.Settings.Default.MetronomeChannel, (byte)Properties.Settings.Default.MetronomeInstrument,
                    (byte)Properties.Settings.Default.MetronomePitch, (byte)Properties.Settings.Default.MetronomeVolume,
                    Properties.Settings.Default.MetronomeBeatEvery, Properties.Settings.Default.MetronomeNoteDuration);
        }

        /// <summary>
        /// Outputs the ticks between clicks, the click length and how far iAtTime lies past the
        /// previous click. In time-signature mode, with 480 ticks per quarter and a denominator
        /// value of 8, the spacing is 480*4/8 = 240 and the click lasts 120; iAtTime 1000 then
        /// gives an offset of 1000 % 240 = 40. The spacing must be nonzero, since the offset is
        /// taken modulo it.
        /// </summary>
        public void SetMetronomeBeatDuration(Song pSong, Int32 iAtTime, ref Int32 iTimeBetweenMetronomeBeats, ref Int32 iNoteDuration, ref Int32 iMetronomeOffset)
        {
            iTimeBetweenMetronomeBeats = 0;
            iNoteDuration = 0;
            iMetronomeOffset = 0;
            if (this._bUseFirstTimeSigForBeat)
            {
                TimeAndKeySignature sigInfo = null;
                // sigInfo is used without a check, so the song must yield a signature at iAtTime.
                pSong.TimeKeyAt(new MidiTime(iAtTime), out sigInfo);
                iTimeBetweenMetronomeBeats = ((pSong.GetTicksPerQuarter() * 4) / sigInfo.GetDenominator());
                iNoteDuration = iTimeBetweenMetronomeBeats / 2;
            } else
            {
                iTimeBetweenMetronomeBeats = this._iMetronomeBeatEverySetting;
                iNoteDuration = this._iMetronomeNoteDurationSetting;
            }
            iMetronomeOffset = iAtTime % iTimeBetweenMetronomeBeats;
        }

        public void SetMIDIRecordNotify(VCAudioPlayer.MIDIRecordNotify recordNotify)
        {
            this.MIDIRecordNotifyFunc = recordNotify;
        }

        public void GetMIDIRecordingLatency()
        {
        }

        public void SetMIDIOutputDevice(Int32 i, uint uLatency)
        {
            this._iMIDIOutputDevice = i;
            this._uMIDIOutputLatency = uLatency;
        }

        public Int32 GetMIDIOutputDevice()
        {
            return (this._iMIDIOutputDevice);
        }

        public void SetMIDIInputDevice(Int32 i)
        {
            this._iMIDIInputDevice = i;
        }

        public Int32 GetMIDIInputDevice()
        {
            return (this._iMIDIInputDevice);
        }

        public void SetMIDIEcho(bool bOn)
        {
            this._bMIDIEchoOn = bOn;
        }

        public bool GetMIDIEcho(bool bOn)
        {
            return (this._bMIDIEchoOn);
        }

        /// <summary>
        /// Only stores the device lists and the selected name; PlayRange hands them to a new
        /// WaveRecorder when a RECORD_WAVE play starts.
        /// </summary>
        public void SetWaveRecordDevice(List<WaveInCapabilities> wavInDevices, List<MMDevice> wasapiDevs, string selRecordDevice)
        {
            this.waveInDevices = wavInDevices;
            this.wasapiDevices = wasapiDevs;
            this.selRecordDev = selRecordDevice;
        }

        /// <summary>
        /// Starts one play of the ticks from oPStartTime to oPEndTime, stopping any current play
        /// first. Returns true only when the helper acknowledged the block within 5 seconds and
        /// left no error for this play iteration. Capture started here ends in StopPlaying, in the
        /// auto-stop path or in the failure handling below.
        /// </summary>
        public bool PlayRange(Song song, MidiTime oPStartTime, MidiTime oPEndTime, ViewFilter pPPlayFilter, bool bMetronome, bool bRecordMIDI, string sRecordWaveFileName, bool bPlayDuringRecord, VCAudioPlayer.WaveRecordType eRecordSongToWave, NAStreamingWaveform streamingWave = null)
        {
            lock (LockingVar)
            {

                // Negative times are clamped to tick 0 before anything is written.
                if (oPStartTime.ticks < 0)
                    oPStartTime = (MidiTime)0;
                if (oPEndTime.ticks < 0)
                    oPEndTime = (MidiTime)0;

                // Starts or reconnects the helper on demand; a failed init returns false with
                // sErrorMsg already set by InitAudioSystem.
                if (!this._bVCAudioEXERunning && !this.InitAudioSystem())
                    return false;

                // A running play goes through the full stop handshake and a 100 ms pause before
                // this play's named objects are made.
                if (this._bMusicPlaying == true)
                {
                    this.StopPlaying();
                    Thread.Sleep(100);
                }

                // Loopback capture starts before the song is written, so it is already running
                // when the helper begins output.
                if (eRecordSongToWave == VCAudioPlayer.WaveRecordType.RECORD_SONG_TO_WAVE)
                {
                    this.loopbackRecorder.StartRecording(sRecordWaveFileName);
                }

                // From here on every per-play name uses the new iteration value.
                this._uPlayIter++;

                double dInitialPlayDelay = 0.0;

                int iDummy = 0;
                // Fills the beat spacing and click length in metronomeInfo for the start tick; the
                // offset output is not needed here.
                this.SetMetronomeBeatDuration(song, oPStartTime.ticks, ref this.metronomeInfo.iTicksPerBeat, ref this.metronomeInfo.iMetronomeDuration, ref iDummy);

                PlayInfoSharedMem playInfo = default(PlayInfoSharedMem); 

                SongIO songIO = new SongIO();
                MIDIToMemoryWriter memWriter = new MIDIToMemoryWriter(song.GetTicksPerQuarter(), null);
                // Writes the range as a MIDI image in memory, with metronome events only when
                // bMetronome is set. songIO's notification count and arrays are read after this
                // call.
                if (!songIO.SaveSongToMemory(memWriter, song, oPStartTime.ticks, oPEndTime.ticks, false, pPPlayFilter, dInitialPlayDelay, bMetronome ? this.metronomeInfo : null))
                {
                    // Nothing plays, so the song-to-wave recording started above stops too.
                    if (loopbackRecorder.IsRecording)
                        loopbackRecorder.StopRecording();
                    return false;
                }

                // Both per-play events are created here under names carrying the process ID and
                // play iteration; DoneBlock is awaited below and MRTransferDone in StopPlaying.
                this.hVCDoneBlock = new EventWaitHandle(false, EventResetMode.AutoReset, "RenroRelAudioDoneProcessingBlock" + Process.GetCurrentProcess().Id.ToString() + "_" + this._uPlayIter.ToString());

                this.hMRTransferDone = new EventWaitHandle(false, EventResetMode.AutoReset, "MRTransferDone" + Process.GetCurrentProcess().Id.ToString() + "_" + this._uPlayIter.ToString());

                // The header map is named only with the process ID, so each play overwrites the
                // same block.
                MemoryMappedFile file = MemoryMappedFile.CreateOrOpen("PlayInfoSharedMem" + Process.GetCurrentProcess().Id.ToString(), Marshal.SizeOf(typeof(PlayInfoSharedMem)));
                MemoryMappedViewAccessor accessor = file.CreateViewAccessor();

                playInfo.playInfoType = PlayInfoSharedMem.PlayInfoType.PLAYINFO_PLAY_MIDI;
                playInfo.playAtTime = 0.0f;
                playInfo.numWaveFiles = 0;
                playInfo.sizeofStruct = (UInt32)Marshal.SizeOf(typeof(PlayInfoSharedMem));
                // The data map created below holds exactly this many bytes of the MIDI image.
                playInfo.sizeOfAssociatedData = (uint)memWriter.MidiFileBufferLen();
                playInfo.playIter = this._uPlayIter;
                playInfo.numNotifications = songIO.numNotifications;
                // recordWave is always 0 here; wave input capture runs in this process through
                // WaveRecorder instead.
                playInfo.recordMIDI = bRecordMIDI ? 1 : 0;
                playInfo.recordWave = 0;

                // Must run before the header is written, since it sets numWaveFiles and creates
                // waveDataFile.
                this.AddWaveData(ref playInfo, song, oPStartTime.ticks, oPEndTime.ticks, pPPlayFilter, dInitialPlayDelay);

                MemoryMappedFile fileNotifyTimes = null;
                if (songIO.numNotifications > 0)
                {
                    if (eRecordSongToWave == VCAudioPlayer.WaveRecordType.RECORD_SONG_TO_WAVE)
                    {
                        //Make wave file last longer so audio playing thread knows when to stop the danged thing.
                        songIO.aDirectXRefNotifyTimes[songIO.numNotifications - 1] += 10000;
                    }
                    // The map holds two Int32 arrays back to back: MIDI notify times from offset 0
                    // and reference times from offset 4*n. With n = 3 it is 24 bytes and the
                    // second array starts at byte 12.
                    fileNotifyTimes = MemoryMappedFile.CreateNew("PlayNotifyMem" + this._uPlayIter.ToString(), songIO.numNotifications * 4 * 2);
                    MemoryMappedViewAccessor accessor2 = fileNotifyTimes.CreateViewAccessor();
                    accessor2.WriteArray<Int32>(0, songIO.aMIDINotifyTimes, 0, songIO.numNotifications);
                    accessor2.WriteArray<Int32>(4 * songIO.numNotifications, songIO.aDirectXRefNotifyTimes, 0, songIO.numNotifications);
                }
                if (bRecordMIDI == false && eRecordSongToWave != VCAudioPlayer.WaveRecordType.RECORD_WAVE)
                {
                    //Make sure the wave has a chance to stop if doing no notifies and no wave plays.
                    Int32 iTicksPlayed = (oPEndTime.ticks - oPStartTime.ticks);
                    double dMilliseconds = song.TicksToMilliseconds(oPStartTime, iTicksPlayed);
                    // The end time is the range length in milliseconds plus 500, times 10: a 2000
                    // ms range gives (2000 + 500) * 10 = 25000. With MIDI or wave recording it
                    // stays 0 from the default struct.
                    playInfo.stopPlayTime = (uint)((dMilliseconds + 500.0)*10.0);
                }

                // The header is written only after every field, including numWaveFiles and
                // stopPlayTime, is final.
                accessor.Write(0, ref playInfo);

                // The data map name carries the process ID and play iteration, and its size equals
                // sizeOfAssociatedData.
                MemoryMappedFile file2 = MemoryMappedFile.CreateNew("PlayInfoSharedMemData" + Process.GetCurrentProcess().Id.ToString() + "_" + this._uPlayIter.ToString(), memWriter.MidiFileBufferLen());
                MemoryMappedViewAccessor accessor3 = file2.CreateViewAccessor();
                accessor3.WriteArray<byte>(0, memWriter.MIDIFileBuffer(), 0, memWriter.MidiFileBufferLen());

                // Input capture starts before SentBlock, so recording is already running when the
                // helper is released to play.
                if (eRecordSongToWave == VCAudioPlayer.WaveRecordType.RECORD_WAVE)
                {
                    this.waveRecorder = new WaveRecorder(this.selRecordDev, this.waveInDevices, this.wasapiDevices, sRecordWaveFileName, streamingWave);
                    this.waveRecorder.StartRecording();
                    this._bRecordingWave = true;
                }

                // Time and record signals a stopped play left set are cleared before this play
                // starts. The record-receive event is optional.
                EventWaitHandle hSignal;
                if (EventWaitHandle.TryOpenExisting("RenroRelAudioTimeNotify" + Process.GetCurrentProcess().Id.ToString(), out hSignal))
                    hSignal.Reset();
                if (EventWaitHandle.TryOpenExisting("MRReceiveMsg" + Process.GetCurrentProcess().Id.ToString(), out hSignal))
                    hSignal.Reset();

                // Hands the play to the helper; every map and event it opens by name for this play
                // has been created by this point.
                this.hVCSentBlock.Set();

                // Waits up to 5 seconds for the acknowledgement. On success the local map handles
                // are released and the stop events the helper made for this iteration are opened;
                // OpenExisting throws if they are missing.
                if (this.hVCDoneBlock.WaitOne(5000))
                {
                    file.Dispose();
                    if (fileNotifyTimes != null) 
                        fileNotifyTimes.Dispose();
                    if (this.waveDataFile != null)
                        this.waveDataFile.Dispose();
                    file2.Dispose();
                    this.hVCAudioStop = EventWaitHandle.OpenExisting("RenroRelAudioStop" + Process.GetCurrentProcess().Id.ToString() + "_" + this._uPlayIter.ToString());
                    this.hVCStopFinal = EventWaitHandle.OpenExisting("RenroRelAudioStopFinal" + Process.GetCurrentProcess().Id.ToString() + "_" + this._uPlayIter.ToString());
                    // FinallyStopped is created on this side; both stop paths wait on it after
                    // setting StopFinal.
                    this.hVCFinallyStopped = new EventWaitHandle(false, EventResetMode.AutoReset, "RenroRelAudioFinallyStopped" + Process.GetCurrentProcess().Id.ToString() + "_" + this._uPlayIter.ToString());

                    // An absent error map counts as success, since GetPlayErrorSharedMemMsg leaves
                    // the message empty then.
                    this.GetPlayErrorSharedMemMsg(this._uPlayIter);

                    if (this.sErrorMsg.Length == 0)
                    {
                        // audioThread is assigned and the stop flag cleared before Start: the loop
                        // ends in any thread that is no longer audioThread or sees the flag, so an
                        // older monitor still alive ends on its next wake while the new one runs.
                        this.audioThread = new Thread(new ThreadStart(AudioMonitorThread));
                        this._bStopThreadASAP = false;
                        this.audioThread.Start();
                        this._bMusicPlaying = true;
                        this._bMetronomeOn = bMetronome;
                        this._bRecordingMIDI = bRecordMIDI;
                    }
                    else
                    {
                        // On a reported helper error ErrorShutdown stops the helper and resets the
                        // playing and recording flags; the message stays in sErrorMsg for
                        // GetErrorMsg.
                        this.PlayRangeErrorOccurred();
                        this._bMusicPlaying = false;
                    }
                    return (this.sErrorMsg.Length == 0);
                } else
                {
                    // No acknowledgement: the maps are released, and a started wave recorder is
                    // stopped and dropped without re-caching its file.
                    file.Dispose();
                    if (fileNotifyTimes != null)
                        fileNotifyTimes.Dispose();
                    if (this.waveDataFile != null)
                        this.waveDataFile.Dispose();
                    file2.Dispose();
                    this.sErrorMsg = "hVCDoneBlock Wait Timeout.";
                    this._bMusicPlaying = false;
                    if (this._bRecordingWave == true)
                    {
                        this.waveRecorder.StopRecording();
                        this.waveRecorder = null;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException if a waveform with the same file name is already
        /// cached.
        /// </summary>
        public void AddWaveformToCache(IWaveform streamWave)
        {
            waveCache.Add(streamWave.GetFileName(), streamWave);
        }

        /// <summary>
        /// Finds or makes a 16-bit copy of a wave file and caches it. Names containing _MM count as
        /// converted: the file is used as is or, if missing, a file of the same base name with .wav
        /// in the song's folder. Other names map to base_MM.wav in the song's folder, converted on
        /// first use; take.wav with the song in folder S gives S\take_MM.wav. numRep is always 1,
        /// and false means no usable file.
        /// </summary>
        public bool CacheWave(string origWaveFileName, bool useOrigNameForCacheKey, Song song, out string wavFileName, out int numRep)
        {
            bool wavFileOk = false;
            numRep = 1;
            wavFileName = "";

            if (origWaveFileName.Contains("_MM"))
            {
                wavFileOk = File.Exists(origWaveFileName);
                wavFileName = origWaveFileName;
                if (!wavFileOk)
                {
                    var direct = Path.GetDirectoryName(song.GetFileName());
                    var orig = Path.GetFileNameWithoutExtension(origWaveFileName);
                    var convWavFileName = Path.Combine(direct, orig + ".wav");
                    wavFileOk = File.Exists(convWavFileName);
                    if (wavFileOk)
                    {
                        wavFileName = convWavFileName;
                    }
                }
            } else
            {
                wavFileName = Path.Combine(Path.GetDirectoryName(song.GetFileName()),Path.GetFileNameWithoutExtension(origWaveFileName) + "_MM.wav");
                if (File.Exists(wavFileName))
                {
                    wavFileOk = true;
                } else
                {
                    wavFileOk = NAudioStereoWaveform.ConvertWaveFileTo16Bit(origWaveFileName, wavFileName);
                }
            }

            if (wavFileOk)
            {
                // An existing key keeps its waveform; the file is not reloaded, and true is still
                // returned.
                if (!waveCache.ContainsKey(useOrigNameForCacheKey ? origWaveFileName : wavFileName))
                {
                    if (useOrigNameForCacheKey)
                        waveCache.Add(origWaveFileName, new NAudioStereoWaveform(wavFileName));
                    else
                        waveCache.Add(wavFileName, new NAudioStereoWaveform(wavFileName));
                }
                return (true);
            }
            return (false);
        }

        /// <summary>
        /// Walks every time point of the whole song without a filter and caches each cue point
        /// whose text parses as a wave reference, keyed by the name as written, which is the key
        /// AddWaveData looks up. Files that cannot be found or converted are ignored here, and
        /// their cues are then skipped at play time.
        /// </summary>
        public void SetupWaveCache(Song song)
        {
            SongIter songIter = new SongIter(song, null, null, false);
            songIter.GoToClosestTimeAfter((MidiTime)0);
            while(songIter.TimeNotEnd())
            {
                songIter.MsgToTop();
                while (songIter.MsgNotEnd())
                {
                    if (songIter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_TEXT)
                    {
                        MidiMsgText msgText = (MidiMsgText)songIter.MsgX();
                        if (msgText.GetTextType() == MidiMsgText.TextType.TT_CUE_POINT)
                        {
                            string origWaveFileName;
                            Int32 numRep;
                            if(msgText.ParseWaveText(out origWaveFileName, out numRep, false))
                            {
                                string wavefilename;
                                CacheWave(origWaveFileName, true, song, out wavefilename, out numRep);
                           }
                       }
                   }
                    songIter.MsgNext();
                }
                songIter.TimeNext();
            }
        }

        /// <summary>
        /// Collects the wave cue points in the range, converts their tick positions to seconds from
        /// the range start, and writes one fixed-size slot per wave into a per-play map kept in
        /// waveDataFile. Sets numWaveFiles on the header, which stays 0 when no cached wave is
        /// found.
        /// </summary>
        private void AddWaveData(ref PlayInfoSharedMem playInfo, Song song, int startTime, int endTime, ViewFilter pPPlayFilter, double dInitialPlayDelay)
        {
            //Loop, and get the waves in the range, then load up the shared mem.

            SongIter songIter = new SongIter(song, pPPlayFilter, null, false);
            List<string> arrWaveFiles = new List<string>();
            List<float> awPlayTime = new List<float>();
            List<Int32> aliRepeats = new List<Int32>();

            UInt32 uTempo = song.GetTempoAt(new MidiTime(startTime));
            // The same conversion is applied to the whole range using the tempo at startTime. With
            // 480 ticks per quarter and a uTempo of 500000, dTicksPerSecond is 960, so a 480-tick
            // delta adds 0.5 to dPlayTime.
            double dTicksPerSecond = song.GetTicksPerQuarter() * 1000000.0 / uTempo;
            double dSecondsPerTick = 1.0 / dTicksPerSecond;

            songIter.GoToClosestTimeAfter(new MidiTime(startTime));
            // Time points up to and including endTime are scanned, through the play filter given
            // to the iterator.
            while (songIter.GetCurrentTime() <= (MidiTime)endTime && songIter.TimeNotEnd())
            {
                // Seconds from the start of the range to this time point.
                double dPlayTime = (songIter.GetCurrentTime().ticks - startTime) * dSecondsPerTick;
                songIter.MsgToTop();
                while (songIter.MsgNotEnd())
                {
                    if (songIter.MsgX().GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_TEXT)
                    {
                        MidiMsgText msgText = (MidiMsgText) songIter.MsgX();
                        if (msgText.GetTextType() == MidiMsgText.TextType.TT_CUE_POINT)
                        {
                            Int32 iRepCount = 1;
                            string origWaveFileName;
                            if (msgText.ParseWaveText(out origWaveFileName, out iRepCount, false))
                            {
                                // Cues not in waveCache are skipped without notice;
                                // SetupWaveCache, or CacheWave with the original name as key, must
                                // have loaded them.
                                if (waveCache.ContainsKey(origWaveFileName))
                                {
                                    arrWaveFiles.Add(waveCache[origWaveFileName].GetFileName());
                                    awPlayTime.Add((float)dPlayTime);
                                    aliRepeats.Add(iRepCount);
                                }
                            }
                        }
                    }
                    songIter.MsgNext();
                }
                songIter.TimeNext();
            }

            playInfo.numWaveFiles = arrWaveFiles.Count;
            if (playInfo.numWaveFiles > 0)
            {
                // Each wave gets a 4096-byte slot: float start seconds at byte 0, Int32 repeat
                // count at byte 8, ASCII path from byte 12. With two waves the map is 8192 bytes
                // and the second slot starts at byte 4096.
                this.waveDataFile = MemoryMappedFile.CreateNew("PlayWavesData" + this._uPlayIter.ToString(), playInfo.numWaveFiles * 4096);
                MemoryMappedViewAccessor accessor = this.waveDataFile.CreateViewAccessor();
                Int64 iOffset = 0;
                for(Int32 i = 0; i < arrWaveFiles.Count; i++)
                {
                    accessor.Write(iOffset, awPlayTime[i]);
                    accessor.Write(iOffset + 8, aliRepeats[i]);
                    byte[] ansiFileName = Encoding.ASCII.GetBytes(arrWaveFiles[i]);
                    // The char count equals the ASCII byte count, one byte per char; a path fits
                    // in its slot only if it is at most 4084 characters.
                    accessor.WriteArray<byte>(iOffset + 12, ansiFileName, 0, arrWaveFiles[i].Length);
                    iOffset += 4096;
                }
            }
        }

        /// <summary>
        /// Runs once per play and turns helper signals into callbacks on this thread. WaitAny
        /// indices follow the handles array: 0 is the time notify, 1 the auto-stop for this play
        /// iteration, 2 the record-receive event, present only if it could be opened. The 100 ms
        /// timeout lets the loop see _bStopThreadASAP and a replaced audioThread.
        /// </summary>
        public void AudioMonitorThread()
        {
            Int32 ret = 0;
            EventWaitHandle hMRReceiveDone = null;
            EventWaitHandle hMTimeNotify = null;
            EventWaitHandle hMStopMusicNotify = null;

            try
            {
                hMRReceiveDone = EventWaitHandle.OpenExisting("MRReceiveMsg" + Process.GetCurrentProcess().Id.ToString());
            }
            catch (System.Exception ex)
            {
            }
            // Both of these must exist; otherwise OpenExisting throws on this thread.
            hMTimeNotify = EventWaitHandle.OpenExisting("RenroRelAudioTimeNotify" + Process.GetCurrentProcess().Id.ToString());
            hMStopMusicNotify = EventWaitHandle.OpenExisting("RenroRelAudioAutoStop" + Process.GetCurrentProcess().Id.ToString() + "_" + this._uPlayIter.ToString());

            WaitHandle[] handles = null;
            if (hMRReceiveDone == null)
                handles = new WaitHandle[] { hMTimeNotify, hMStopMusicNotify };
            else
                handles = new WaitHandle[] { hMTimeNotify, hMStopMusicNotify, hMRReceiveDone };
            ret = WaitHandle.WaitAny(handles, 100);
            while ((ret == WaitHandle.WaitTimeout || ret == 0 || ret == 1 || ret == 2) && !this._bStopThreadASAP && this.audioThread == Thread.CurrentThread)
            {
                if (ret == 0)
                {
                    // Reset keeps a still-set event from returning index 0 again on the next wait.
                    hMTimeNotify.Reset();
                    // The tick time is read from a map named only with the process ID, opened and
                    // released on every signal.
                    MemoryMappedFile fileTime = MemoryMappedFile.OpenExisting("MMTimeNotifyStruct" + Process.GetCurrentProcess().Id.ToString(), MemoryMappedFileRights.ReadWrite);
                    MemoryMappedViewAccessor accessorTime = fileTime.CreateViewAccessor();
                    TimeNotifyStruct timeStruct = default(TimeNotifyStruct);
                    accessorTime.Read<TimeNotifyStruct>(0,out timeStruct);
                    fileTime.Dispose();
                    this.MIDITimeNotifyFunc((Int32)timeStruct._uTickTime);
                }
                else if (ret == 1)
                {
                    // The flag is set first so the loop ends after this pass;
                    // AutoStopMusicCallback then takes LockingVar and may wait while another
                    // thread holding it finishes.
                    hMStopMusicNotify.Reset();
                    this._bStopThreadASAP = true;
                    this.AutoStopMusicCallback();
                    this.AutoStopNotifyFunc();
                }
                else if (ret == 2)
                {
                    hMRReceiveDone.Reset();
                    this.MIDIRecordNotifyFunc();
                }
                if(!this._bStopThreadASAP)
                    ret = WaitHandle.WaitAny(handles, 100);
            }
        }

        /// <summary>
        /// Decodes the helper's record buffer into messages on song. Each entry is an 8-byte
        /// timestamp, a 4-byte channel stored one higher than the index used here, a 4-byte message
        /// length, then the message bytes. Times become ticks relative to startingTime and are then
        /// shifted back by iCountInTicks, so the count-in lands before tick 0.
        /// </summary>
        public void ProcessMIDIRecording(RecordInfoSharedMem recordInfoStruct, byte[] recordData, Song song, uint uTempo, Int32 iCountInTicks)
        {
            Int64 iDataIndex = 0;
            Int32 iCurBank = 0;
            bool bBankChange = false;
            bool bLastBankChange = false;

            // Pending note-ons indexed by channel and pitch; a velocity of 0 marks a slot with no
            // open note.
            RecordNoteOn[,] recordNotes = new RecordNoteOn[16, 128];
            Instrument[] recordInst = new Instrument[16];
            for(int i = 0; i < 16; i++)
            {
                recordInst[i] = new Instrument();
                recordInst[i].instrument = 0;
            }

            iDataIndex = 0;
            bBankChange = false;
            bLastBankChange = false;

            // With 480 ticks per quarter and uTempo 500000 the factor is 0.1*480/500000 =
            // 0.000096, so a timestamp 10,000,000 past startingTime becomes 960 ticks. One tempo,
            // chosen by the caller, applies to the whole recording.
            double dTicksPer100ns = 0.1 * song.GetTicksPerQuarter() / uTempo;

            SongIter recordIter = new SongIter(song, null, null, false);

            while (iDataIndex < recordInfoStruct.uNumBytes)
            {
                unsafe
                {
                    UInt64 uAtTime = BitConverter.ToUInt64(recordData, (int)iDataIndex);
                    iDataIndex += 8;
                    UInt32 iChannel = BitConverter.ToUInt32(recordData, (int)iDataIndex) - 1;
                    iDataIndex += 4;
                    UInt32 uMsgSize = BitConverter.ToUInt32(recordData, (int)iDataIndex);
                    iDataIndex += 4;
                    bBankChange = false;
                    // Rounded to the nearest tick; events before startingTime clamp to tick 0.
                    int iTime = (int)(((Int64)uAtTime - (Int64)recordInfoStruct.startingTime) * dTicksPer100ns + 0.5);
                    if (iTime < 0)
                        iTime = 0;
                    MidiTime atTime = (MidiTime)iTime;
                    // Only a 3-byte message whose status byte equals 0x90 with nonzero pitch and
                    // velocity opens a note; a second note-on for the same pitch overwrites the
                    // pending start.
                    if (uMsgSize == 3 && recordData[iDataIndex] == 0x90 && recordData[iDataIndex + 2] > 0 && recordData[iDataIndex + 1] > 0 && recordData[iDataIndex + 2] > 0)
                    {
                        recordNotes[iChannel, recordData[iDataIndex + 1]].oAtTime = atTime;
                        recordNotes[iChannel, recordData[iDataIndex + 1]].ucVelocity = recordData[iDataIndex + 2];
                    }
                    // A note-off, or a note-on with velocity 0, closes the pending note; the
                    // closing message's third byte is passed to the new note as well.
                    if (uMsgSize == 3 && (recordData[iDataIndex] == 0x80 || (recordData[iDataIndex] == 0x90 && recordData[iDataIndex + 2] == 0)))
                    {
                        if (recordNotes[iChannel, recordData[iDataIndex + 1]].ucVelocity > 0)
                        {
                            Int32 iStartTime = recordNotes[iChannel, recordData[iDataIndex + 1]].oAtTime.ticks;
                            Int32 iNoteDur = atTime.ticks - recordNotes[iChannel, recordData[iDataIndex + 1]].oAtTime.ticks;
                            // Notes ending before the count-in are dropped, and one that straddles
                            // it is moved to the count-in with its full duration. With a count-in
                            // of 1920, an on at 1800 and an off at 2100 give duration 300 placed
                            // at tick 0.
                            if (iStartTime + iNoteDur >= iCountInTicks)
                            {
                                if (iStartTime < iCountInTicks)
                                    iStartTime = iCountInTicks;
                                iStartTime = iStartTime - iCountInTicks;
                                recordIter.PutMessageAtTime(new MidiMsgNote((byte)iChannel, 0, recordData[iDataIndex + 1], (MidiTime)iNoteDur, recordNotes[iChannel, recordData[iDataIndex + 1]].ucVelocity, recordInst[iChannel].GetBank(), recordInst[iChannel].instrument, recordData[iDataIndex + 2], MidiMsgNote.AccidentalType.AT_DEFAULT), (MidiTime)iStartTime);
                            }
                            // Clearing the velocity frees the slot, so a note-off with no pending
                            // note-on does nothing.
                            recordNotes[iChannel, recordData[iDataIndex + 1]].ucVelocity = 0;
                        }
                    }
                    if (recordData[iDataIndex] == 0xb0)
                    {
                        // Bank select: controller 0 sets bits 7-13 and controller 32 bits 0-6. The
                        // earlier bank is kept only when the previous entry was also a bank
                        // select, otherwise it starts from 0. CC0 = 2 then CC32 = 5 gives 2*128 =
                        // 256, then 5 + 256 = 261.
                        if (recordData[iDataIndex + 1] == 0 || recordData[iDataIndex + 1] == 32) //Bank MSB or LSB
                        {
                            iCurBank = recordInst[iChannel].GetBank();
                            if (iCurBank == -1)
                                iCurBank = 0;
                            if (bLastBankChange == false)
                                iCurBank = 0;
                            if (recordData[iDataIndex + 1] == 0)
                                recordInst[iChannel].SetBank((recordData[iDataIndex + 2] * 128) + (iCurBank & 0x7F));
                            else
                                recordInst[iChannel].SetBank((recordData[iDataIndex + 2] & 0x7F) + (iCurBank & 0x3F80));
                            bBankChange = true;
                        }
                        else
                        {
                            UInt16 wCData = recordData[iDataIndex + 2];
                            // Controllers that Is2ByteController reports have their 7-bit value
                            // scaled by 128.
                            if (RenroRel.MSong.UtilFunc.Is2ByteController(recordData[iDataIndex + 1]) == true)
                                wCData *= 128;
                            // Controllers that fall before the end of the count-in are dropped.
                            if (((long)atTime - iCountInTicks) >= 0)
                            {
                                recordIter.PutMessageAtTime(new MidiMsgControlChange((byte)iChannel, 0, recordData[iDataIndex + 1], wCData), atTime - iCountInTicks);
                            }
                        }
                    }
                    // The 14-bit wheel value, MSB*128 + LSB, is stored as controller 255; data
                    // bytes 0x00 and 0x40 give 64*128 = 8192.
                    if (recordData[iDataIndex] == 0xe0) //Pitch wheel
                    {
                        if ((long)atTime - iCountInTicks >= 0)
                            recordIter.PutMessageAtTime(new MidiMsgControlChange((byte)iChannel, 0, 255, (UInt16)((recordData[iDataIndex + 2] * 128) + recordData[iDataIndex + 1])), atTime - iCountInTicks);
                    }
                    // Program change adds no message; it sets the instrument used by notes on this
                    // channel that close later.
                    if (recordData[iDataIndex] == 0xc0)
                        recordInst[iChannel].instrument = recordData[iDataIndex + 1];
                    // A system-exclusive message is copied whole, all uMsgSize bytes from the
                    // status byte on.
                    if (recordData[iDataIndex] == 240)
                    {
                        Byte[] sysData = new byte[uMsgSize];
                        Array.Copy(recordData, iDataIndex, sysData, 0, uMsgSize);
                        recordIter.PutMessageAtTime(new MidiMsgSysExclusive(0, uMsgSize, sysData), atTime - iCountInTicks);
                    }
                    if (recordData[iDataIndex] == 0xa0)
                    {
                        recordIter.PutMessageAtTime(new MidiMsgPolyAftertouch((byte)iChannel, 0, recordData[iDataIndex + 1], recordData[iDataIndex + 2]), atTime - iCountInTicks);
                    }
                    if (recordData[iDataIndex] == 0xd0)
                    {
                        recordIter.PutMessageAtTime(new MidiMsgChannelAftertouch((byte)iChannel, 0, recordData[iDataIndex + 1]), atTime - iCountInTicks);
                    }
                    // Remembers whether this entry was a bank select, for the next entry's bank
                    // merge.
                    if (bBankChange)
                        bLastBankChange = true;
                    else
                        bLastBankChange = false;
                    // Skips the message bytes to reach the next entry header.
                    iDataIndex += uMsgSize;
                }
            }
        }

        /// <summary>
        /// Does nothing when no play is running and returns true either way. The order matters: the
        /// monitor thread is joined first, then Stop is set and recorded MIDI collected, and only
        /// after that is StopFinal set and FinallyStopped awaited for up to 10 seconds.
        /// </summary>
        public bool StopPlaying()
        {
            lock (LockingVar)
            {
                if (this._bMusicPlaying == true)
                {
                    this.StopVCAudioMsgCheckThread(); //just in case this killed it already
                    this.hVCAudioStop.Set();

                    if (this._bRecordingMIDI)
                    {
                        this._bRecordingMIDI = false;
                        // Waits up to 300000 ms, five minutes, for the helper to publish the
                        // recording.
                        if (this.hMRTransferDone.WaitOne(300000))
                        {
                            this.recordInfoFile = MemoryMappedFile.OpenExisting("RecordInfoSharedMem" + Process.GetCurrentProcess().Id.ToString(), MemoryMappedFileRights.ReadWrite);
                            MemoryMappedViewAccessor accessor2 = this.recordInfoFile.CreateViewAccessor();
                            accessor2.Read<RecordInfoSharedMem>(0, out this.recordInfoStruct);
                            accessor2.Dispose();
                            this.recordInfoFile.Dispose();
                            this.recordInfoFile = null;
                            // An empty recording leaves recordedSong untouched.
                            if (this.recordInfoStruct.uNumBytes > 0)
                            {
                                MemoryMappedFile file = MemoryMappedFile.OpenExisting("MRData" + Process.GetCurrentProcess().Id.ToString() + "_" + this._uPlayIter.ToString(), MemoryMappedFileRights.ReadWrite);
                                MemoryMappedViewAccessor accessor = file.CreateViewAccessor();

                                byte[] mrData = new byte[this.recordInfoStruct.uNumBytes];
                                accessor.ReadArray<byte>(0, mrData, 0, (int)this.recordInfoStruct.uNumBytes);
                                accessor.Dispose();
                                file.Dispose();
                                Int32 iScoreTimeDelay = 0;
                                // With the click on, the count-in is beats times ticks per beat,
                                // for example 4 * 480 = 1920 ticks, which ProcessMIDIRecording
                                // removes from the front.
                                if (this._bMetronomeOn)
                                    iScoreTimeDelay = this.metronomeInfo.iNumCountInBeats * this.metronomeInfo.iTicksPerBeat;
                                // The tempo at tick 0 of recordedSong converts every timestamp.
                                this.ProcessMIDIRecording(this.recordInfoStruct, mrData, this.recordedSong, this.recordedSong.GetTempoAt(new MidiTime(0)), iScoreTimeDelay);
                            }
                        }
                        else
                        {
                            this.sErrorMsg = "hMRTransferDone wait failed!";
                        }
                    }

                    this.hVCStopFinal.Set();
                    this.hVCFinallyStopped.WaitOne(10000);
                    // The handles are dropped so the next play creates or opens fresh ones for its
                    // own iteration.
                    this.hVCDoneBlock = null;
                    this.hVCAudioStop = null;
                    this.hVCStopFinal = null;
                    this.hVCFinallyStopped = null;
                    this.hMRTransferDone = null;

                    this._bMusicPlaying = false;
                    if (loopbackRecorder.IsRecording)
                    {
                        loopbackRecorder.StopRecording();
                    }
                    this.StopWaveRecorder();
                }
                return (true);
            }
        }

        /// <summary>
        /// Ends a wave recording and re-caches the recorded file from disk.
        /// </summary>
        private void StopWaveRecorder()
        {
            if (this.waveRecorder != null && this.waveRecorder.IsRecording)
            {
                this.waveRecorder.StopRecording();
                string wavefilename;
                int i;
                // The streaming waveform's entry is removed and the file re-cached with its name
                // as key, so later plays read the finished file. CacheWave gets a null song, which
                // works only while that name contains _MM and the file exists, since its other
                // paths read the song's file name.
                this.waveCache.Remove(this.waveRecorder.streamingWave.GetFileName());
                wavefilename = this.waveRecorder.streamingWave.GetFileName();
                CacheWave(this.waveRecorder.streamingWave.GetFileName(), true, null, out wavefilename, out i);
                this.waveRecorder = null;
                this._bRecordingWave = false;
            }
        }

        /// <summary>
        /// Connects to the helper, starting it if its running-marker event is absent, then repeats
        /// the init handshake with fresh parameters. Returns true only when InitDone arrives within
        /// 300000 ms and the helper's init error block is empty; exceptions, such as a missing
        /// event, are caught and reported through sErrorMsg.
        /// </summary>
        public bool InitAudioSystem()
        {
            lock (LockingVar)
            {
                bool ret = false;
                bool bAudioRunning = false;

                this.sErrorMsg = "";

                try
                {
                    // The helper's presence is judged only by whether this named event can be
                    // opened.
                    EventWaitHandle hVCAudioRunning = EventWaitHandle.OpenExisting("RenroRelAudioIsRunning" + Process.GetCurrentProcess().Id.ToString());
                    bAudioRunning = true;
                    hVCAudioRunning.Dispose();
                }
                catch (System.Exception ex)
                {
                    bAudioRunning = false;
                }

                // If the flag says running but the marker is gone, the flag is cleared and a new
                // helper is started below.
                if (this._bVCAudioEXERunning && !bAudioRunning)
                {
                    this._bVCAudioEXERunning = false;  //The EXE was running but now it's dead, init again
                    this.hVCAudioShutdown.Reset();
                }

                if (!this._bVCAudioEXERunning && bAudioRunning)
                {
                    this._bVCAudioEXERunning = true; //We didn't put this in but it exists now so it must be us.
                }


                if (!this._bVCAudioEXERunning)
                {
                    string currentDir = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
                    // The helper is started from this application's base folder with this
                    // process's ID as its only argument.
                    ProcessStartInfo procInfo = new ProcessStartInfo(Path.Combine(currentDir, "RenroRelAudio.exe"));

                    procInfo.Arguments = Process.GetCurrentProcess().Id.ToString();
                    procInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    procInfo.UseShellExecute = true;
                    this.audioEXEProcess = Process.Start(procInfo);

                    // After a 100 ms pause this process's main window is shown (5 is SW_SHOW) and
                    // brought to the front.
                    Thread.Sleep(100);

                    IntPtr ptr = Process.GetCurrentProcess().MainWindowHandle;
                    ShowWindow(ptr, 5);
                    SetForegroundWindow(ptr);
                }


                /* MIDI Port Number */
                InitParamsSharedMem oInitParams = default(InitParamsSharedMem);
                // The parameter block is written before Initialize is set, so it is complete when
                // the helper is signaled.
                this.initParamsFile = MemoryMappedFile.CreateOrOpen("InitParamsSharedMem" + Process.GetCurrentProcess().Id.ToString(), Marshal.SizeOf(typeof(InitParamsSharedMem)));
                MemoryMappedViewAccessor accessor2 = this.initParamsFile.CreateViewAccessor();
                oInitParams._iMIDIOutputDevice = this._iMIDIOutputDevice;
                oInitParams._uMIDIOutputLatency = 0u;
                oInitParams._bInitMIDIRecord = 1; //Always on for now for midi record check
                oInitParams._uMIDIRecordingLatency = 0u;
                oInitParams._bEchoMIDI = this._bMIDIEchoOn ? 1 : 0;
                oInitParams._iMIDIInputDevice = this._iMIDIInputDevice;
                oInitParams._iMIDIEchoDevice = 0;
                oInitParams._iMasterProcessID = Process.GetCurrentProcess().Id;
                oInitParams.uSizeofStruct = (UInt32)Marshal.SizeOf(typeof(InitParamsSharedMem));
                oInitParams._bInitWaveRecord = 0;
                oInitParams._iRecordWaveDevice = 0;
                accessor2.Write<InitParamsSharedMem>(0, ref oInitParams);

                try
                {
                    int iProcessId = Process.GetCurrentProcess().Id;
                    this.hVCAudioInit = new EventWaitHandle(false, EventResetMode.AutoReset, "RenroRelAudioInitialize" + iProcessId.ToString());
                    this.hVCAudioInit.Set();
                    this.hVCInitDone = new EventWaitHandle(false, EventResetMode.AutoReset, "RenroRelAudioInitDone" + iProcessId.ToString());
                    // Waits up to 300000 ms for InitDone, then opens the SentBlock and Shutdown
                    // events; OpenExisting throws if the helper did not create them, which lands
                    // in the catch below.
                    if (this.hVCInitDone.WaitOne(300000))
                    {
                        this._bVCAudioEXERunning = true;
                        this.hVCSentBlock = EventWaitHandle.OpenExisting("RenroRelAudioSentBlock" + Process.GetCurrentProcess().Id.ToString());
                        this.hVCAudioShutdown = EventWaitHandle.OpenExisting("RenroRelAudioShutdown" + Process.GetCurrentProcess().Id.ToString());
                        this.GetInitErrorSharedMemMsg();

                        ret = (this.sErrorMsg.Length == 0);

                        // On an init error the default MIDI output setting is switched to a
                        // built-in synth name.
                        if (ret == false)
                            Properties.Settings.Default.DefaultOutMIDI = "Microsoft GS Wavetable Synth";
                    }
                    else
                    {
                        this.hVCAudioInit.Dispose();
                        this.hVCInitDone.Dispose();
                        ret = false;
                        this.sErrorMsg = "Audio Initialization Done event wait failed";
                    }
                }
                catch (System.Exception ex)
                {
                    Properties.Settings.Default.DefaultOutMIDI = "Microsoft GS Wavetable Synth";

                    // Every event field is cleared, so a later call starts from fresh handles
                    // after a failed init.
                    CloseAllEventHandles();
                    // If the helper left no init error block, the message below is reported.
                    try
                    {
                        this.GetInitErrorSharedMemMsg();
                    }
                    catch (System.Exception)
                    {
                    }
                    if (this.sErrorMsg.Length == 0)
                        this.sErrorMsg = "Exception thrown in InitAudioSystem";
                    ret = false;
                }
                return ret;
            }                
        }

        public bool IsPlaying()
        {
            return (this._bMusicPlaying);
        }

        public uint GetTickTime()
        {
            return (0);
        }

        /// <summary>
        /// Tears the helper down after a failure: joins the monitor thread, sets Shutdown, opening
        /// it by name if needed, gives the helper 200 ms, then kills the process this instance
        /// started. Each step swallows its own exception, and the flags are reset regardless.
        /// </summary>
        public void ErrorShutdown()
        {
            this.StopVCAudioMsgCheckThread();   //just in case this killed it already

            try
            {
                if (this.hVCAudioShutdown == null)
                    this.hVCAudioShutdown = EventWaitHandle.OpenExisting("RenroRelAudioShutdown" + Process.GetCurrentProcess().Id.ToString());
                this.hVCAudioShutdown.Set();
                Thread.Sleep(200);
            }
            catch (System.Exception ex)
            {
            }

            try
            {
                // Only the helper this instance started is killed; other instances keep theirs.
                if (this.audioEXEProcess != null)
                    this.audioEXEProcess.Kill();
                this._bVCAudioEXERunning = false;
            }
            catch (System.Exception es)
            {
            }

            this._bVCAudioEXERunning = false;
            this._bMusicPlaying = false;
            this._bRecordingMIDI = false;
            this.StopWaveRecorder();
            this._bRecordingWave = false;
        }

        public bool InErrorState()
        {
            return (this.sErrorMsg.Length > 0);
        }

        public string GetErrorMsg()
        {
            return (this.sErrorMsg);
        }

        /// <summary>
        /// An error block for this iteration fills sErrorMsg; when the map does not exist the
        /// message becomes empty, which callers read as success.
        /// </summary>
        private unsafe void GetPlayErrorSharedMemMsg(uint uPlayIter)
        {
            try
            {
                MemoryMappedFile file = MemoryMappedFile.OpenExisting("RenroRelErrorMsg" + Process.GetCurrentProcess().Id.ToString() + "_" + uPlayIter.ToString(), MemoryMappedFileRights.ReadWrite);
                MemoryMappedViewAccessor accessor = file.CreateViewAccessor();
                ErrorMessageSharedMem errorMsg = default(ErrorMessageSharedMem);
                accessor.Read<ErrorMessageSharedMem>(0, out errorMsg);
                this.sErrorMsg = new String(errorMsg.caErrorMessage);
            }
            catch (System.Exception ex)
            {
                this.sErrorMsg = "";
            }
        }

        /// <summary>
        /// Unlike the play variant it lets exceptions through, so InitAudioSystem's catch handles a
        /// missing block.
        /// </summary>
        private unsafe void GetInitErrorSharedMemMsg()
        {
            MemoryMappedFile file = MemoryMappedFile.OpenExisting("RenroRelInitErrMsg" + Process.GetCurrentProcess().Id.ToString(), MemoryMappedFileRights.ReadWrite);
            MemoryMappedViewAccessor accessor = file.CreateViewAccessor();
            ErrorMessageSharedMem errorMsg = default(ErrorMessageSharedMem);
            accessor.Read<ErrorMessageSharedMem>(0, out errorMsg);
            this.sErrorMsg = new String(errorMsg.caErrorMessage);
        }

        private void PlayRangeErrorOccurred()
        {
            this.ErrorShutdown();
        }

        /// <summary>
        /// Only drops the references; nothing is disposed here.
        /// </summary>
        private void CloseAllEventHandles()
        {
            this.hVCAudioInit = null;
            this.hVCInitDone = null;
            this.hVCSentBlock = null;
            this.hVCDoneBlock = null;
            this.hVCAudioStop = null;
            this.hVCStopFinal = null;
            this.hVCFinallyStopped = null;
            this.hVCAudioShutdown = null;
        }

        /// <summary>
        /// Does nothing when no monitor thread exists. Nulling audioThread after the join lets a
        /// thread that outlived it exit on its next 100 ms wake.
        /// </summary>
        private void StopVCAudioMsgCheckThread()
        {
            if (this.audioThread != null)
            {
                this._bStopThreadASAP = true;
                // The thread has 2 seconds to exit on its own flag. One still waiting on LockingVar
                // ends on the flag, or on no longer being audioThread, once it gets the lock.
                this.audioThread.Join(2000);
                this.audioThread = null;
            }
         }

        /// <summary>
        /// Stops song-to-wave capture under the lock; playback state is left unchanged.
        /// </summary>
        public void EndOfSongNotify()
        {
            lock(LockingVar)
            {
                if(loopbackRecorder._isRecording)
                {
                    loopbackRecorder.StopRecording();
                }
            }
        }

        /// <summary>
        /// Runs on the monitor thread when the helper auto-stops. Only the final stop step is done
        /// here: StopFinal is set, FinallyStopped is awaited for 2 seconds and a timeout is
        /// recorded as an error. Loopback capture is stopped whether or not a play was running.
        /// </summary>
        private void AutoStopMusicCallback()
        {
            lock(LockingVar)
            {
                if (this._bMusicPlaying == true)
                {
                    this.hVCStopFinal.Set();
                    if (this.hVCFinallyStopped.WaitOne(2000) == false)
                    {
                        this.sErrorMsg = "VCFinallyStopped wait failed!";
                    }
                    this._bMusicPlaying = false;
                    this.StopWaveRecorder();
                }
                if (loopbackRecorder._isRecording)
                {
                    loopbackRecorder.StopRecording();
                }
            }
        }
    };
                
};
