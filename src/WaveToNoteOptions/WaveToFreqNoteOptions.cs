/*
 * Holds tuning settings for turning audio into frequencies and then into notes, as public fields
 * with default values. WaveToNotesOptions adds note-level settings on top of the frequency ones.
 * Each class has a copy constructor that copies every field it declares, and the derived one calls
 * the base copy first. A new field must be added to its copy constructor, or copies will carry the
 * default instead.
 */
using System;

namespace WaveToNoteOptions
{
  public class WaveToFrequenciesOptions
  {
    public enum ToFreqMethod
    {
      TO_FREQ_P,
      TO_FREQ_W,
      TO_FREQ_P_AND_W,
      TO_FREQ_NONE
    };

    /// <summary>
    /// By default, both the P and W methods are used.
    /// </summary>
    public ToFreqMethod eToFreqMethod = ToFreqMethod.TO_FREQ_P_AND_W;
    public double dThreshholdMultiplier = 2.2280967585873306;
    /// <summary>
    /// Detection range in MIDI note numbers. Under standard A4 = 440 Hz tuning, 40 and 94
    /// correspond to about 82.4 Hz and 1864.7 Hz.
    /// </summary>
    public int iLowestMIDIPitchDetected = 40;
    public int iHighestMIDIPitchDetected = 94;
    /// <summary>
    /// These start at 0, and this class does not derive them from the MIDI pitch range.
    /// </summary>
    public double dLowestFrequencyDetected;
    public double dHighestFrequencyDetected;
    public UInt32 uMinimumVolumeLevel = 1219;
    public UInt32 uMinimumAverageVolume = 86;
    public Int32 iNumBeforeAfterMustHit = 2;
    public Int32 iNumBeforeAfterMax = 10;
    public double dThreshholdFreqModMult = 0.010126402559050547;
    public double dThreshholdFreqModExp = 1.0765389223240964;
    public double dOctaveAwayFreqFraction = 0.6848742223590107;
    public double dConfidenceErrorPortion = 0.5083393389351384;
    public double dTotalFreqMaxDivisor = 1.1231776285558834;
    public double dPeriodicityConfidenceMin = 0.3258523259199468;
    public double dWaveletConfidenceMin = 0.9258535533472213;
    public UInt32 uMinWaveletVolumeLevel = 1819;

    /// <summary>
    /// opts must not be null, since each field is read from it.
    /// </summary>
    public WaveToFrequenciesOptions(WaveToFrequenciesOptions opts)
    {
      eToFreqMethod = opts.eToFreqMethod;
      dThreshholdMultiplier = opts.dThreshholdMultiplier;
      dThreshholdFreqModMult = opts.dThreshholdFreqModMult;
      dThreshholdFreqModExp = opts.dThreshholdFreqModExp;
      uMinimumVolumeLevel = opts.uMinimumVolumeLevel;
      uMinimumAverageVolume = opts.uMinimumAverageVolume;
      iLowestMIDIPitchDetected = opts.iLowestMIDIPitchDetected;
      iHighestMIDIPitchDetected = opts.iHighestMIDIPitchDetected;
      dLowestFrequencyDetected = opts.dLowestFrequencyDetected;
      dHighestFrequencyDetected = opts.dHighestFrequencyDetected;
      iNumBeforeAfterMustHit = opts.iNumBeforeAfterMustHit;
      iNumBeforeAfterMax = opts.iNumBeforeAfterMax;
      dOctaveAwayFreqFraction = opts.dOctaveAwayFreqFraction;
      dConfidenceErrorPortion = opts.dConfidenceErrorPortion;
      dTotalFreqMaxDivisor = opts.dTotalFreqMaxDivisor;
      dPeriodicityConfidenceMin = opts.dPeriodicityConfidenceMin;
      dWaveletConfidenceMin = opts.dWaveletConfidenceMin;
      uMinWaveletVolumeLevel = opts.uMinWaveletVolumeLevel;
    }

    public WaveToFrequenciesOptions()
    {
    }
  }

  public class WaveToNotesOptions : WaveToFrequenciesOptions
  {
    /// <summary>
    /// Microseconds, so 206631 is about 0.21 s.
    /// </summary>
    public UInt32 uMinOutNoteMicroseconds = 206631;
    public UInt32 uSkipBlankMaxToAppendSamePitch = 254038;
    public UInt32 uBlankMaxToAppend = 30000;
    public UInt32 uMinInputNoteActualDetectedDuration = 128344;
    public double dHigherOctaveAdvantage = 4.35802712261585;
    public UInt32 uMaxInBetweenNoteSizeToDiscard = 70036;
    public UInt32 uMaxLowVolumeMicroseconds = 52323;
    public double dPitchLikeliFraction = 0.3510587671450613;
    public double dNoteDiffFractionSameNote = 0.6822146077191994;
    public Int32 iOversampleEveryNSamples = 256;
    public Int32 iVocalWordMinVolumeLevel = 473;
    public Int32 iMinNotesForKeyCorrection = 5;
    public bool bUseVocalWords = true;

    /// <summary>
    /// The base copy constructor copies the frequency fields before this body copies the note-level
    /// ones.
    /// </summary>
    public WaveToNotesOptions(WaveToNotesOptions wtnOpts) : base(wtnOpts)
    {
      dHigherOctaveAdvantage = wtnOpts.dHigherOctaveAdvantage;
      uMinOutNoteMicroseconds = wtnOpts.uMinOutNoteMicroseconds;
      uSkipBlankMaxToAppendSamePitch = wtnOpts.uSkipBlankMaxToAppendSamePitch;
      uBlankMaxToAppend = wtnOpts.uBlankMaxToAppend;
      uMinInputNoteActualDetectedDuration = wtnOpts.uMinInputNoteActualDetectedDuration;
      dNoteDiffFractionSameNote = wtnOpts.dNoteDiffFractionSameNote;
      uMaxLowVolumeMicroseconds = wtnOpts.uMaxLowVolumeMicroseconds;
      uMaxInBetweenNoteSizeToDiscard = wtnOpts.uMaxInBetweenNoteSizeToDiscard;
      iOversampleEveryNSamples = wtnOpts.iOversampleEveryNSamples;
      iMinNotesForKeyCorrection = wtnOpts.iMinNotesForKeyCorrection;
      dPitchLikeliFraction = wtnOpts.dPitchLikeliFraction;
      iVocalWordMinVolumeLevel = wtnOpts.iVocalWordMinVolumeLevel;
      bUseVocalWords = wtnOpts.bUseVocalWords;
    }

    public WaveToNotesOptions()
    {
    }

    public void ModifyForNoOversampling()
    {
    }
  }
}
