using System;
using System.Runtime.InteropServices;

namespace RenroRel.MCommand
{
    // Blocks that VCAudioPlayer and the RenroRelAudio helper pass through named shared memory.
    // Both sides compile this one file, so the layouts always agree. Flags are Int32 (0/1) rather
    // than bool, because the maps are sized with Marshal.SizeOf. This file must use nothing
    // outside System, because the helper compiles it on its own.

    /// <summary>
    /// Mapped as "PlayInfoSharedMem" + process id, one block per play. The MIDI image follows in
    /// "PlayInfoSharedMemData" + process id + "_" + playIter, sizeOfAssociatedData bytes long.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PlayInfoSharedMem
    {
        public enum PlayInfoType
        {
            PLAYINFO_PLAY_MIDI = 0
        };

        public PlayInfoType playInfoType;
        public float playAtTime;
        public Int32 numWaveFiles;
        public UInt32 sizeofStruct;
        public UInt32 sizeOfAssociatedData;
        public UInt32 playIter;
        public Int32 numNotifications;
        public Int32 recordMIDI;
        public Int32 recordWave;
        // In 0.1 ms from the play start; 0 means none.
        public UInt32 stopPlayTime;
    };

    /// <summary>
    /// Written by the helper as "RecordInfoSharedMem" + process id before it sets MRTransferDone.
    /// startingTime is the play start (count-in included) in 100 ns units, on the same clock as the
    /// record times in MRData.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RecordInfoSharedMem
    {
        public UInt32 uNumBytes;
        public UInt64 startingTime;
    };

    /// <summary>
    /// Mapped as "InitParamsSharedMem" + process id and reread by the helper on every Initialize.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct InitParamsSharedMem
    {
        public UInt32 uSizeofStruct;
        public Int32 _iMasterProcessID;
        public Int32 _iMIDIOutputDevice;
        public UInt32 _uMIDIOutputLatency;
        public Int32 _bInitMIDIRecord;
        public UInt32 _uMIDIRecordingLatency;
        public Int32 _bEchoMIDI;
        public Int32 _iMIDIInputDevice;
        public Int32 _iMIDIEchoDevice;
        public Int32 _bInitWaveRecord;
        public Int32 _iRecordWaveDevice;
    };

    /// <summary>
    /// UTF-16, NUL-terminated. An empty string means no error.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct ErrorMessageSharedMem
    {
        public fixed char caErrorMessage[256];
    };

    /// <summary>
    /// Written by the helper as "MMTimeNotifyStruct" + process id before it sets TimeNotify.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TimeNotifyStruct
    {
        public UInt32 _uTickTime;
    };
}
