/*
 * Holds a metronome's settings as public fields, which the constructor fills with defaults: 384
 * ticks per beat, no count-in beats, and pitch 42 on channel 9 at volume 64.
 */
namespace RenroRel
{
    public class MetronomeInfo
    {
        public int iTicksPerBeat;
        public int iNumCountInBeats;

        public byte iMetronomeChannel;
        public byte iMetronomeInstrument;
        public byte iMetronomePitch;
        public byte iMetronomeVolume;
        public int iMetronomeDuration; // in ticks
        
        public MetronomeInfo()
        {
            iTicksPerBeat = 384;
            iNumCountInBeats = 0;

            iMetronomeChannel = 9;
            iMetronomeInstrument = 0;
            iMetronomePitch = 42; // Closed hihat
            iMetronomeVolume = 64;
            // 196 ticks is just over half of the default 384-tick beat.
            iMetronomeDuration = 196;
        }
    }
}
