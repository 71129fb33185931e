using System;

namespace RenroRel.Writer
{
    /// <summary>
    /// A note-off that MIDIToMemoryWriter has queued after writing its note-on. The duration is the
    /// number of ticks still to wait; the writer counts it down as it writes later events.
    /// </summary>
    public class WaitingNoteOff
    {
        int iDuration;
        byte ucChannel;
        byte ucPitch;
        byte ucNoteOffVelocity;

        public WaitingNoteOff(int iDurationTicks, byte ucPChannel, byte ucPPitch, byte ucPNoteOffVelocity)
        {
            iDuration = iDurationTicks;
            ucChannel = ucPChannel;
            ucPitch = ucPPitch;
            ucNoteOffVelocity = ucPNoteOffVelocity;
        }

        public int Duration() { return iDuration; }
        public void SetDuration(int iPDuration) { iDuration = iPDuration; }
        public byte Channel() { return ucChannel; }
        public byte Pitch() { return ucPitch; }
        public byte NoteOffVelocity() { return ucNoteOffVelocity; }
    }
}
