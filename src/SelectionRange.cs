/*
 * Holds a selection as start and end times, both 0 at first; only SetEndTime keeps the end from
 * falling before the start.
 */
using RenroRel.MSong;

namespace RenroRel
{
    public class SelectionRange
    {
        // these are per midi start and end time in ticks
        public MidiTime oStartTime = new MidiTime(0);
        public MidiTime oEndTime = new MidiTime(0);

        public void SetStartTime(MidiTime oPStartTime)
        {
            oStartTime = oPStartTime;
        }

        /// <summary>
        /// With start 500 and end 300, the end becomes 500. Set the start first, since SetStartTime
        /// leaves the end as it is.
        /// </summary>
        public void SetEndTime(MidiTime oPEndTime)
        {
            oEndTime = oPEndTime;
            if (oEndTime < oStartTime)
            {
                oEndTime = oStartTime;
            }
        }

        public MidiTime GetStartTime()
        {
            return oStartTime;
        }

        public MidiTime GetEndTime()
        {
            return oEndTime;
        }
    }
}
