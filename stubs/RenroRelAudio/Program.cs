// Stand-in for the RenroRelAudio helper program, which is not part of this code. It is written from
// the calls VCAudioPlayer makes (its named events and shared memory), not from the original, and
// does the helper's work through NAudio: it plays each block's MIDI image on the chosen MIDI
// output, starts the wave cue files at their times, reports the play position, and records the
// MIDI input.
//
// P is the program's process id (argv[0]), N the play counter of one block.
// Created here: IsRunningP, SentBlockP, ShutdownP, TimeNotifyP, MRReceiveMsgP (events);
// RenroRelInitErrMsgP, MMTimeNotifyStructP, RecordInfoSharedMemP (maps); per block StopP_N,
// StopFinalP_N, AutoStopP_N (events), MRDataP_N and, on a failed block, RenroRelErrorMsgP_N (maps).
// Created or opened: InitializeP, InitDoneP (whichever side comes first makes them).
// Opened: InitParamsSharedMemP, PlayInfoSharedMemP, PlayInfoSharedMemDataP_N, PlayNotifyMemN,
// PlayWavesDataN (maps); DoneProcessingBlockP_N, MRTransferDoneP_N, FinallyStoppedP_N (events).

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using NAudio.Midi;
using NAudio.Wave;
using RenroRel.MCommand;

namespace RenroRelAudio
{
    static class Program
    {
        [DllImport("winmm.dll")]
        private static extern uint timeBeginPeriod(uint uPeriod);

        public static string sPid;
        public static EventWaitHandle hTimeNotify;
        public static MemoryMappedViewAccessor timeNotifyAccessor;
        public static MemoryMappedViewAccessor recordInfoAccessor;
        // The take, in MRData's record format, while a block records MIDI; otherwise null.
        public static MemoryStream recordData = null;
        public static readonly object recordLock = new object();
        private static readonly object midiLock = new object();
        private static MidiOut midiOut = null;
        private static MidiIn midiIn = null;
        private static bool bEchoMIDI = false;
        private static EventWaitHandle hRunning, hInit, hInitDone, hSentBlock, hShutdown, hMRReceive;
        private static MemoryMappedFile initErrFile, timeNotifyFile, recordInfoFile;

        static void Main(string[] args)
        {
            sPid = args[0];
            Process master = Process.GetProcessById(int.Parse(sPid));
            timeBeginPeriod(1);

            hRunning = Create("RenroRelAudioIsRunning" + sPid);
            hInit = Create("RenroRelAudioInitialize" + sPid);
            hInitDone = Create("RenroRelAudioInitDone" + sPid);
            hSentBlock = Create("RenroRelAudioSentBlock" + sPid);
            hShutdown = Create("RenroRelAudioShutdown" + sPid);
            hTimeNotify = Create("RenroRelAudioTimeNotify" + sPid);
            hMRReceive = Create("MRReceiveMsg" + sPid);
            // Rewritten on every init: empty, or why the MIDI output failed to open.
            initErrFile = MemoryMappedFile.CreateOrOpen("RenroRelInitErrMsg" + sPid, Marshal.SizeOf(typeof(ErrorMessageSharedMem)));
            timeNotifyFile = MemoryMappedFile.CreateOrOpen("MMTimeNotifyStruct" + sPid, Marshal.SizeOf(typeof(TimeNotifyStruct)));
            timeNotifyAccessor = timeNotifyFile.CreateViewAccessor();
            recordInfoFile = MemoryMappedFile.CreateOrOpen("RecordInfoSharedMem" + sPid, Marshal.SizeOf(typeof(RecordInfoSharedMem)));
            recordInfoAccessor = recordInfoFile.CreateViewAccessor();

            PlayBlock play = null;
            while (true)
            {
                List<WaitHandle> handles = new List<WaitHandle> { hShutdown, hInit, hSentBlock };
                if (play != null)
                {
                    handles.Add(play.hStop);
                    handles.Add(play.hStopFinal);
                }
                int i = WaitHandle.WaitAny(handles.ToArray(), 1000);
                // The program may end without a shutdown; then so does the helper.
                if (i == 0 || (i == WaitHandle.WaitTimeout && master.HasExited))
                    break;
                if (i == 1)
                {
                    Initialize();
                    hInitDone.Set();
                }
                else if (i == 2)
                {
                    if (play != null)
                        play.Final();
                    // The program drops the block's maps if it waited in vain; the block is then lost.
                    try
                    {
                        play = new PlayBlock();
                    }
                    catch (Exception)
                    {
                        play = null;
                    }
                }
                else if (i == 3)
                {
                    play.Stop();
                }
                else if (i == 4)
                {
                    play.Final();
                    play = null;
                }
            }
            if (play != null)
                play.Halt();
            if (midiIn != null)
                midiIn.Dispose();
            lock (midiLock)
            {
                if (midiOut != null)
                    midiOut.Dispose();
            }
        }

