/*
 * Holds analysis results: per-segment frequency readings, an error code and, for note conversion,
 * the list of detected notes. WaveToNotesResult extends the frequency result with that note list,
 * and the constructors zero the fields they set.
 */
using System;
using System.Collections.Generic;


namespace WaveToNoteResult
{
  public class FrequencyAnalysisSegment
  {
    public Double dFrequency;
    public Double dConfidence;
    public UInt32 uSampledSize;
    public bool bVolumeHighEnough;
    public bool bWaveletMethod;
    public UInt16 usAverageVolumeLevel;
    public Double dMIDIPitch;

    /// <summary>
    /// bWaveletMethod is not set here and keeps the C# default of false.
    /// </summary>
    public FrequencyAnalysisSegment()
    {
      dFrequency = 0.0;
      dConfidence = 0.0;
      uSampledSize = 0;
      bVolumeHighEnough = false;
      usAverageVolumeLevel = 0;
      dMIDIPitch = 0;
    }
  };

  public class WaveToFrequenciesResult
  {
    public enum WTFError
    {
      WTF_OK = 0,
      WTF_BUFFER_TOO_SMALL = 1,
      WTF_VOLUME_UNDER_MIN = 2
    };

    public enum WTNConvertError
    {
      CONVERT_OK = 0,
      CONVERT_BAD_WAV_FILE = 1,
      CONVERT_IS_NOT_16_BIT = 2,
      CONVERT_IS_STEREO = 3,
      CONVERT_OUT_OF_MEMORY = 4,
      CONVERT_VOLUME_TOO_LOW = 5
    };
    public WTNConvertError _eError;
    public UInt32 _uUnusedSamplesAtEnd;
    public UInt32 _uSamplesPerSecond;
    /// <summary>
    /// Left null by the constructor until a caller assigns a list; the same holds for _aWMNotes.
    /// </summary>
    public List<FrequencyAnalysisSegment> _aFreqAnalysisSegments;

    public WaveToFrequenciesResult()
    {
      _uUnusedSamplesAtEnd = 0;
      _uSamplesPerSecond = 0;
      _eError = WTNConvertError.CONVERT_OK;
    }
  };

  public class WMNote
  {
    /// <summary>
    /// Time and duration are kept in microseconds, while pitch and volume each fit in one byte.
    /// </summary>
    public UInt32 uMicrosecondsAtTime;
    public Byte ucPitch;
    public Byte ucVolume;
    public UInt32 uMicrosecondDuration;
    public UInt32 uCorrectFreqDuration;
    public UInt32 uFirstFreqSegPos;
    public UInt32 uLastFreqSegPos;
    public Double dMiddleOctAvePitch;
    public Double dAveMIDIPitch;

    public WMNote()
    {
      uMicrosecondsAtTime = 0;
      ucPitch = 0;
      ucVolume = 0;
      uMicrosecondDuration = 0;
      uCorrectFreqDuration = 0;
      uFirstFreqSegPos = 0;
      uLastFreqSegPos = 0;
      dAveMIDIPitch = 0;
      dMiddleOctAvePitch = 0;
    }

  };

  public class WaveToNotesResult : WaveToFrequenciesResult
  {
    public List<WMNote> _aWMNotes;
  }
}
