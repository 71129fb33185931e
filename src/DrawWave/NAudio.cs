/*
 * Holds 16-bit audio samples as short[channel, sample] arrays behind the IWaveform interface used
 * for drawing and analysis. NAStreamingWaveform grows as raw byte chunks arrive. It stores each
 * chunk as its own one-row array and finds a global sample index by walking the chunks in the
 * order they were added. NAudioStereoWaveform reads a whole WAV file through NAudio's
 * WaveFileReader, converts each supported format to 16-bit and keeps it in one array. Both map
 * seconds to sample indices by truncating time times sample rate, and both limit section queries
 * to the stored samples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NAudio.Wave;
using NAudio.Dsp;
using System.Windows.Controls;


namespace DrawWave
{
  /// <summary>
  /// Sample positions count across chunks. Chunk k starts at the sum of the lengths of chunks 0 to
  /// k-1, and totalSamples holds the sum of all of them.
  /// </summary>
  public class NAStreamingWaveform : IWaveform 
  {
    public delegate void NewWaveData();
    public int samplesPerSecond;
    public int totalSamples;
    public string fileName;
    public List<short[,]> waves = new List<Int16[,]>();
    public NewWaveData NewWaveDataFunc;
    public int numChannels;

    public NAStreamingWaveform(int numberChannels, int samplesPerSec, string waveFileName, NewWaveData waveDataFunc)
    {
      numChannels = numberChannels;
      samplesPerSecond = samplesPerSec;
      fileName = waveFileName;
      NewWaveDataFunc = waveDataFunc;
    }

    public string GetFileName()
    {
      return fileName;
    }

    public void AddStreamingChunk(byte[] chunkBytes, int chunkByteLen)
    {
      // Reads two bytes per sample in the machine's byte order, and an odd final byte is dropped,
      // so 1001 bytes give 500 samples. Each chunk is stored as channel row 0 only.
      int chunkLen = chunkByteLen / 2;
      var waveChunk = new short[1, chunkLen];
      waves.Add(waveChunk);
      for (int i = 0; i < chunkLen; ++i)
      {
        waveChunk[0, i] = BitConverter.ToInt16(chunkBytes, i * 2);
      }
      totalSamples += chunkLen;
    }

    public int NumChannels()
    {
      return numChannels;
    }

    public double SecondsLength 
    {
      // Derived from totalSamples, so it grows as chunks are added.
      get { return ((double)totalSamples) / samplesPerSecond; }
    }

    public int TimeToIndex(double dTime)
    {
      // Truncates toward zero. For example, 1.5 s at 44100 samples per second gives 66150.
      return (int) (dTime * samplesPerSecond);
    }

    /// <summary>
    /// Walks the chunks from the first, adding each length to chunkStartSample until the index
    /// falls inside one. It then rewrites sampleIndex to the offset within that chunk and returns
    /// the chunk number. With chunks of 100 and 50 samples, index 120 returns 1 and leaves
    /// sampleIndex at 20. An index at or past totalSamples returns -1 and leaves sampleIndex
    /// unchanged. The channel argument is not used.
    /// </summary>
    public int SampleChunk(int channel, ref int sampleIndex)
    {
      int chunkIndex = 0;
      int chunkStartSample = 0;
      while (chunkIndex < waves.Count)
      {
        var nextSamples = waves[chunkIndex].GetLength(1);
        if (sampleIndex < chunkStartSample + nextSamples)
        {
          sampleIndex = sampleIndex - chunkStartSample;
          return chunkIndex;
        }
        chunkStartSample += nextSamples;
        chunkIndex++;
      }
      return -1;
    }

    public short SampleValue(int channel, int sampleIndex)
    {
      // sampleIndex must be below totalSamples, since a chunk number of -1 makes the list lookup
      // throw.
      int chunkNum = SampleChunk(channel, ref sampleIndex);
      return waves[chunkNum][channel, sampleIndex];
    }

    public float SampleValueFloat(int channel, int sampleIndex)
    {
      int chunkNum = SampleChunk(channel, ref sampleIndex);
      return waves[chunkNum][channel, sampleIndex];
    }

    /// <summary>
    /// Averages absolute values over the inclusive range startIndex..endIndex, crossing chunk
    /// boundaries. Samples past the total count as silence, as in NAudioStereoWaveform.
    /// </summary>
    public double SectionVolumeLevel(int channel, int startIndex, int endIndex)
    {
      double dVolume = 0;
      var nSamples = endIndex - startIndex + 1;
      // Counts only samples that exist. With start 90, end 109 and 100 samples stored, left is 10
      // while nSamples stays 20.
      var left = Math.Min(endIndex, totalSamples - 1) - startIndex + 1;
      var s = startIndex;
      var chunk = SampleChunk(channel, ref s);
      while (left > 0)
      {
        dVolume += Math.Abs(waves[chunk][channel, s]);
        s++;
        // At the end of a chunk, moves to offset 0 of the next chunk so the scan continues across
        // the boundary.
        if (s >= waves[chunk].GetLength(1))
        {
          s = 0;
          chunk++;
        }
        --left;
      }
      dVolume /= nSamples;
      return dVolume;
    }

    /// <summary>
    /// Clamps the inclusive range to the last stored sample, then splits samples into a
    /// zero-or-negative group and a positive group. It tracks the overall min and max and the mean
    /// of each group. For -100, -300 and 200 it gives min -300, max 200, minAvg -200 and maxAvg
    /// 200. DrawWaveform uses min and max for the peak line and the two means for the inner band.
    /// </summary>
    public void SectionMinMaxAvg(int channel, int startIndex, int endIndex, out short min, out short max, out short minAvg, out short maxAvg)
    {
      int numLow = 0, numHigh = 0;
      double lowAccum = 0, highAccum = 0;
      min = Int16.MaxValue;
      max = Int16.MinValue;
      startIndex = Math.Min(totalSamples - 1, startIndex);
      endIndex = Math.Min(totalSamples - 1, endIndex);
      // A single sample returns that sample for all four outputs. This includes a range whose
      // start and end both clamp onto the last sample.
      if (startIndex == endIndex)
      {
        min = SampleValue(channel, startIndex);
        max = min;
        minAvg = min;
        maxAvg = min;
        return;
      }
      int sampleNum = startIndex;
      int chunkNum = SampleChunk(channel, ref sampleNum);
      for (int i = endIndex - startIndex + 1; i > 0; --i)
      {
        var sample = waves[chunkNum][channel, sampleNum];
        if (sample <= 0)
        {
          lowAccum += sample;
          numLow++;
        }
        else
        {
          highAccum += sample;
          numHigh++;
        }
        min = Math.Min(min, sample);
        max = Math.Max(max, sample);
        sampleNum++;
        if (sampleNum >= waves[chunkNum].GetLength(1))
        {
          sampleNum = 0;
          chunkNum++;
        }
      }
      // Math.Max(1, ...) keeps a group with no samples from dividing by zero, and that group's
      // mean comes out 0.
      minAvg = (short)(lowAccum / Math.Max(1, numLow));
      maxAvg = (short)(highAccum / Math.Max(1, numHigh));
    }

    public bool SaveWaveFile(string outFileName)
    {
      return true;
    }

  }
  
  /// <summary>
  /// Keeps an entire WAV file in one short[channels, samples] array, as filled by
  /// LoadWaveFileToArray: one row for mono, two for stereo.
  /// </summary>
  public class NAudioStereoWaveform : IWaveform
  {
    public Int16[,] waveArray;
    public int samplesPerSecond;
    public string fileName;

    /// <summary>
    /// Leaves waveArray null, so NumChannels, SecondsLength and the sample methods throw until
    /// LoadWaveFile succeeds.
    /// </summary>
    public NAudioStereoWaveform()
    {

    }

    public string GetFileName()
    {
      return fileName;
    }

    public int NumChannels()
    {
      return waveArray.GetLength(0);
    }

    public NAudioStereoWaveform(string waveFileName)
    {
      LoadWaveFile(waveFileName);
    }

    public double SecondsLength
    {
      get { return ((double) waveArray.GetLength(1)) / samplesPerSecond; }
    }

    public int TimeToIndex(double dTime)
    {
      return (int)(dTime * samplesPerSecond);
    }

    public short SampleValue(int channel, int sampleIndex)
    {
      return waveArray[channel, sampleIndex];
    }

    public float SampleValueFloat(int channel, int sampleIndex)
    {
      return waveArray[channel, sampleIndex];
    }

    public double SectionVolumeLevel(int channel, int startIndex, int endIndex)
    {
      double dVolume = 0;
      // Stops at the array end, but the divisor below still uses the full requested count.
      for (int i = startIndex; i <= endIndex && i < waveArray.GetLength(1); ++i)
      {
        dVolume += Math.Abs(waveArray[channel, i]);
      }
      dVolume /= (endIndex - startIndex + 1);
      return dVolume;
    }

    public void SectionMinMaxAvg(int channel, int startIndex, int endIndex, out short min, out short max, out short minAvg, out short maxAvg)
    {
      int numLow = 0, numHigh = 0;
      double lowAccum = 0, highAccum = 0;
      min = Int16.MaxValue;
      max = Int16.MinValue;
      // Uses the same clamping and grouping as the streaming version, reading the array directly.
      startIndex = Math.Min(waveArray.GetLength(1) - 1, startIndex);
      endIndex = Math.Min(waveArray.GetLength(1) - 1, endIndex);
      if (startIndex == endIndex)
      {
        min = waveArray[channel, startIndex];
        max = waveArray[channel, startIndex];
        minAvg = min;
        maxAvg = max;
        return;
      }
      for (int i = startIndex; i <= endIndex; ++i)
      {
        if (waveArray[channel, i] <= 0)
        {
          lowAccum += waveArray[channel, i];
          numLow++;
        } else
        {
          highAccum += waveArray[channel, i];
          numHigh++;
        }
        min = Math.Min(min, waveArray[channel, i]);
        max = Math.Max(max, waveArray[channel, i]);
      }
      minAvg = (short) (lowAccum / Math.Max(1, numLow));
      maxAvg = (short)(highAccum / Math.Max(1, numHigh));
    }

    /// <summary>
    /// Loads the input through LoadWaveFile, then writes it back as 16-bit PCM at the same rate and
    /// channel count. It writes one frame at a time, so channels come out interleaved. A load
    /// failure leaves waveArray null, so the GetLength call throws and, like any exception here,
    /// turns into a false return.
    /// </summary>
    public static bool ConvertWaveFileTo16Bit(string inputFileName, string outputFileName)
    {
      try
      {
        var fromWaveForPitch = new NAudioStereoWaveform(inputFileName);
        var waveFormat = new WaveFormat(fromWaveForPitch.samplesPerSecond, 16, fromWaveForPitch.waveArray.GetLength(0));
        WaveFileWriter writer = new WaveFileWriter(outputFileName, waveFormat);
        for (int sampleIter = 0; sampleIter < fromWaveForPitch.waveArray.GetLength(1); ++sampleIter)
        {
          for (int channelIter = 0; channelIter < fromWaveForPitch.waveArray.GetLength(0); ++channelIter)
          {
            // GetBytes on a short yields exactly two bytes in machine byte order.
            writer.Write(BitConverter.GetBytes(fromWaveForPitch.waveArray[channelIter, sampleIter]), 0, 2);
          }
        }
        writer.Close();
        return true;
      }
      catch (Exception)
      {
        return false;
      }

    }

    public bool LoadWaveFile(string waveFileName)
    {
      // Both out arguments write straight into the fields. A failed load therefore nulls waveArray
      // and drops any earlier data, while fileName keeps its old value.
      if (LoadWaveFileToArray(waveFileName, out waveArray, out samplesPerSecond))
      {
        fileName = waveFileName;
        return true;
      }
      else
      {
        return false;
      }
    }

    /// <summary>
    /// Reads the whole data chunk into memory and converts it to 16-bit. Mono and stereo are
    /// accepted with IEEE float or 8, 16, 24 or 32-bit PCM, plain or extensible. Other channel
    /// counts, encodings or PCM depths return false.
    /// </summary>
    static private bool LoadWaveFileToArray(string waveFileName, out short[,] wArray, out int sampPerSec)
    {
      wArray = null;
      sampPerSec = 0;
      // The reader is disposed when the block ends, including on the early false returns.
      using (WaveFileReader wfR = new WaveFileReader(waveFileName))
      {
        // A WAVE_FORMAT_EXTENSIBLE file is read as the PCM or float format it wraps: its sub-format
        // GUID starts, 6 bytes into the extra data, with that format's tag.
        WaveFormatEncoding encoding = wfR.WaveFormat.Encoding;
        if (encoding == WaveFormatEncoding.Extensible)
          encoding = (WaveFormatEncoding)BitConverter.ToUInt16(((WaveFormatExtraData)wfR.WaveFormat).ExtraData, 6);
        if (wfR.WaveFormat.Channels == 2)
        {
          sampPerSec = wfR.WaveFormat.SampleRate;
          int nSamplesToUse = 0;
          if (encoding == WaveFormatEncoding.IeeeFloat)
          {
            // Length is the byte length of the data chunk, and the whole chunk is requested in one
            // Read.
            byte[] byteArr = new byte[wfR.Length];
            wfR.Read(byteArr, 0, (int)wfR.Length);
            nSamplesToUse = (int)wfR.Length / 4;
            // Stereo frames are interleaved, so sample iter goes to channel iter % 2 at frame iter
            // / 2. For example, iter 5 lands in channel 1, frame 2.
            wArray = new short[2, nSamplesToUse / 2];
            for (int iter = 0; iter < nSamplesToUse; ++iter)
            {
              // Float samples are scaled by 32767, so 0.5 becomes 16383 after truncation.
              wArray[iter % 2, iter / 2] = (short)(BitConverter.ToSingle(byteArr, iter * 4) * Int16.MaxValue);
            }
          }
          else if (encoding == WaveFormatEncoding.Pcm)
          {
            if (wfR.WaveFormat.BitsPerSample == 8)
            {
              byte[] byteArr = new byte[wfR.Length];
              wfR.Read(byteArr, 0, (int)wfR.Length);
              nSamplesToUse = (int)wfR.Length;
              wArray = new short[2, nSamplesToUse / 2];
              for (int iter = 0; iter < nSamplesToUse; ++iter)
              {
                // 8-bit samples are unsigned around 128: 192 becomes 16384.
                wArray[iter % 2, iter / 2] = (short)((byteArr[iter] - 128) << 8);
              }
            }
            else if (wfR.WaveFormat.BitsPerSample == 16)
            {
              byte[] byteArr = new byte[wfR.Length];
              wfR.Read(byteArr, 0, (int)wfR.Length);
              nSamplesToUse = (int)wfR.Length / 2;
              wArray = new short[2, nSamplesToUse / 2];
              for (int iter = 0; iter < nSamplesToUse; ++iter)
              {
                wArray[iter % 2, iter / 2] = BitConverter.ToInt16(byteArr, iter * 2);
              }
            }
            else if (wfR.WaveFormat.BitsPerSample == 24)
            {
              byte[] byteArr = new byte[wfR.Length];
              wfR.Read(byteArr, 0, (int)wfR.Length);
              nSamplesToUse = (int)wfR.Length / 3;
              wArray = new short[2, nSamplesToUse / 2];
              for (int iter = 0; iter < nSamplesToUse; ++iter)
              {
                // Keeps the top two of the three little-endian bytes and drops the lowest. The
                // cast to short makes a high byte of 0x80 or more negative. For example, bytes 00
                // 34 12 give 0x1234.
                wArray[iter % 2, iter / 2] = (short)((byteArr[iter * 3 + 1]) + (byteArr[iter * 3 + 2] << 8));
              }
            }
            else if (wfR.WaveFormat.BitsPerSample == 32)
            {
              byte[] byteArr = new byte[wfR.Length];
              wfR.Read(byteArr, 0, (int)wfR.Length);
              nSamplesToUse = (int)wfR.Length / 4;
              wArray = new short[2, nSamplesToUse / 2];
              for (int iter = 0; iter < nSamplesToUse; ++iter)
              {
                // Integer division by 65536 keeps the top 16 bits, rounding toward zero, so
                // 0x12340000 becomes 0x1234.
                wArray[iter % 2, iter / 2] = (short)(BitConverter.ToInt32(byteArr, iter * 4) / 65536);
              }
            }
            else
            {
              return false;
            }
          }
          else
          {
            return false;
          }
        }
        else if (wfR.WaveFormat.Channels == 1)
        {
          // Mono uses the same conversions, placing one sample per position into row 0.
          sampPerSec = wfR.WaveFormat.SampleRate;
          int nSamplesToUse = 0;
          if (encoding == WaveFormatEncoding.IeeeFloat)
          {
            byte[] byteArr = new byte[wfR.Length];
            wfR.Read(byteArr, 0, (int)wfR.Length);
            nSamplesToUse = (int)wfR.Length / 4;
            wArray = new short[1, nSamplesToUse];
            for (int iter = 0; iter < nSamplesToUse; ++iter)
            {
              wArray[0, iter] = (short)(BitConverter.ToSingle(byteArr, iter * 4) * Int16.MaxValue);
            }
          }
          else if (encoding == WaveFormatEncoding.Pcm)
          {
            if (wfR.WaveFormat.BitsPerSample == 8)
            {
              byte[] byteArr = new byte[wfR.Length];
              wfR.Read(byteArr, 0, (int)wfR.Length);
              nSamplesToUse = (int)wfR.Length;
              wArray = new short[1, nSamplesToUse];
              for (int iter = 0; iter < nSamplesToUse; ++iter)
              {
                wArray[0, iter] = (short)((byteArr[iter] - 128) << 8);
              }
            }
            else if (wfR.WaveFormat.BitsPerSample == 16)
            {
              byte[] byteArr = new byte[wfR.Length];
              wfR.Read(byteArr, 0, (int)wfR.Length);
              nSamplesToUse = (int)wfR.Length / 2;
              wArray = new short[1, nSamplesToUse];
              for (int iter = 0; iter < nSamplesToUse; ++iter)
              {
                wArray[0, iter] = BitConverter.ToInt16(byteArr, iter * 2);
              }
            }
            else if (wfR.WaveFormat.BitsPerSample == 24)
            {
              byte[] byteArr = new byte[wfR.Length];
              wfR.Read(byteArr, 0, (int)wfR.Length);
              nSamplesToUse = (int)wfR.Length / 3;
              wArray = new short[1, nSamplesToUse];
              for (int iter = 0; iter < nSamplesToUse; ++iter)
              {
                wArray[0, iter] = (short)((byteArr[iter * 3 + 1]) + (byteArr[iter * 3 + 2] << 8));
              }
            }
            else if (wfR.WaveFormat.BitsPerSample == 32)
            {
              byte[] byteArr = new byte[wfR.Length];
              wfR.Read(byteArr, 0, (int)wfR.Length);
              nSamplesToUse = (int)wfR.Length / 4;
              wArray = new short[1, nSamplesToUse];
              for (int iter = 0; iter < nSamplesToUse; ++iter)
              {
                wArray[0, iter] = (short)(BitConverter.ToInt32(byteArr, iter * 4) / 65536);
              }
            }
            else
            {
              return false;
            }
          }
          else
          {
            return false;
          }

        }
        else
        {
          return false;
        }
      }
      return true;
    }
  }
}