        public static EventWaitHandle Create(string sName)
        {
            return new EventWaitHandle(false, EventResetMode.AutoReset, sName);
        }

        /// <summary>
        /// Rereads InitParams and reopens the MIDI devices. The output number is one-based (the
        /// program's default 1 is the first device); an input of -1 is the first device. A device
        /// that is missing or fails to open is left out; an output that fails to open is reported
        /// in the init error block, which is emptied otherwise.
        /// </summary>
        private static void Initialize()
        {
            InitParamsSharedMem initParams;
            using (MemoryMappedFile file = MemoryMappedFile.CreateOrOpen("InitParamsSharedMem" + sPid, Marshal.SizeOf(typeof(InitParamsSharedMem))))
            using (MemoryMappedViewAccessor accessor = file.CreateViewAccessor())
                accessor.Read(0, out initParams);

            // The input is closed outside midiLock: its callback may be waiting on that lock to echo.
            if (midiIn != null)
                midiIn.Dispose();
            midiIn = null;
            bEchoMIDI = (initParams._bEchoMIDI != 0);
            string sError = "";
            lock (midiLock)
            {
                if (midiOut != null)
                    midiOut.Dispose();
                midiOut = null;
                int iOut = initParams._iMIDIOutputDevice - 1;
                if (iOut < 0 || iOut >= MidiOut.NumberOfDevices)
                    iOut = 0;
                try
                {
                    if (MidiOut.NumberOfDevices > 0)
                        midiOut = new MidiOut(iOut);
                }
                catch (NAudio.MmException ex)
                {
                    sError = ex.Message;
                }
            }
            WriteError(initErrFile, sError);
            int iIn = Math.Max(initParams._iMIDIInputDevice, 0);
            try
            {
                if (initParams._bInitMIDIRecord != 0 && iIn < MidiIn.NumberOfDevices)
                {
                    midiIn = new MidiIn(iIn);
                    midiIn.MessageReceived += OnMidiIn;
                    midiIn.Start();
                }
            }
            catch (NAudio.MmException)
            {
                midiIn = null;
            }
        }

        /// <summary>Writes a message, cut to 255 characters, into an error block.</summary>
        public static unsafe void WriteError(MemoryMappedFile file, string sMsg)
        {
            ErrorMessageSharedMem errorMsg = default(ErrorMessageSharedMem);
            for (int i = 0; i < sMsg.Length && i < 255; i++)
                errorMsg.caErrorMessage[i] = sMsg[i];
            using (MemoryMappedViewAccessor accessor = file.CreateViewAccessor())
                accessor.Write(0, ref errorMsg);
        }

        public static void Send(int iMsg)
        {
            lock (midiLock)
            {
                if (midiOut != null)
                    midiOut.Send(iMsg);
            }
        }

        public static void SendSysex(byte[] msg)
        {
            lock (midiLock)
            {
                if (midiOut != null)
                    midiOut.SendBuffer(msg);
            }
        }

        /// <summary>All notes off on every channel.</summary>
        public static void Reset()
        {
            lock (midiLock)
            {
                if (midiOut != null)
                    midiOut.Reset();
            }
        }

        /// <summary>The record clock, in 100 ns units.</summary>
        public static ulong Now100ns()
        {
            return (ulong)(Stopwatch.GetTimestamp() * (10000000.0 / Stopwatch.Frequency));
        }

