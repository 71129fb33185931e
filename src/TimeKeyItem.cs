/*
 * Holds one row of display strings for a list: a time position, a time signature and a key
 * signature.
 */
using System.Windows;

namespace RenroRel
{
    class TimeKeyItem
    {
        public string atTime { get; set; }
        public string timeSig { get; set; }
        public string keySig { get; set; }

        public TimeKeyItem(string AtTime, string TimeSig, string KeySig)
        {
            this.atTime = AtTime;
            this.timeSig = TimeSig;
            this.keySig = KeySig;
        }
    };
}
