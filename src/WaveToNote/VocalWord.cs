/*
 * Holds the start and end of one vocal word, both in microseconds.
 */
using System;

namespace WaveToNote
{
  public class VocalWord
  {
    public UInt32 startMicroseconds;
    public UInt32 endMicroseconds;
    public VocalWord(UInt32 start, UInt32 end)
    {
      startMicroseconds = start;
      endMicroseconds = end;
    }
  }
}