        /// <summary>
        /// Echoes channel messages when asked and, while a block records, appends each one as an
        /// MRData record: UInt64 time, UInt32 channel 1-16, UInt32 length, then the message with the
        /// channel taken out of its status byte.
        /// </summary>
        private static void OnMidiIn(object sender, MidiInMessageEventArgs e)
        {
            int iStatus = e.RawMessage & 0xFF;
            if (iStatus < 0x80 || iStatus >= 0xF0)
                return;
            // A failing echo must not end the helper from the device's callback.
            try
            {
                if (bEchoMIDI)
                    Send(e.RawMessage);
            }
            catch (Exception)
            {
            }
            lock (recordLock)
            {
                if (recordData == null)
                    return;
                int iType = iStatus & 0xF0;
                uint uLen = (iType == 0xC0 || iType == 0xD0) ? 2u : 3u;
                BinaryWriter writer = new BinaryWriter(recordData);
                writer.Write(Now100ns());
                writer.Write((uint)((iStatus & 0x0F) + 1));
                writer.Write(uLen);
                writer.Write((byte)iType);
                writer.Write((byte)(e.RawMessage >> 8));
                if (uLen == 3)
                    writer.Write((byte)(e.RawMessage >> 16));
            }
            hMRReceive.Set();
        }
    }

    /// <summary>
    /// One play block: everything the program put in shared memory for play N, laid out as timed
    /// actions in milliseconds from the play start and run by one thread.
    /// </summary>
    class PlayBlock
    {
        public EventWaitHandle hStop, hStopFinal;
        private EventWaitHandle hAutoStop, hMRTransferDone;
        private string sSuffix;
        private bool bRecordMIDI;
        private ulong ulStartTime;
        private List<Tuple<double, Action>> items = new List<Tuple<double, Action>>();
        private List<WaveOutEvent> waveOuts = new List<WaveOutEvent>();
        private List<AudioFileReader> waveReaders = new List<AudioFileReader>();
        private ManualResetEvent hHalt = new ManualResetEvent(false);
        private volatile bool bHalted = false;
        private Thread thread = null;
        private MemoryMappedFile errorFile = null, mrDataFile = null;

        public PlayBlock()
        {
            PlayInfoSharedMem playInfo;
            using (MemoryMappedFile file = MemoryMappedFile.OpenExisting("PlayInfoSharedMem" + Program.sPid))
            using (MemoryMappedViewAccessor accessor = file.CreateViewAccessor())
                accessor.Read(0, out playInfo);
            sSuffix = Program.sPid + "_" + playInfo.playIter.ToString();
            bRecordMIDI = (playInfo.recordMIDI != 0);
            // These must exist before DoneProcessingBlock is set: the program opens them then.
            hStop = Program.Create("RenroRelAudioStop" + sSuffix);
            hStopFinal = Program.Create("RenroRelAudioStopFinal" + sSuffix);
            hAutoStop = Program.Create("RenroRelAudioAutoStop" + sSuffix);
            hMRTransferDone = Program.Create("MRTransferDone" + sSuffix);
            using (EventWaitHandle hDone = Program.Create("RenroRelAudioDoneProcessingBlock" + sSuffix))
            {
                try
                {
                    Load(playInfo);
                    Start();
                }
                catch (Exception ex)
                {
                    WriteError(ex.Message);
                }
                hDone.Set();
            }
        }

