using System;
using RenroRel.MSong;

namespace RenroRel.MCommand
{
    /// <summary>
    /// A pending recorded note-on. A struct, so a new RecordNoteOn[16,128] holds zeroed entries:
    /// velocity 0 means nothing is pending.
    /// </summary>
    public struct RecordNoteOn
    {
        public MidiTime oAtTime;
        public byte ucVelocity;
    };
}