        private void Load(PlayInfoSharedMem playInfo)
        {
            string sIter = playInfo.playIter.ToString();
            double dEndMs = playInfo.stopPlayTime / 10.0;

            byte[] image = new byte[playInfo.sizeOfAssociatedData];
            using (MemoryMappedFile file = MemoryMappedFile.OpenExisting("PlayInfoSharedMemData" + sSuffix))
            using (MemoryMappedViewAccessor accessor = file.CreateViewAccessor())
                accessor.ReadArray(0, image, 0, image.Length);
            AddMIDIEvents(new MidiFile(new MemoryStream(image), false));

            // Song ticks to report, then their times in 0.1 ms.
            int n = playInfo.numNotifications;
            if (n > 0)
            {
                int[] aTicks = new int[n];
                int[] aTimes = new int[n];
                using (MemoryMappedFile file = MemoryMappedFile.OpenExisting("PlayNotifyMem" + sIter))
                using (MemoryMappedViewAccessor accessor = file.CreateViewAccessor())
                {
                    accessor.ReadArray(0, aTicks, 0, n);
                    accessor.ReadArray(4 * n, aTimes, 0, n);
                }
                for (int k = 0; k < n; k++)
                {
                    uint uTick = (uint)aTicks[k];
                    items.Add(Tuple.Create(aTimes[k] / 10.0, (Action)(() => Notify(uTick))));
                }
                dEndMs = Math.Max(dEndMs, aTimes[n - 1] / 10.0);
            }

            // 4096-byte slots: float play time in seconds at 0, Int32 repeats at 8, ASCII path at 12.
            if (playInfo.numWaveFiles > 0)
            {
                using (MemoryMappedFile file = MemoryMappedFile.OpenExisting("PlayWavesData" + sIter))
                using (MemoryMappedViewAccessor accessor = file.CreateViewAccessor())
                {
                    for (int i = 0; i < playInfo.numWaveFiles; i++)
                    {
                        float fTime = accessor.ReadSingle(i * 4096);
                        int iReps = Math.Max(accessor.ReadInt32(i * 4096 + 8), 1);
                        byte[] name = new byte[4096 - 12];
                        accessor.ReadArray(i * 4096 + 12, name, 0, name.Length);
                        int iLen = Array.IndexOf(name, (byte)0);
                        // A cue file that is missing or busy (the take being recorded) is left out.
                        AudioFileReader reader;
                        try
                        {
                            reader = new AudioFileReader(Encoding.ASCII.GetString(name, 0, iLen < 0 ? name.Length : iLen));
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                        WaveOutEvent waveOut = new WaveOutEvent();
                        waveOut.Init(reader);
                        int iLeft = iReps;
                        waveOut.PlaybackStopped += (s, e) =>
                        {
                            if (--iLeft > 0 && !bHalted)
                            {
                                reader.Position = 0;
                                waveOut.Play();
                            }
                        };
                        waveReaders.Add(reader);
                        waveOuts.Add(waveOut);
                        items.Add(Tuple.Create(fTime * 1000.0, (Action)(() => waveOut.Play())));
                        dEndMs = Math.Max(dEndMs, fTime * 1000.0 + iReps * reader.TotalTime.TotalMilliseconds);
                    }
                }
            }

            // While MIDI or a wave is recorded (stopPlayTime 0) the play runs until the user stops
            // it, so the take is handed over; an auto-stop would end it without a transfer.
            if (playInfo.stopPlayTime != 0)
                items.Add(Tuple.Create(dEndMs, (Action)(() => hAutoStop.Set())));
        }

        /// <summary>
        /// Times every event of every track through the tempo map. At one tick note-offs go first.
        /// </summary>
        private void AddMIDIEvents(MidiFile midiFile)
        {
            List<MidiEvent> all = new List<MidiEvent>();
            for (int t = 0; t < midiFile.Tracks; t++)
                all.AddRange(midiFile.Events[t]);
            double dMs = 0.0;
            long lLastTick = 0;
            double dTempo = 500000.0;
            foreach (MidiEvent midiEvent in all.OrderBy(e => e.AbsoluteTime).ThenBy(e => MidiEvent.IsNoteOn(e) ? 1 : 0))
            {
                dMs += (midiEvent.AbsoluteTime - lLastTick) * dTempo / midiFile.DeltaTicksPerQuarterNote / 1000.0;
                lLastTick = midiEvent.AbsoluteTime;
                if (midiEvent is TempoEvent)
                {
                    dTempo = ((TempoEvent)midiEvent).MicrosecondsPerQuarterNote;
                }
                else if (midiEvent is SysexEvent)
                {
                    byte[] msg = SysexBytes(midiEvent);
                    items.Add(Tuple.Create(dMs, (Action)(() => Program.SendSysex(msg))));
                }
                else if (!(midiEvent is MetaEvent))
                {
                    int iMsg = midiEvent.GetAsShortMessage();
                    items.Add(Tuple.Create(dMs, (Action)(() => Program.Send(iMsg))));
                }
            }
        }

        /// <summary>
        /// NAudio 1.10 keeps a SysEx event's bytes private and reads them up to the F7, length
        /// included. Exported at its own time it gives 00 F0 length data F7; the message is F0 data
        /// F7.
        /// </summary>
        private static byte[] SysexBytes(MidiEvent midiEvent)
        {
            MemoryStream stream = new MemoryStream();
            long lTime = midiEvent.AbsoluteTime;
            midiEvent.Export(ref lTime, new BinaryWriter(stream));
            byte[] exported = stream.ToArray();
            int i = 2;
            while ((exported[i] & 0x80) != 0)
                i++;
            return new byte[] { 0xF0 }.Concat(exported.Skip(i + 1)).ToArray();
        }

        private void Notify(uint uTick)
        {
            TimeNotifyStruct timeStruct;
            timeStruct._uTickTime = uTick;
            Program.timeNotifyAccessor.Write(0, ref timeStruct);
            Program.hTimeNotify.Set();
        }

        private void Start()
        {
            List<Tuple<double, Action>> timeline = items.OrderBy(t => t.Item1).ToList();
            ulStartTime = Program.Now100ns();
            if (bRecordMIDI)
            {
                lock (Program.recordLock)
                    Program.recordData = new MemoryStream();
            }
            thread = new Thread(() =>
            {
                Stopwatch clock = Stopwatch.StartNew();
                foreach (Tuple<double, Action> item in timeline)
                {
                    if (hHalt.WaitOne(Math.Max(0, (int)(item.Item1 - clock.Elapsed.TotalMilliseconds))))
                        return;
                    // A failing device skips the action; the play goes on.
                    try
                    {
                        item.Item2();
                    }
                    catch (Exception)
                    {
                    }
                }
            });
            thread.Start();
        }

        public void Halt()
        {
            if (bHalted)
                return;
            bHalted = true;
            hHalt.Set();
            if (thread != null)
                thread.Join();
            Program.Reset();
            foreach (WaveOutEvent waveOut in waveOuts)
                waveOut.Dispose();
            foreach (AudioFileReader reader in waveReaders)
                reader.Dispose();
        }

        /// <summary>
        /// The user's stop. A MIDI take is handed over as RecordInfo and MRData before
        /// MRTransferDone is set; a repeated stop hands over an empty take.
        /// </summary>
        public void Stop()
        {
            Halt();
            if (!bRecordMIDI)
                return;
            byte[] take;
            lock (Program.recordLock)
            {
                take = (Program.recordData == null) ? new byte[0] : Program.recordData.ToArray();
                Program.recordData = null;
            }
            RecordInfoSharedMem recordInfo;
            recordInfo.uNumBytes = (uint)take.Length;
            recordInfo.startingTime = ulStartTime;
            Program.recordInfoAccessor.Write(0, ref recordInfo);
            if (take.Length > 0)
            {
                mrDataFile = MemoryMappedFile.CreateNew("MRData" + sSuffix, take.Length);
                using (MemoryMappedViewAccessor accessor = mrDataFile.CreateViewAccessor())
                    accessor.WriteArray(0, take, 0, take.Length);
            }
            hMRTransferDone.Set();
        }

        /// <summary>The final stop, after a user stop or an auto-stop.</summary>
        public void Final()
        {
            Halt();
            if (bRecordMIDI)
            {
                lock (Program.recordLock)
                    Program.recordData = null;
            }
            using (EventWaitHandle hFinallyStopped = Program.Create("RenroRelAudioFinallyStopped" + sSuffix))
                hFinallyStopped.Set();
            if (mrDataFile != null)
                mrDataFile.Dispose();
            if (errorFile != null)
                errorFile.Dispose();
            hStop.Dispose();
            hStopFinal.Dispose();
            hAutoStop.Dispose();
            hMRTransferDone.Dispose();
        }

        private void WriteError(string sMsg)
        {
            errorFile = MemoryMappedFile.CreateOrOpen("RenroRelErrorMsg" + sSuffix, Marshal.SizeOf(typeof(ErrorMessageSharedMem)));
            Program.WriteError(errorFile, sMsg);
        }
    }
}
