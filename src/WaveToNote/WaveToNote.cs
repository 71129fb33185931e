/*
 * Turns a buffer of 16-bit samples into timed, pitched notes, and can snap those notes to a
 * musical key afterwards. ConvertWaveToNotesPtr drives the chain. ConvertWaveToFrequenciesPtr
 * steps through the samples with DoWaveToFrequencyAtTime, which uses a lag-difference search, the
 * wvl.WltP wavelet estimator or both, and stores one FrequencyAnalysisSegment per step.
 * OversampleFrequencies may split long segments, ShiftFrequencyPitch nudges their pitches,
 * DetectNotes groups them into WMNote entries with an octave vote, and FilterNotes and MergeNotes
 * tidy the notes. Each stage rewrites the shared _aFreqAnalysisSegments and _aWMNotes lists in
 * place, so the order of calls matters, and key estimation and correction read what a conversion
 * left behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WaveToNoteResult;
using WaveToNoteOptions;

namespace WaveToNote
{
    /// <summary>
    /// Holds the state that one conversion builds up: the segment and note lists, the sample rate
    /// and error code set by the stages, the vocal words, the key tables and a time carried over
    /// inside DetectNotes. ConvertWaveToNotes clears the segment and note lists before it starts,
    /// while ConvertWaveToFrequencies used on its own appends to the segment list.
    /// </summary>
    public class WaveToNote : WaveToNotesResult
    {
        /// <summary>
        /// Half the width of the octave vote. Each note keeps 2 × 10 + 1 = 21 confidence slots:
        /// slot 10 is the octave of the note's middle pitch, and slot k stands for a shift of (k −
        /// 10) × 12 semitones, so candidates up to ten octaves either way can be scored. The same
        /// figure sets the 21-entry block stride of the history list in DetectNotes.
        /// </summary>
        private const int configNoteHistorySize = 10;
        /// <summary>
        /// Divisor that maps a segment volume level of up to 65535 onto a byte-sized note volume,
        /// with rounding: for an average of 3000, (3000 + 128) / 256 = 12.
        /// </summary>
        private const int configNoteVolumeAdaptiveScale = 256;

        /// <summary>
        /// Microseconds of loud but unpitched segments waiting to be added to the start of the next
        /// note. Each note conversion starts with none.
        /// </summary>
        uint uMicroSecondsOfNonZeroTimeFailingThreshhold;
        /// <summary>
        /// A progress report carries a stage label and a whole percent from 0 to 100. Each loop
        /// that reports invokes the callback only when the percent changes from the last value it
        /// held.
        /// </summary>
        public delegate void ProgressCallback(string message, int percent);
        /// <summary>
        /// When null, every stage runs without reporting progress.
        /// </summary>
        public ProgressCallback progressCallbackFunc;
        /// <summary>
        /// Word-like stretches of sound found by FindVocalWords, stored as start and end times in
        /// microseconds from the buffer start. It stays null until that method runs, and the word
        /// lookup helpers read it when vocal words are enabled.
        /// </summary>
        public List<VocalWord> vocalWords;

        /// <summary>
        /// Creates nothing up front: the segment list, the note list and the key tables are built
        /// on first use.
        /// </summary>
        public WaveToNote()
        {
        }

        public void SetCallback(ProgressCallback callb)
        {
            this.progressCallbackFunc = callb;
        }

        /// <summary>
        /// 
        /// The clssic MIDI pitch reference point (in Middle A frequency): 69 (pitch) -> 440 (frequency)
        /// 
        /// Reference: https://en.wikipedia.org/wiki/MIDI_Tuning_Standard
        /// </summary>
        public static double GetFrequencyOfPitch(int iMidiPitch)
        {
            // 6.875 Hz is 440 / 64, so the formula is 440 × 2^((p − 69) / 12) written another way:
            // p = 69 gives 6.875 × 2^6 = 440 and p = 57 gives 220. Dividing by 12.0 keeps an
            // integer pitch from truncating the exponent.
            return 6.875 * Math.Pow(2, (iMidiPitch + 3) / 12.0);
        }

        /// <summary>
        /// The same mapping for fractional pitches, so a pitch between two semitones lands between
        /// their frequencies: 69.5 gives about 452.9 Hz.
        /// </summary>
        public static double GetFrequencyOfPitch(double dMidiPitch)
        {
            return 6.875 * Math.Pow(2, (dMidiPitch + 3) / 12.0);
        }

        /// <summary>
        /// Logarithm of dNumber in base dBase, by change of base: logn(2, 8) is 3. Math.Log yields
        /// NaN or negative infinity for input that is zero or negative, so callers must guard
        /// against it.
        /// </summary>
        public static double logn(double dBase, double dNumber)
        {
            return Math.Log(dNumber) / Math.Log(dBase);
        }

        /// <summary>
        /// Factor applied to every frequency that DoWaveToFrequencyAtTime returns, after either
        /// method has run; at 1.0 the estimates pass through unchanged.
        /// </summary>
        private double _dFrequencyAdjustmentMult = 1.0;
        /// <summary>
        /// Scratch space of 65,536 doubles for the wavelet estimator, reused on every call.
        /// DoWaveToFrequencyAtTime overwrites its first uWaveLen entries with the current samples,
        /// so the window that numSamplesNeeded asks for has to fit inside it.
        /// </summary>
        private double[] doubleBuffer = new double[64 * 1024];

        /// <summary>
        /// Inverse of GetFrequencyOfPitch: 440 Hz gives log2(64) × 12 − 3 = 69, and 220 Hz gives
        /// 57. A frequency of zero or below maps to pitch 0, and MostLikelyKey and
        /// CreateListAllPitches skip pitches at or below 0 as unpitched.
        /// </summary>
        public static double FigureDoubleMIDIPitchEquivalent(double dFrequency)
        {
            if (dFrequency <= 0)
            {
                return 0;
            }
            return logn(2, dFrequency / 6.875) * 12 - 3;
        }

        /// <summary>
        /// Estimates the pitch at the start of waveBuffer by comparing the waveform with itself,
        /// shifted by every lag from one period of the highest allowed frequency to one period of
        /// the lowest. For each lag it sums absolute differences over one lowest-frequency period,
        /// and it counts the lag as a hit when the sum stays under a threshold that grows with how
        /// jagged the wave is and with the lag. The hit with the smallest ratio of sum to threshold
        /// wins, but it is reported only when it has enough neighbouring hits and hits are not
        /// common across the whole scan. uSampledSize tells the caller how many samples the
        /// estimate consumed.
        /// </summary>
        public unsafe WaveToFrequenciesResult.WTFError
            WaveToFrequency(short* waveBuffer, uint uWaveBufferLen, uint uSampleRatePerSecond, WaveToFrequenciesOptions options,
                            out uint uSampledSize, out double dOutputFrequency, out double dConfidence, out bool bVolumeHighEnough, out ushort usAverageVolumeLevel)
        {
            // The highest frequencies are first, then move down
            uint uHighestFreqPos = (uint)(uSampleRatePerSecond / options.dHighestFrequencyDetected);
            // This is the shortest lag to try, one period of the highest frequency. It is held at
            // 2 or more, for example when the highest frequency lies above half the sample rate
            // and the division gives 0 or 1.
            if (uHighestFreqPos < 2)
            {
                uHighestFreqPos = 2;
            }
            // The longest lag is one period of the lowest frequency: at 44,100 samples per second
            // and 50 Hz it is 882.
            uint uLowestFreqPos = (uint)(uSampleRatePerSecond / options.dLowestFrequencyDetected);
            // The window needs two lowest-frequency periods plus one sample, so that a one-period
            // compare segment can be shifted by the longest lag and still read inside the buffer.
            // With the figures above this gives 882 × 2 + 1 = 1765 and a compare segment of 1765 /
            // 2 = 882; the highest index read, 881 + 882, stays below 1765.
            uSampledSize = (uint)(uSampleRatePerSecond / options.dLowestFrequencyDetected * 2 + 1);
            uint uCompareSegmentSize = uSampledSize / 2;

            dOutputFrequency = 0;
            dConfidence = 0;
            // A buffer shorter than the window yields no estimate and a sampled size of 0, and a
            // sampled size of 0 is what ends the stepping loop in ConvertWaveToFrequenciesPtr.
            if (uWaveBufferLen < uSampledSize)
            {
                uSampledSize = 0;
                bVolumeHighEnough = false;
                usAverageVolumeLevel = 0;
                return WaveToFrequenciesResult.WTFError.WTF_BUFFER_TOO_SMALL;
            }

            double dSum = 0;
            short maxVolumes = short.MinValue;
            short minVolumes = short.MaxValue;
            // Peak-to-peak range over the first lowest-frequency period. This range is the volume
            // reported when no pitch is accepted; the accepted path later replaces it with an
            // RMS-based figure.
            for (short* pw = waveBuffer; pw < waveBuffer + uLowestFreqPos; pw++)
            {
                short sVol = *pw;
                if (sVol > maxVolumes)
                {
                    maxVolumes = sVol;
                }
                if (sVol < minVolumes)
                {
                    minVolumes = sVol;
                }
            }

            usAverageVolumeLevel = (ushort)(maxVolumes - minVolumes);
            // When the input is too quiet to analyse, the sampled size is set to the shortest lag,
            // so the caller moves on by only a short step and checks again soon after.
            if ((uint)(maxVolumes - minVolumes) < options.uMinimumVolumeLevel)
            {
                uSampledSize = uHighestFreqPos;
                bVolumeHighEnough = false;
                return WaveToFrequenciesResult.WTFError.WTF_VOLUME_UNDER_MIN;
            }
            bVolumeHighEnough = true;

            uint average = 0;
            uint uAdjacentDiffSum = 0;
            double averageDiff = double.MaxValue; // The smaller the better - how close it is to actual time - nothing to do with volume
            // lastPureSample counts the hits that follow the current best lag with no miss in
            // between; -1 means that run has ended or that no best exists yet. lastPureSampleValue
            // keeps the ratio of the first such hit for the final interpolation.
            short lastPureSample = -1;
            double lastPureSampleValue = -1;

            // Over the compare segment, dSum collects the absolute amplitude and uAdjacentDiffSum
            // the absolute change between neighbouring samples. That change measures how jagged
            // the wave is, and it later scales every lag's threshold. The loop reads one sample
            // past the segment, which is still inside the window.
            for (short* pStamp = waveBuffer; pStamp < waveBuffer + uCompareSegmentSize; pStamp++)
            {
                if (*pStamp > maxVolumes)
                {
                    maxVolumes = *pStamp;
                }
                if (*pStamp < minVolumes)
                {
                    minVolumes = *pStamp;
                }
                dSum += Math.Abs((int)*pStamp);
                uAdjacentDiffSum += (uint)Math.Abs(*pStamp - *(pStamp + 1));
            }
            // This second loudness gate tests the mean absolute sample. Unlike the peak-to-peak
            // gate, it leaves bVolumeHighEnough true and leaves the volume level at the
            // peak-to-peak range.
            if (dSum / uCompareSegmentSize < options.uMinimumAverageVolume)
            {
                uSampledSize = uHighestFreqPos;
                return WaveToFrequenciesResult.WTFError.WTF_VOLUME_UNDER_MIN;
            }

            // lastSampleValue is the ratio of the previous lag if that lag was a hit, and -1 after
            // a miss. lastSampleValue2 copies it when a new best is found, so it holds the ratio
            // of the lag just below the best. numConsecutiveHits counts the current run of hits,
            // numBeforeHit is that run's length when the best was taken, and numFrequenciesSampled
            // counts every hit.
            double lastSampleValue = -1;
            double lastSampleValue2 = -1;
            int numBeforeHit = 0;
            int numAfterHit = 0;
            int numConsecutiveHits = 0;
            int numFrequenciesSampled = 0;

            // The fixed part of every lag's threshold is the wave's adjacent-sample change times
            // dThreshholdMultiplier.
            double thresholdWaveAdjust = uAdjacentDiffSum * options.dThreshholdMultiplier;
            double dLowVolumeMultiplierCalc = 0;
            double lastDAverageAdjMultMod = 0,
                   lastPowerExp = 0,
                   lastVolumeThresh = 0;
            double[] lowVolumeLogMultPerFreq = null;
            uint lastFreqArraySize = 0;

            // The table holds, for each lag ui from 0 to uLowestFreqPos, (ui ×
            // dThreshholdFreqModMult) raised to dThreshholdFreqModExp. It is sized uLowestFreqPos
            // + 1 so that every lag the scan visits has an entry.
            if ((options.dThreshholdFreqModMult != lastDAverageAdjMultMod) ||
                (options.dThreshholdFreqModExp != lastPowerExp) ||
                (options.dThreshholdMultiplier != lastVolumeThresh) ||
                (lastFreqArraySize < uLowestFreqPos) ||
                (lowVolumeLogMultPerFreq == null))
            {
                lastDAverageAdjMultMod = options.dThreshholdFreqModMult;
                lastPowerExp = options.dThreshholdFreqModExp;
                lastVolumeThresh = options.dThreshholdMultiplier;
                lastFreqArraySize = uLowestFreqPos;
                if (lowVolumeLogMultPerFreq != null)
                {
                    lowVolumeLogMultPerFreq = null; // release it for garbage collector
                }
                lowVolumeLogMultPerFreq = new double [uLowestFreqPos + 1];
                for (uint ui = 0; ui <= uLowestFreqPos; ui++)
                {
                    lowVolumeLogMultPerFreq[ui] = Math.Pow(ui * options.dThreshholdFreqModMult, options.dThreshholdFreqModExp);
                }
            }
            // The threshold for lag d is uAdjacentDiffSum × dThreshholdMultiplier plus
            // (uAdjacentDiffSum × d × dThreshholdFreqModMult) raised to dThreshholdFreqModExp, so
            // longer periods are allowed a larger total difference.
            dLowVolumeMultiplierCalc = Math.Pow(uAdjacentDiffSum, options.dThreshholdFreqModExp);

            // For different frequencies...
            for (uint d = uHighestFreqPos; d <= uLowestFreqPos; d++)
            {
                // Lags run from short to long, that is from high frequency to low, so the first
                // hits are the highest pitches that the threshold allows.
                double thisDLowVolumeMultiplierCalc = dLowVolumeMultiplierCalc * lowVolumeLogMultPerFreq[d];
                // For example, with uAdjacentDiffSum at 10,000, dThreshholdMultiplier at 0.5 and a
                // lag term of 2,000, a lag passes when its summed difference stays under 7,000.
                // The cast to uint drops any fraction.
                uint overallThresh = (uint)(thresholdWaveAdjust + thisDLowVolumeMultiplierCalc);
                average = 0;

                // The sum stops as soon as it reaches the threshold, so for a rejected lag the
                // variable average holds only a partial sum; that value is used only to decide the
                // rejection.
                for (short* pw = waveBuffer; pw < waveBuffer + uCompareSegmentSize; pw++)
                {
                    uint diff = (uint)Math.Abs(*pw - *(pw + d));
                    average += diff;
                    if (average >= overallThresh)
                    {
                        break;
                    }
                }

                // A hit: its frequency is the sample rate divided by the lag, for example 44,100 /
                // 100 = 441 Hz.
                if (average < overallThresh)
                {
                    double thisFrequency = (double)uSampleRatePerSecond / d;
                    // The scan can stop once a best exists that has at least one hit on each side
                    // and enough hits in total. It then ends when the frequency falls below
                    // dOctaveAwayFreqFraction of the best. With a fraction of 0.6 and a best of
                    // 441 Hz, any hit below 264.6 Hz ends it, so the match at twice the period
                    // cannot replace the best.
                    if (dOutputFrequency != 0)
                    {
                        double freqDiffFrac = (thisFrequency) / dOutputFrequency;

                        if (numBeforeHit > 0 && numAfterHit > 0 && (numBeforeHit + numAfterHit) >= options.iNumBeforeAfterMustHit
                            && (freqDiffFrac) < options.dOctaveAwayFreqFraction)
                            // The above handles when we're getting near to an octave away, it then checks confidence from there beforeHit as margin of error.
                        {
                            break;
                        }
                    }
                    // This is the ratio of the lag's difference sum to its own threshold, between
                    // 0 and just under 1 for a hit. Comparing ratios rather than raw sums keeps
                    // lags with larger thresholds comparable.
                    double avgAdjust = average / (double)overallThresh;

                    // A strictly smaller ratio becomes the new best. The sampled size becomes the
                    // lag plus the compare segment, which is the span the match actually used, and
                    // numAfterHit restarts so that only the hits after this lag count toward it.
                    if (avgAdjust < averageDiff)
                    {
                        averageDiff = avgAdjust;
                        // We're a better pitch than the last one, make this one pitch, and wait until the next one comes along as well (beforeHit until we get worse or stay same)
                        dOutputFrequency = thisFrequency;
                        uSampledSize = d + uCompareSegmentSize;
                        numBeforeHit = numConsecutiveHits;
                        lastSampleValue2 = lastSampleValue;
                        numAfterHit = 0;
                        lastPureSample = 0;
                        lastPureSampleValue = -1;
                    }
                    else if (lastPureSample >= 0)
                    {
                        // This branch handles a hit that is no better than the best but lies in
                        // the unbroken run after it. numAfterHit tracks the length of that run,
                        // and the ratio of the first such hit is kept as the upper neighbour for
                        // interpolation.
                        lastPureSample++;
                        numAfterHit = lastPureSample;
                        if (lastPureSample == 1)
                        {
                            lastPureSampleValue = avgAdjust;
                        }
                    }
                    // Remembered so that, if the next lag becomes the best, lastSampleValue2 holds
                    // this lag's ratio as the lower neighbour.
                    lastSampleValue = avgAdjust;

                    numConsecutiveHits++;
                    numFrequenciesSampled++;
                }
                else
                {
                    // A miss breaks the run: the consecutive count restarts and the neighbour
                    // ratio is cleared. Setting lastPureSample to -1 freezes numAfterHit at the
                    // length of the run that followed the best.
                    numConsecutiveHits = 0;
                    lastSampleValue = -1;
                    lastPureSample = -1;
                }
            } // for different frequencies

            // The best lag is accepted only when three things hold: it has hits directly on both
            // sides, those two runs together reach iNumBeforeAfterMustHit, and the hits over the
            // whole scan are fewer than the lag count divided by dTotalFreqMaxDivisor. With lags
            // 44 to 882 (839 lags) and a divisor of 4, 210 or more hits reject the estimate,
            // because the wave then matches itself almost everywhere.
            if ((numBeforeHit > 0) && (numAfterHit > 0) &&
                ((numBeforeHit + numAfterHit) >= options.iNumBeforeAfterMustHit) && ((numFrequenciesSampled) < ((uLowestFreqPos - uHighestFreqPos + 1) / options.dTotalFreqMaxDivisor)))
            {
                // The nearest whole lag to the best frequency, used to find the frequencies of the
                // neighbouring lags.
                uint uBestLag = (uint)(uSampleRatePerSecond / dOutputFrequency + 0.5);
                // Moves the estimate toward whichever neighbouring lag matched better, weighted by
                // the best ratio's share of the two ratios. At 44,100 samples per second, take
                // best lag 100 (441 Hz) with ratio 0.2, a lower neighbour at ratio 0.6 and an
                // upper one at 0.8. The weight is 0.2 / 0.8 = 0.25, lag 99 gives 445.45 Hz, and
                // the estimate becomes 441 + 4.45 × 0.25 ≈ 442.1 Hz. Equal neighbour ratios leave
                // the estimate unchanged.
                if (lastSampleValue2 < lastPureSampleValue)
                {
                    double freqOneBelow = (double)uSampleRatePerSecond / (uBestLag - 1);
                    double fracPower = averageDiff / (averageDiff + lastSampleValue2);
                    dOutputFrequency = dOutputFrequency + ((freqOneBelow - dOutputFrequency) * fracPower);
                }
                else if (lastPureSampleValue < lastSampleValue2)
                {
                    // In the mirror case the longer lag matched better, so the estimate moves
                    // toward the frequency at lag plus one by the same kind of weight.
                    double freqOneBelow = (double)uSampleRatePerSecond / (uBestLag + 1);
                    double fracPower = averageDiff / (averageDiff + lastPureSampleValue);
                    dOutputFrequency = dOutputFrequency + ((freqOneBelow - dOutputFrequency) * fracPower);
                }

                // The volume for an accepted pitch is the root mean square over the sampled span,
                // times 3 and capped at 65535. A sine of amplitude 1000 gives about 707 × 3 =
                // 2121. Each square fits in an int, since 32768² is within its range.
                double uWaveSizeAverage = 0;
                for (short* p = waveBuffer; p < waveBuffer + uSampledSize; p++)
                {
                    short uVol = *p;
                    uint uSqVol = (uint)(uVol * uVol);
                    uWaveSizeAverage += uSqVol;
                }
                uWaveSizeAverage /= uSampledSize;

                uWaveSizeAverage = Math.Pow(uWaveSizeAverage, 0.5);
                uWaveSizeAverage *= 3;
                if (uWaveSizeAverage > ((1 << 16) - 1))
                {
                    uWaveSizeAverage = ((1 << 16) - 1);
                }
                usAverageVolumeLevel = (ushort)uWaveSizeAverage;

                // Confidence blends match quality with support. It is (1 − best ratio) ×
                // dConfidenceErrorPortion, plus the share of supporting hits (capped at
                // iNumBeforeAfterMax) times the remaining portion. With ratio 0.2, portion 0.7 and
                // 6 hits against a cap of 10, it is 0.8 × 0.7 + 0.6 × 0.3 = 0.74.
                dConfidence = 1.0 - averageDiff;
                dConfidence *= options.dConfidenceErrorPortion;
                int numFreqSampled = Math.Min(numBeforeHit + numAfterHit, options.iNumBeforeAfterMax);
                dConfidence += ((double)numFreqSampled / options.iNumBeforeAfterMax) * (1.0 - options.dConfidenceErrorPortion);
                if (dConfidence <= 0.0000000001)
                {
                    dConfidence = 0.0000000001; // Set the confideince to the minimum that we can be sure of - making sure it isn't zero for the sound wave getting to  its highest..
                }
            }
            else
            {
                // For a rejected estimate the frequency is 0. uSampledSize keeps the best lag's
                // span, or the full window if no lag hit, so the caller still advances.
                dOutputFrequency = 0;
            }

            // WTF_OK is returned whether or not a pitch was accepted; callers tell the two cases
            // apart by a zero frequency.
            return WaveToFrequenciesResult.WTFError.WTF_OK;
        }

        /// <summary>
        /// Picks the estimation method for one position. TO_FREQ_P runs only the lag search and
        /// TO_FREQ_W runs only the wavelet estimator. TO_FREQ_P_AND_W runs the lag search first and
        /// falls back to the wavelet when it gave no frequency or a confidence under
        /// dPeriodicityConfidenceMin, unless the audio was under the minimum volume. methodUsed
        /// names the method whose result is returned.
        /// </summary>
        private unsafe WaveToFrequenciesResult.WTFError DoWaveToFrequencyAtTime(short* waveBuffer, uint uWaveBufferLen,
                                                            uint uSampleRatePerSecond, WaveToFrequenciesOptions options,
                                                            out uint uSampledSize, out double dOutputFrequency, out double dConfidence, out bool bVolumeHighEnough,
                                                            out ushort usAverageVolumeLevel,
                                                            out WaveToFrequenciesOptions.ToFreqMethod methodUsed)
        {
            // Every output is set first, so a method that is skipped or fails still leaves defined
            // values.
            usAverageVolumeLevel = 0;
            dOutputFrequency = 0;
            dConfidence = 0;
            uSampledSize = 0;
            bVolumeHighEnough = false;
            WaveToNoteResult.WaveToFrequenciesResult.WTFError retErr = WaveToNoteResult.WaveToFrequenciesResult.WTFError.WTF_OK;
            methodUsed = WaveToFrequenciesOptions.ToFreqMethod.TO_FREQ_NONE;

            if (options.eToFreqMethod == WaveToFrequenciesOptions.ToFreqMethod.TO_FREQ_P || options.eToFreqMethod == WaveToFrequenciesOptions.ToFreqMethod.TO_FREQ_P_AND_W)
            {
                retErr = WaveToFrequency(waveBuffer, uWaveBufferLen, uSampleRatePerSecond, options,
                                                            out uSampledSize, out dOutputFrequency, out dConfidence, out bVolumeHighEnough,
                                                            out usAverageVolumeLevel);
                // This is recorded even when no pitch was accepted; it marks that the lag search
                // produced the outputs.
                methodUsed = WaveToFrequenciesOptions.ToFreqMethod.TO_FREQ_P;
            }
            // && binds more tightly than ||, so the condition reads: wavelet only, or combined
            // mode with a missing or weak estimate and audio that is loud enough.
            if (options.eToFreqMethod == WaveToFrequenciesOptions.ToFreqMethod.TO_FREQ_W ||
                options.eToFreqMethod == WaveToFrequenciesOptions.ToFreqMethod.TO_FREQ_P_AND_W &&
                (dOutputFrequency <= 0 || dConfidence < options.dPeriodicityConfidenceMin) &&
                retErr != WaveToNoteResult.WaveToFrequenciesResult.WTFError.WTF_VOLUME_UNDER_MIN)
            {
                // Not enough confidence or produced a wonky dOutputFrequency, use wavelet methods instead:
                uint uWaveLen = (uint)wvl.WltP.numSamplesNeeded((int)options.dLowestFrequencyDetected, (int)uSampleRatePerSecond);
                // The wavelet needs a window whose length depends on the lowest frequency
                // (truncated to an integer) and on the sample rate. When the rest of the buffer is
                // shorter than that window, the lag-search result stands.
                if (uWaveLen <= uWaveBufferLen)
                {
                    // Without a periodicity step, a quiet or pitchless stretch still advances by
                    // the wavelet's length, so the caller goes on through the buffer.
                    if (uSampledSize == 0)
                        uSampledSize = uWaveLen;
                    // The samples are copied into the pinned scratch array as doubles for the
                    // wavelet call, and their peak-to-peak range is tracked along the way.
                    fixed (double* waveData = doubleBuffer)
                    {
                        double dMaxVol = double.MinValue,
                               dMinVol = double.MaxValue;
                        for (int i = 0; i < uWaveLen; i++)
                        {
                            waveData[i] = waveBuffer[i];
                            if (waveData[i] > dMaxVol)
                            {
                                dMaxVol = waveData[i];
                            }
                            if (waveData[i] < dMinVol)
                            {
                                dMinVol = waveData[i];
                            }
                        }
                        // Wavelet estimation runs only on windows whose peak-to-peak range reaches
                        // uMinWaveletVolumeLevel.
                        if (dMaxVol - dMinVol >= options.uMinWaveletVolumeLevel)
                        {
                            double r, localConf;
                            wvl.WltP.wvlP(waveData, (int)uWaveLen, (int)uSampleRatePerSecond, out r, out localConf);

                            // A wavelet result is used only if it is positive and confident
                            // enough. Otherwise whatever the lag search produced is kept, possibly
                            // a weak frequency above zero, together with its method.
                            if ((r > 0) && (localConf >= options.dWaveletConfidenceMin))
                            {
                                methodUsed = WaveToFrequenciesOptions.ToFreqMethod.TO_FREQ_W;
                                uSampledSize = uWaveLen;
                                dOutputFrequency = r;
                                dConfidence = localConf;
                                bVolumeHighEnough = true;
                                // The level is still 0 when the lag search did not set it, as in
                                // wavelet-only mode. It is then computed the same way as there,
                                // RMS times 3 capped at 65535, over the wavelet window.
                                if (usAverageVolumeLevel == 0)
                                {
                                    // No peaks means no volume found and calculated
                                    double uWaveSizeAverage = 0;
                                    for (int i = 0; i < uWaveLen; i++)
                                    {
                                        uWaveSizeAverage += waveData[i] * waveData[i];
                                    }
                                    uWaveSizeAverage /= uWaveLen;
                                    uWaveSizeAverage = Math.Pow(uWaveSizeAverage, 0.5);
                                    uWaveSizeAverage *= 3;
                                    if (uWaveSizeAverage > ((1 << 16) - 1))
                                    {
                                        uWaveSizeAverage = ((1 << 16) - 1);
                                    }
                                    usAverageVolumeLevel = (ushort)uWaveSizeAverage;
                                }
                                retErr = WaveToFrequenciesResult.WTFError.WTF_OK;
                            }
                        }
                        else
                        {
                            // A quiet window is reported as under the minimum volume only when the
                            // lag search gave no frequency.
                            if (dOutputFrequency == 0)
                            {
                                retErr = WaveToNoteResult.WaveToFrequenciesResult.WTFError.WTF_VOLUME_UNDER_MIN;
                            }
                        }
                    }
                }
                else
                {
                    // Likewise, a buffer that is too short is reported only when no frequency
                    // exists, so an estimate from the lag search survives.
                    if (dOutputFrequency == 0)
                    {
                        retErr = WaveToNoteResult.WaveToFrequenciesResult.WTFError.WTF_BUFFER_TOO_SMALL;
                    }
                }
            }
            dOutputFrequency *= _dFrequencyAdjustmentMult;
            return retErr;
        }

        /// <summary>
        /// Public entry for frequency analysis alone, over the samples from startPos up to but not
        /// including endPos. endPos must not be below startPos, since the length is their unsigned
        /// difference. The array stays pinned for the whole analysis because the later stages work
        /// on raw pointers.
        /// </summary>
        public unsafe void ConvertWaveToFrequencies(short[] waveBuffer, uint startPos, uint endPos, uint uSamplesPerSecond, WaveToFrequenciesOptions wtnOptions)
        {
            fixed (short* pWaveBuffer = waveBuffer)
            {
                ConvertWaveToFrequenciesPtr(pWaveBuffer + startPos, endPos - startPos, uSamplesPerSecond, wtnOptions);
            }
        }

        /// <summary>
        /// Walks the buffer from its start, analysing at the current position and advancing by the
        /// sampled size each call reports. It appends one segment per step to
        /// _aFreqAnalysisSegments without clearing the list first. Runs of consecutive pitchless
        /// steps are collapsed into their first segment, whose size becomes the total of the run,
        /// so each pitchless stretch becomes a single segment.
        /// </summary>
        private unsafe void ConvertWaveToFrequenciesPtr(short* pWaveBuffer, uint uLenBuffer, uint uSamplesPerSecond, WaveToFrequenciesOptions wtnOptions)
        {
            if (_aFreqAnalysisSegments == null)
            {
                _aFreqAnalysisSegments = new List<FrequencyAnalysisSegment>();
            }
            _uSamplesPerSecond = uSamplesPerSecond;
            _eError = WaveToFrequenciesResult.WTNConvertError.CONVERT_OK;
            _uUnusedSamplesAtEnd = 0;
            // When no lowest frequency is set, both bounds are derived from the MIDI pitch range
            // and written back into the options object, so later calls see them. Pitch 36, for
            // example, gives about 65.4 Hz.
            if (wtnOptions.dLowestFrequencyDetected <= 0.0)
            {
                wtnOptions.dLowestFrequencyDetected = GetFrequencyOfPitch(wtnOptions.iLowestMIDIPitchDetected);
                wtnOptions.dHighestFrequencyDetected = GetFrequencyOfPitch(wtnOptions.iHighestMIDIPitchDetected);
            }
            if (uLenBuffer == 0)
            {
                _eError = WaveToNoteResult.WaveToFrequenciesResult.WTNConvertError.CONVERT_OK;
                return;
            }
            uint samplesProcessed = 0;
            uint sampledSize = 0;
            bool bInOmittedSegment = false;
            uint uOmittedSegmentsSizeCount = 0;
            int lastProgress = 0;
            do
            {
                if (progressCallbackFunc != null)
                {
                    // The product goes through ulong because samplesProcessed × 100 overflows a
                    // uint beyond about 42.9 million samples.
                    int progress = (int)((ulong)samplesProcessed * 100 / uLenBuffer);
                    if (progress != lastProgress)
                    {
                        progressCallbackFunc.Invoke("Wave-to-Frequency Conversion", progress);
                        lastProgress = progress;
                    }
                }

                // The segment is appended before analysis and filled in afterwards, so even a step
                // that fails leaves an entry, which the pitchless-run handling below may remove
                // again.
                _aFreqAnalysisSegments.Add(new FrequencyAnalysisSegment());
                _aFreqAnalysisSegments[_aFreqAnalysisSegments.Count - 1].uSampledSize = 0;
                uint overallSize = uLenBuffer - samplesProcessed;
                double dOutFreq = 0, dConfidence = 0;
                bool bVolumeHigh = false;
                ushort usVolLevel = 0;
                WaveToFrequenciesOptions.ToFreqMethod eMethodUsed;
                sampledSize = _aFreqAnalysisSegments[_aFreqAnalysisSegments.Count - 1].uSampledSize;
                WaveToNoteResult.WaveToFrequenciesResult.WTFError ret = DoWaveToFrequencyAtTime(pWaveBuffer + samplesProcessed, overallSize, uSamplesPerSecond, wtnOptions,
                                                            out sampledSize, out dOutFreq, out dConfidence, out bVolumeHigh,
                                                            out usVolLevel, out eMethodUsed);
                _aFreqAnalysisSegments[_aFreqAnalysisSegments.Count - 1].dFrequency = dOutFreq;
                _aFreqAnalysisSegments[_aFreqAnalysisSegments.Count - 1].dMIDIPitch = FigureDoubleMIDIPitchEquivalent(dOutFreq);
                _aFreqAnalysisSegments[_aFreqAnalysisSegments.Count - 1].dConfidence = dConfidence;
                _aFreqAnalysisSegments[_aFreqAnalysisSegments.Count - 1].bWaveletMethod = (eMethodUsed == WaveToNoteOptions.WaveToFrequenciesOptions.ToFreqMethod.TO_FREQ_W);
                _aFreqAnalysisSegments[_aFreqAnalysisSegments.Count - 1].bVolumeHighEnough = bVolumeHigh;
                _aFreqAnalysisSegments[_aFreqAnalysisSegments.Count - 1].usAverageVolumeLevel = usVolLevel;
                _aFreqAnalysisSegments[_aFreqAnalysisSegments.Count - 1].uSampledSize = sampledSize;
                // When the remainder is shorter than the analysis window, the samples left over
                // are recorded, and the sampled size of 0 ends the loop.
                if (ret == WaveToNoteResult.WaveToFrequenciesResult.WTFError.WTF_BUFFER_TOO_SMALL)
                {
                    _uUnusedSamplesAtEnd = overallSize;
                }

                samplesProcessed += sampledSize;
                // For a pitchless step, the first step of a run keeps its segment and starts the
                // count, while later steps add their size and drop their own segment. For example,
                // pitchless steps of 100 and 200 samples in a row keep only the first segment,
                // with a count of 300.
                if (dOutFreq <= 0)
                {
                    if (!bInOmittedSegment)
                    {
                        uOmittedSegmentsSizeCount = 0;
                    }
                    uOmittedSegmentsSizeCount += sampledSize;

                    if (bInOmittedSegment)
                    {
                        _aFreqAnalysisSegments.RemoveAt(_aFreqAnalysisSegments.Count - 1);
                    }
                    bInOmittedSegment = true;
                }
                else
                {
                    // A pitched step ends a pitchless run: the kept pitchless segment, now just
                    // before this one, takes the total size of the run.
                    if (bInOmittedSegment)
                    {
                        _aFreqAnalysisSegments[_aFreqAnalysisSegments.Count - 2].uSampledSize = uOmittedSegmentsSizeCount;
                        uOmittedSegmentsSizeCount = 0;
                        bInOmittedSegment = false;
                    }
                }
            } while (sampledSize > 0 && samplesProcessed < uLenBuffer);
            // A run still open at the end of the buffer gets its total the same way, as the last
            // segment.
            if (bInOmittedSegment)
            {
                _aFreqAnalysisSegments[_aFreqAnalysisSegments.Count - 1].uSampledSize = uOmittedSegmentsSizeCount;
            }

            _eError = WaveToNoteResult.WaveToFrequenciesResult.WTNConvertError.CONVERT_OK;
        }

        /// <summary>
        /// Probes inside long segments again to catch pitch changes that the coarse steps skipped
        /// over. From iFreqArrayIndex on, each segment of at least 2 × iOversampleEveryNSamples
        /// samples is probed every iOversampleEveryNSamples samples from its start. A probe that
        /// finds a different positive frequency splits the segment at that point, and later probes
        /// compare against the newest piece. uWaveBufferOffset grows by the samples walked, and
        /// iFreqArrayIndex ends on the segment where the walk stopped.
        /// </summary>
        private unsafe void OversampleFrequencies(short* waveBuffer, ref uint uWaveBufferOffset, uint uWaveBufferLen, uint uSampleRatePerSecond,
                                                   ref int iFreqArrayIndex, WaveToFrequenciesOptions wtnOptions, int iOversampleEveryNSamples)
        {
            if (wtnOptions.dLowestFrequencyDetected <= 0.0)
            {
                wtnOptions.dLowestFrequencyDetected = GetFrequencyOfPitch(wtnOptions.iLowestMIDIPitchDetected);
                wtnOptions.dHighestFrequencyDetected = GetFrequencyOfPitch(wtnOptions.iHighestMIDIPitchDetected);
            }
            // The total number of samples the remaining segments cover, used only as the
            // denominator for progress.
            uint uTotalBufferSize = 0;
            for (int freqI = iFreqArrayIndex; freqI < _aFreqAnalysisSegments.Count; freqI++)
            {
                uTotalBufferSize += _aFreqAnalysisSegments[freqI].uSampledSize;
            }

            uint samplesProcessed = 0;
            int lastProgress = -1;
            int freqArrayIndex;
            for (freqArrayIndex = iFreqArrayIndex; freqArrayIndex < _aFreqAnalysisSegments.Count; freqArrayIndex++)
            {
                if (progressCallbackFunc != null)
                {
                    int progress = (int)((ulong)samplesProcessed * 100 / uTotalBufferSize);
                    if (progress != lastProgress)
                    {
                        progressCallbackFunc.Invoke("Oversampling...", progress);
                        lastProgress = progress;
                    }
                }

                // samplesProcessed is this segment's start in the buffer and freqPosHere is its
                // end. uFreqSegSize keeps the original size while splits shrink the stored one.
                uint uSampledSize = _aFreqAnalysisSegments[freqArrayIndex].uSampledSize;
                uint freqPosHere = samplesProcessed + _aFreqAnalysisSegments[freqArrayIndex].uSampledSize;
                uint workPos = samplesProcessed;
                uint uFreqSegSize = _aFreqAnalysisSegments[freqArrayIndex].uSampledSize;
                // A segment at least two steps long always gets at least one probe, since the loop
                // runs i from 1 while i < size / N.
                if (uSampledSize >= iOversampleEveryNSamples * 2)
                {
                    uSampledSize = freqPosHere - workPos;
                    for (int i = 1; i < uSampledSize / iOversampleEveryNSamples; i++)
                    {
                        uint uSampledSizeResult = 0;
                        double dOutputFrequency = 0, dConfidence = 0;
                        bool bVolumeHighEnough = false;
                        ushort usAverageVolumeLevel = 0;
                        uint offsetInFreqSeg = (uint)(i * iOversampleEveryNSamples);
                        uint oversampledStart = workPos + offsetInFreqSeg;

                        // A probe that would start past the buffer ends the pass, recording the
                        // position and index for the caller.
                        if (oversampledStart >= uWaveBufferLen)
                        {
                            uWaveBufferOffset += samplesProcessed;
                            iFreqArrayIndex = freqArrayIndex;
                            return;
                        }
                        WaveToFrequenciesOptions.ToFreqMethod methodUsed;
                        WaveToNoteResult.WaveToFrequenciesResult.WTFError ret = DoWaveToFrequencyAtTime(waveBuffer + oversampledStart, uWaveBufferLen - oversampledStart, uSampleRatePerSecond, wtnOptions, out uSampledSizeResult, out dOutputFrequency, out dConfidence, out bVolumeHighEnough,
                                                                                  out usAverageVolumeLevel, out methodUsed);
                        // The pass also ends when too little buffer is left after the probe for a
                        // full analysis window.
                        if (ret == WaveToNoteResult.WaveToFrequenciesResult.WTFError.WTF_BUFFER_TOO_SMALL)
                        {
                            uWaveBufferOffset += samplesProcessed;
                            iFreqArrayIndex = freqArrayIndex;
                            return;
                        }
                        double MIDIPitch = FigureDoubleMIDIPitchEquivalent(dOutputFrequency);
                        // Only a positive frequency that differs from the segment's stored
                        // frequency causes a split. Pitchless probes and equal estimates leave the
                        // segment whole.
                        if (dOutputFrequency > 0 && (dOutputFrequency != _aFreqAnalysisSegments[freqArrayIndex].dFrequency))
                        {
                            // The new piece would span from the probe to the segment's original
                            // end, plus any pitchless segments that follow up to the next pitched
                            // one.
                            uint numInOmittedSegments = uFreqSegSize - offsetInFreqSeg;
                            for (int i2 = freqArrayIndex + 1; i2 < _aFreqAnalysisSegments.Count; i2++)
                            {
                                if (_aFreqAnalysisSegments[i2].dFrequency != 0)
                                {
                                    break;
                                }
                                numInOmittedSegments += _aFreqAnalysisSegments[i2].uSampledSize;
                            }

                            var freqAnalSegment = new FrequencyAnalysisSegment();
                            freqAnalSegment.dConfidence = dConfidence;
                            freqAnalSegment.dFrequency = dOutputFrequency;
                            freqAnalSegment.dMIDIPitch = MIDIPitch;
                            freqAnalSegment.bWaveletMethod = (methodUsed == WaveToFrequenciesOptions.ToFreqMethod.TO_FREQ_W);
                            freqAnalSegment.bVolumeHighEnough = bVolumeHighEnough;
                            freqAnalSegment.usAverageVolumeLevel = usAverageVolumeLevel;
                            freqAnalSegment.dMIDIPitch = MIDIPitch;
                            freqAnalSegment.uSampledSize = numInOmittedSegments;
                            // The inserted segment starts at the probe, and the current segment is
                            // cut so that it ends there.
                            _aFreqAnalysisSegments.Insert(freqArrayIndex + 1, freqAnalSegment);

                            // Put the rest of this current segment in the original (main pos known) by changing the original segment's size, and...
                            _aFreqAnalysisSegments[freqArrayIndex].uSampledSize = oversampledStart - samplesProcessed;
                            // Now remove unneeded segments backward from oversampling  (those that are representing the same time slots):
                            int numRunningBackToRemove = (int)(numInOmittedSegments - (uSampledSize - offsetInFreqSeg));
                            // Index freqArrayIndex + 1 now holds the inserted segment. Take a
                            // 4,000-sample segment split at offset 1,000 and followed by 500
                            // pitchless samples: the inserted size is 3,500 and the count is 500.
                            // The loop trims the inserted segment to 3,000, so the two pieces
                            // still cover the original 4,000.
                            while (numRunningBackToRemove > 0)
                            {
                                if (_aFreqAnalysisSegments[freqArrayIndex + 1].uSampledSize <= numRunningBackToRemove)
                                {
                                    numRunningBackToRemove -= (int)_aFreqAnalysisSegments[freqArrayIndex + 1].uSampledSize;
                                    _aFreqAnalysisSegments.RemoveAt(freqArrayIndex + 1);
                                }
                                else
                                {
                                    _aFreqAnalysisSegments[freqArrayIndex + 1].uSampledSize -= (uint)numRunningBackToRemove;
                                    numRunningBackToRemove = 0;
                                }
                            }
                            // Later probes of the same original span now belong to the inserted
                            // piece, which starts at the probe.
                            freqArrayIndex++;
                            samplesProcessed = oversampledStart;
                        }
                    }
                }
                // Continue on, oversampling done.
                if (samplesProcessed + _aFreqAnalysisSegments[freqArrayIndex].uSampledSize >= uWaveBufferLen)
                {
                    uWaveBufferOffset += samplesProcessed;
                    iFreqArrayIndex = freqArrayIndex;
                    return;
                }
                else
                {
                    samplesProcessed += _aFreqAnalysisSegments[freqArrayIndex].uSampledSize;
                }
            } // freq segment by segment
            // This point is reached only when every segment was walked without reaching the end of
            // the buffer.
            uWaveBufferOffset += samplesProcessed;
            iFreqArrayIndex = freqArrayIndex;
        } // oversample frequencies

        /// <summary>
        /// Public entry for full note conversion over the samples from startPos up to but not
        /// including endPos; endPos must not be below startPos. The pinned pointer stays valid
        /// through every stage.
        /// </summary>
        public unsafe void ConvertWaveToNotes(short[] waveBuffer, uint startPos, uint endPos, uint dwSamplesPerSecond, WaveToNotesOptions wtnOptions)
        {
            fixed (short* pWaveBuffer = waveBuffer)
            {
                ConvertWaveToNotesPtr(pWaveBuffer + startPos, endPos - startPos, dwSamplesPerSecond, wtnOptions);
            }
        }

        private unsafe void ConvertWaveToNotesPtr(short* pPWaveBuffer, uint uLenBuffer, uint dwSamplesPerSecond, WaveToNotesOptions wtnOptions)
        {
            _uSamplesPerSecond = dwSamplesPerSecond;
            if (_aWMNotes == null)
            {
                _aWMNotes = new List<WMNote>();
            }
            // Each call converts its own buffer: DetectNotes builds the notes from the first
            // segment on, so the notes and segments of an earlier call are dropped.
            _aWMNotes.Clear();
            // The unpitched time carried toward the next note's start belongs to this buffer
            // alone.
            uMicroSecondsOfNonZeroTimeFailingThreshhold = 0;
            // Filtering and merging start at this index, the first note of this call.
            int iNumNotesStartedWith = _aWMNotes.Count;
            // The bounds are derived from MIDI pitches, as in the frequency analysis. Setting them
            // here also gives the vocal-word chunk size below a lowest frequency to use.
            if (wtnOptions.dLowestFrequencyDetected <= 0.0)
            {
                wtnOptions.dLowestFrequencyDetected = GetFrequencyOfPitch(wtnOptions.iLowestMIDIPitchDetected);
                wtnOptions.dHighestFrequencyDetected = GetFrequencyOfPitch(wtnOptions.iHighestMIDIPitchDetected);
            }

            if (_aFreqAnalysisSegments == null)
            {
                _aFreqAnalysisSegments = new List<FrequencyAnalysisSegment>();
            }
            // Frequency analysis and oversampling run on this buffer, from no segments.
            _aFreqAnalysisSegments.Clear();
            ConvertWaveToFrequenciesPtr(pPWaveBuffer, uLenBuffer, dwSamplesPerSecond, wtnOptions);
            // Oversampling runs only for a positive step size, and the position and index it
            // reports back are not used here.
            if (wtnOptions.iOversampleEveryNSamples > 0)
            {
                uint uWaveBufferOffset = 0;
                int iFreqArrayIndex = 0;
                OversampleFrequencies(pPWaveBuffer, ref uWaveBufferOffset, uLenBuffer, dwSamplesPerSecond, ref iFreqArrayIndex, wtnOptions, wtnOptions.iOversampleEveryNSamples);
            }
            // The stages below run only while the error code is CONVERT_OK.
            if (_eError != WaveToNoteResult.WaveToFrequenciesResult.WTNConvertError.CONVERT_OK)
            {
                return;
            }

            if (wtnOptions.bUseVocalWords)
            {
                // Vocal words are measured in chunks of one lowest-frequency period: at 44,100
                // samples per second and 65.4 Hz the chunks are 674 samples long.
                FindVocalWords(pPWaveBuffer, (int)uLenBuffer, (int)dwSamplesPerSecond, (int)(dwSamplesPerSecond / wtnOptions.dLowestFrequencyDetected), wtnOptions.iVocalWordMinVolumeLevel);
            }
            // The pitch shift runs before note detection because detection reads each segment's
            // dMIDIPitch; the shift does not change dFrequency.
            ShiftFrequencyPitch();
            DetectNotes(dwSamplesPerSecond, wtnOptions);

            // cleanup unwanted notes

            FilterNotes(iNumNotesStartedWith, wtnOptions);
            AdjustNotePitch(iNumNotesStartedWith, wtnOptions);
            // By this point FilterNotes has dropped the notes that were too short, so MergeNotes
            // only lengthens or joins the notes that remain.
            MergeNotes(iNumNotesStartedWith, wtnOptions);

            _eError = WaveToNoteResult.WaveToFrequenciesResult.WTNConvertError.CONVERT_OK;
            return;
        }

        /// <summary>
        /// Splits the buffer into word-like stretches by loudness. Absolute sample values are
        /// summed per chunk of chunkSize samples, and a partial last chunk is kept. A word starts
        /// at the first chunk whose sum reaches minVolumeLevel × chunkSize, is split at a dip once
        /// it has at least five chunks, and ends at a quiet chunk if it has at least five chunks.
        /// Word times are chunk indexes times the chunk length in microseconds, capped at the time
        /// of the buffer's last sample, and the result replaces vocalWords.
        /// </summary>
        public unsafe void FindVocalWords(short* waveBuffer, int bufferLen, int samplesPerSecond, int chunkSize, int minVolumeLevel)
        {

            List<uint> chunkSums = new List<uint>();
            int count = 0;
            uint curr = 0;
            for (short* p = waveBuffer; p < waveBuffer + bufferLen; p++)
            {
                curr += (uint)Math.Abs((int)*p);
                count++;

                if (count % chunkSize == 0)
                {
                    chunkSums.Add(curr);
                    curr = 0;
                }
            }

            if (curr > 0)
            {
                chunkSums.Add(curr);
            }

            vocalWords = new List<VocalWord>();
            bool start = false;
            int startPos = 0;
            int minByWordLen = 5;
            double avgHist = 0;
            int avgSamples = 0;
            // The threshold is given per sample, so it is scaled to a chunk sum: a level of 500
            // with 674-sample chunks needs a sum of 337,000.
            uint minVolumeLevelAdj = (uint)(minVolumeLevel * chunkSize);

            double gapLimitAv = 0.6;
            // For example, 674 samples at 44,100 per second last about 15,283 microseconds.
            double chunkMicroseconds = chunkSize * 1000000.0 / samplesPerSecond;

            // The scan stops two chunks before the end so that i + 2 stays in range. As a result
            // the last two chunks are never examined, and a word still open when the scan ends is
            // not added.
            for (int i = 0; i < chunkSums.Count - 2; i++)
            {
                if (chunkSums[i] >= minVolumeLevelAdj)
                {
                    if (!start || i == chunkSums.Count - 1)
                    {
                        start = true;
                        startPos = i;
                        avgHist = 0;
                        avgSamples = 0;

                    }
                    else if (chunkSums[i] < chunkSums[i + 1] && chunkSums[i] < chunkSums[i + 2] && chunkSums[i] < avgHist * gapLimitAv && i - startPos >= minByWordLen)
                    {
                        // This chunk is a dip: it is quieter than both following chunks and under
                        // 0.6 of the word's running average, after at least five chunks. The word
                        // ends after this chunk, and a new word starts with the next chunk and a
                        // fresh average.
                        vocalWords.Add(new VocalWord((uint)(startPos * chunkMicroseconds),
                                                     (uint)Math.Min((i + 1) * chunkMicroseconds, ((bufferLen - 1) * 1000000.0 / samplesPerSecond))));
                        startPos = i + 1;
                        avgHist = 0;
                        avgSamples = 0;
                    }
                    else
                    {
                        // Running mean of the word's chunks, updated as (mean × n + new) / (n +
                        // 1). The chunk that starts a word or follows a split is not included in
                        // it.
                        avgHist = (avgHist * avgSamples) + chunkSums[i];
                        avgSamples++;
                        avgHist /= avgSamples;
                    }
                }
                else
                {
                    if (start)
                    {
                        // A quiet chunk closes the word at the chunk's start time, but only words
                        // of at least five chunks are kept.
                        if (i - startPos >= minByWordLen)
                        {
                            vocalWords.Add(new VocalWord((uint)(startPos * chunkMicroseconds),
                                                         Math.Min((uint)(i * chunkMicroseconds), (uint)(((bufferLen - 1) * 1000000.0 / samplesPerSecond)))));
                        }
                        start = false;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when a run of consecutive low-volume segments between the two indexes
        /// (inclusive) lasts at least uMaxLowVolumeMicroseconds. Any loud segment restarts the
        /// count, and an empty range returns false. At 44,100 samples per second, segments of 2,205
        /// samples last 50,000 microseconds each, so with a limit of 120,000 the third quiet
        /// segment in a row returns true.
        /// </summary>
        public bool HasDeadSpace(int iFreqIndexStart, int iFreqIndexEnd, uint uSamplesPerSecond, uint uMaxLowVolumeMicroseconds)
        {
            uint lowVolSegmentSize = 0;
            for (var iFreq = iFreqIndexStart; iFreq <= iFreqIndexEnd; iFreq++)
            {
                if (!_aFreqAnalysisSegments[iFreq].bVolumeHighEnough)
                {
                    lowVolSegmentSize += (uint)(_aFreqAnalysisSegments[iFreq].uSampledSize * 1000000.0 / uSamplesPerSecond);
                    if (lowVolSegmentSize >= uMaxLowVolumeMicroseconds)
                    {
                        return true;
                    }
                }
                else
                {
                    lowVolSegmentSize = 0;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the index of the first word that contains both times, bounds inclusive, or -1.
        /// </summary>
        int CompletelyWithinWord(uint uMicrosecondsStart, uint uMicrosecondsEnd)
        {
            for (int i = 0; i < vocalWords.Count; i++)
            {
                if (uMicrosecondsStart >= vocalWords[i].startMicroseconds && uMicrosecondsStart <= vocalWords[i].endMicroseconds &&
                    uMicrosecondsEnd >= vocalWords[i].startMicroseconds && uMicrosecondsEnd <= vocalWords[i].endMicroseconds) {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the index of the first word that contains either time, bounds inclusive, or -1.
        /// A span that covers a whole word without either end inside it does not count.
        /// </summary>
        int WithinWord(uint uMicrosecondsStart, uint uMicrosecondsEnd)
        {
            for (int i = 0; i < vocalWords.Count; i++)
            {
                if (uMicrosecondsStart >= vocalWords[i].startMicroseconds && uMicrosecondsStart <= vocalWords[i].endMicroseconds ||
                    uMicrosecondsEnd >= vocalWords[i].startMicroseconds && uMicrosecondsEnd <= vocalWords[i].endMicroseconds) {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Picks the word that overlaps the span most, scored by the intersection of the two
        /// intervals over their union. For a span from 0 to 100,000 and a word from 50,000 to
        /// 200,000, the overlap is 50,000 of a 200,000 union, a score of 0.25. Only a strictly
        /// higher score replaces the best, so ties keep the earlier word, and -1 means no word
        /// scored above 0.
        /// </summary>
        int FindBestVocalWordIndex(uint start, uint end)
        {
            int retIndex = -1;
            double retValue = 0;
            for (int i = 0; i < vocalWords.Count; i++)
            {
                if (start >= vocalWords[i].startMicroseconds && start <= vocalWords[i].endMicroseconds ||
                    end >= vocalWords[i].startMicroseconds && end <= vocalWords[i].endMicroseconds ||
                    (vocalWords[i].startMicroseconds >= start && vocalWords[i].endMicroseconds <= end) ||
                    vocalWords[i].endMicroseconds >= start && vocalWords[i].endMicroseconds <= end) {

                    uint totalStart = Math.Min(start, vocalWords[i].startMicroseconds);
                    uint totalEnd = Math.Max(end, vocalWords[i].endMicroseconds);
                    uint intersectStart = Math.Max(start, vocalWords[i].startMicroseconds);
                    uint intersectEnd = Math.Min(end, vocalWords[i].endMicroseconds);
                    uint intersect = intersectEnd - intersectStart;
                    uint total = totalEnd - totalStart;

                    double ratioIn = intersect / (double)total;
                    if (ratioIn > retValue)
                    {
                        retValue = ratioIn;
                        retIndex = i;
                    }
                }
            }
            return retIndex;
        }

        /// <summary>
        /// Decides whether a segment may join note iNoteIndex. With vocal words, sharing the same
        /// best-overlapping word is enough. Otherwise the segment is near when there is no dead
        /// space since the note; after dead space, the gap between the note's end and the segment's
        /// start must be under uSkipBlankMaxToAppendSamePitch microseconds. A negative index means
        /// there is no note to join.
        /// </summary>
        bool NearInTimeToNote(int iNoteIndex, bool bDeadSpaceBefore, uint uMicrosecondsStart, uint uMicrosecondsEnd, uint uSkipBlankMaxToAppendSamePitch, bool bUseVocalWords)
        {
            if (iNoteIndex < 0)
            {
                return false;
            }

            if (bUseVocalWords)
            {
                int bestVocalWordIndexPrevNote = FindBestVocalWordIndex(_aWMNotes[iNoteIndex].uMicrosecondsAtTime, _aWMNotes[iNoteIndex].uMicrosecondsAtTime + _aWMNotes[iNoteIndex].uMicrosecondDuration);
                int bestVocalWordIndex = FindBestVocalWordIndex(uMicrosecondsStart, uMicrosecondsEnd);
                if (bestVocalWordIndexPrevNote >= 0 && bestVocalWordIndexPrevNote == bestVocalWordIndex)
                {
                    return true;
                }
            }

            return _aWMNotes.Count > iNoteIndex &&
                                    (!bDeadSpaceBefore ||
                                        bDeadSpaceBefore && ((uMicrosecondsStart - (_aWMNotes[iNoteIndex].uMicrosecondsAtTime + _aWMNotes[iNoteIndex].uMicrosecondDuration))
                                                                < uSkipBlankMaxToAppendSamePitch));
        }

        /// <summary>
        /// Compares two pitches while ignoring whole octaves: the difference is reduced by 12 while
        /// it is above 12 minus the tolerance. With a tolerance of 0.5, pitches 60 and 72.3 differ
        /// by 12.3, which reduces to 0.3, so they match; a difference of 11.8 becomes −0.2, which
        /// also matches.
        /// </summary>
        bool SamePitch(double dPreviousPitch, double dCurrentNotePitch, double dNoteDiffFractionSameNote)
        {
            double dDiff = Math.Abs(dPreviousPitch - dCurrentNotePitch);
            while (dDiff > 12.0 - dNoteDiffFractionSameNote)
            {
                dDiff -= 12.0;
            }

            return (Math.Abs(dDiff) < dNoteDiffFractionSameNote);
        }

        /// <summary>
        /// Returns a weighted average of two pitches after moving the second by whole octaves
        /// toward the first, and reports that shift in iNumOctavesOff. The tolerance is added
        /// before truncating, so a difference slightly under a multiple of 12 counts as that many
        /// octaves. With main 60 at weight 3, second 72.2 at weight 1 and tolerance 0.5, 12.7 / 12
        /// truncates to 1 octave, the second pitch becomes 60.2, and the average is (180 + 60.2) /
        /// 4 = 60.05. Going downward, 47.9 gives −12.6 / 12, which truncates to −1, so it becomes
        /// 59.9.
        /// </summary>
        double CalculateAveragePitchWithOctaveAdjust(double dMainPitch, int iMainNumFreqs, double dSecondPitch, int iSecondNumFreqs, double dNoteDiffFractionSameNote, out int iNumOctavesOff)
        {
            if (Math.Abs(dMainPitch - dSecondPitch) >= dNoteDiffFractionSameNote)
            {
                if (dSecondPitch > dMainPitch)
                {
                    iNumOctavesOff = (int)((dSecondPitch - dMainPitch + dNoteDiffFractionSameNote) / 12.0);
                }
                else
                {
                    iNumOctavesOff = (int)((dSecondPitch - dMainPitch - dNoteDiffFractionSameNote) / 12.0);
                }
                dSecondPitch += -iNumOctavesOff * 12.0;
            }
            else
            {
                iNumOctavesOff = 0;
            }
            return ((dMainPitch * iMainNumFreqs) + (dSecondPitch * iSecondNumFreqs)) / (iMainNumFreqs + iSecondNumFreqs);
        }

        /// <summary>
        /// Duration-weighted mean of the segment volume levels over an inclusive index range.
        /// Segments of 1,000 samples at level 2,000 and 3,000 samples at level 4,000 give 3,500.
        /// The mean is capped so that rounding yields at most 65535.
        /// </summary>
        public ushort ComputeAverageVolume(int iFreqIndexStart, int iFreqIndexEnd)
        {
            double dFirstAverage = 0;
            double totalSoundLenSegment = 0;
            for (int freq = iFreqIndexStart; freq <= iFreqIndexEnd; freq++)
            {
                uint uSoundLength = _aFreqAnalysisSegments[freq].uSampledSize;
                uint usAverage = _aFreqAnalysisSegments[freq].usAverageVolumeLevel;
                dFirstAverage += usAverage * uSoundLength;
                totalSoundLenSegment += uSoundLength;
            }
            dFirstAverage /= totalSoundLenSegment;
            if (dFirstAverage > ((1 << 16) - 2) + 0.5)
            {
                dFirstAverage = ((1 << 16) - 2) + 0.5;
            }
            return (ushort)(dFirstAverage + 0.5);
        }

        /// <summary>
        /// Indexes 0 to 11 are the major keys on roots C up to B in semitone order, and 12 to 23
        /// are the minor keys on the same roots, so each index matches a row of the key tables.
        /// NO_SPECIFIC_KEY, at 24, has no row.
        /// </summary>
        public enum MusicalKey
        {
            C_MAJOR,
            C_SHARP_MAJOR,
            D_MAJOR,
            D_SHARP_MAJOR,
            E_MAJOR,
            F_MAJOR,
            F_SHARP_MAJOR,
            G_MAJOR,
            G_SHARP_MAJOR,
            A_MAJOR,
            A_SHARP_MAJOR,
            B_MAJOR,

            C_MINOR,
            C_SHARP_MINOR,
            D_MINOR,
            D_SHARP_MINOR,
            E_MINOR,
            F_MINOR,
            F_SHARP_MINOR,
            G_MINOR,
            G_SHARP_MINOR,
            A_MINOR,
            A_SHARP_MINOR,
            B_MINOR,

            NO_SPECIFIC_KEY
        }
        /// <summary>
        /// For each of the 24 key rows and 12 pitch classes, the weight that a note of that class
        /// gives the key: 1.0 in key and 0.1 out of key.
        /// </summary>
        private double[,] noteKeyProbabilities;
        /// <summary>
        /// For each key row and pitch class, whether that class belongs to the key's scale.
        /// </summary>
        private bool[,] noteInKey;

        /// <summary>
        /// Builds both tables once. Major rows mark the steps 0, 2, 4, 5, 7, 9 and 11 above the
        /// root; minor row i marks 0, 2, 3, 5, 7, 8 and 10 above root i − 12. Each in-key class
        /// weighs 1.0 and each other class 0.1.
        /// </summary>
        public void SetupNoteKeyProbabilities()
        {
            if (noteInKey == null || noteKeyProbabilities == null)
            {
                noteInKey = new bool[2 * 12, 12];
                noteKeyProbabilities = new double[2 * 12, 12];
                for (int i = 0; i < 12; i++)
                {
                    noteInKey[i, i] = true;
                    noteInKey[i, (i + 1) % 12] = false;
                    noteInKey[i, (i + 2) % 12] = true;
                    noteInKey[i, (i + 3) % 12] = false;
                    noteInKey[i, (i + 4) % 12] = true;
                    noteInKey[i, (i + 5) % 12] = true;
                    noteInKey[i, (i + 6) % 12] = false;
                    noteInKey[i, (i + 7) % 12] = true;
                    noteInKey[i, (i + 8) % 12] = false;
                    noteInKey[i, (i + 9) % 12] = true;
                    noteInKey[i, (i + 10) % 12] = false;
                    noteInKey[i, (i + 11) % 12] = true;

                    for (int d = 0; d < 12; d++)
                    {
                        if (noteInKey[i, d])
                        {
                            noteKeyProbabilities[i, d] = 1.0;
                        }
                        else
                        {
                            noteKeyProbabilities[i, d] = 0.1;
                        }
                    }

                }
                for (int i = 12; i < 2 * 12; i++)
                {
                    noteInKey[i, i % 12] = true;
                    noteInKey[i, (i + 1) % 12] = false;
                    noteInKey[i, (i + 2) % 12] = true;
                    noteInKey[i, (i + 3) % 12] = true;
                    noteInKey[i, (i + 4) % 12] = false;
                    noteInKey[i, (i + 5) % 12] = true;
                    noteInKey[i, (i + 6) % 12] = false;
                    noteInKey[i, (i + 7) % 12] = true;
                    noteInKey[i, (i + 8) % 12] = true;
                    noteInKey[i, (i + 9) % 12] = false;
                    noteInKey[i, (i + 10) % 12] = true;
                    noteInKey[i, (i + 11) % 12] = false;

                    for (int d = 0; d < 12; d++)
                    {
                        if (noteInKey[i, d])
                        {
                            noteKeyProbabilities[i, d] = 1.0;
                        }
                        else
                        {
                            noteKeyProbabilities[i, d] = 0.1;
                        }
                    }

                }



            }
        }
        /// <summary>
        /// Scores all 24 keys by multiplying, for each pitched segment, the weight of its rounded
        /// pitch class, so each out-of-key segment divides a key's score by ten. The highest score
        /// wins and ties go to the lower index, so the result is C major when nothing is pitched.
        /// For example, a segment at pitch 61.4 rounds to 61, which is class 1: C sharp major keeps
        /// its 1.0 while C major drops to 0.1.
        /// </summary>
        public MusicalKey MostLikelyKey()
        {
            SetupNoteKeyProbabilities();
            var keyProbabilities = Enumerable.Repeat(1.0, 2 * 12).ToArray();
            // init to 1 as we have 24 root notes and going to multiply them
            // we need init to 1, so all value to be important

            for (int i = 0; i < _aFreqAnalysisSegments.Count; i++)
            {
                if (_aFreqAnalysisSegments[i].dMIDIPitch <= 0)
                    // exsample for silence
                    continue;
                int note = (int)(_aFreqAnalysisSegments[i].dMIDIPitch + 0.5);
                for (int key = 0; key < keyProbabilities.Length; key++)
                {
                    keyProbabilities[key] *= noteKeyProbabilities[key, note % 12];
                }
            }

            int result = 0;
            for (int key = 1; key < keyProbabilities.Length; key++)
            {
                if (keyProbabilities[key] > keyProbabilities[result])
                {
                    result = key;
                }
            }
            return (MusicalKey)result;
        }

        /// <summary>
        /// Rounds a pitch to a semitone, and when the pitch sits just above the midpoint between
        /// two semitones it prefers the one in the key. The test value is the fractional part of
        /// pitch + 0.5. In C major with a fraction of 0.3, 65.6 gives 66.1, a fractional part of
        /// 0.1; F is in the key and F sharp is not, so the result moves down to 65. A pitch of 65.9
        /// gives 0.4 and stays at 66. Pitches must lie within byte range.
        /// </summary>
        public byte CorrectNoteBasedOnKey(double dAvePitch, MusicalKey musicalKey, double keyCorrectionFraction)
        {
            double dOriginalPitch = dAvePitch + 0.5;
            byte retActualPitch = (byte)dOriginalPitch;
            if (Math.Abs(dOriginalPitch - retActualPitch) < keyCorrectionFraction)
            {
                // if within range, see if it makes sense for it to be in that range and keep it or move it if not.
                byte uJustChoppedOffPitch = (byte)dAvePitch;
                if (!noteInKey[(int)musicalKey, uJustChoppedOffPitch % 12] && noteInKey[(int)musicalKey, (uJustChoppedOffPitch + 1) % 12] && retActualPitch != (uJustChoppedOffPitch + 1))
                {
                    retActualPitch = (byte)(uJustChoppedOffPitch + 1);
                }
                else if (noteInKey[(int)musicalKey, uJustChoppedOffPitch % 12] && !noteInKey[(int)musicalKey, (uJustChoppedOffPitch + 1) % 12] && retActualPitch != uJustChoppedOffPitch)
                {
                    retActualPitch = uJustChoppedOffPitch;
                }
            }
            return retActualPitch;
        }

        /// <summary>
        /// Scores a pitch by how close its position in the sorted list is to the middle: 1 at the
        /// median position, falling linearly to 0 at the start. A pitch not in the list takes the
        /// position where it would be inserted. With 9 pitches the median position is 5, so
        /// position 0 scores 0, position 5 scores 1 and position 9 scores 0.2; an empty list scores
        /// 0.
        /// </summary>
        public double PitchLikelihood(List<int> allPitches, int iOctavePitch)
        {
            // BinarySearch must be on a sorted list
            int index = allPitches.BinarySearch(iOctavePitch);
            if (index < 0)
            {
                index = ~index;
            }
            double medianIndex = (allPitches.Count + 1) / 2.0;
            return 1 - Math.Abs(medianIndex - index) / medianIndex;
        }

        /// <summary>
        /// Collects the pitches of all pitched segments as integers multiplied by one million, so
        /// six decimal places survive, and sorts them for the binary search in PitchLikelihood.
        /// </summary>
        private List<int> CreateListAllPitches()
        {
            var allPitches = new List<int>();
            for (int iFA = 0; iFA < _aFreqAnalysisSegments.Count; iFA++)
            {
                if (_aFreqAnalysisSegments[iFA].dMIDIPitch > 0)
                {
                    allPitches.Add((int)(_aFreqAnalysisSegments[iFA].dMIDIPitch * 1000000));
                }
            }
            allPitches.Sort();
            return allPitches;
        }

        /// <summary>
        /// Groups segments into notes in time order. A pitched segment joins the last note when it
        /// is near in time and has the same pitch, octaves aside. Earlier notes are also searched
        /// back while the notes between them stay short, and a match there absorbs the segment and
        /// discards the notes in between. Each note keeps 21 octave slots of summed confidence, and
        /// its output octave is the slot whose confidence, weighted by pitch likelihood, scores
        /// best. Pitchless segments lengthen the last note or are carried forward to the next
        /// note's start.
        /// </summary>
        private void DetectNotes(uint dwSamplesPerSecond, WaveToNotesOptions wtnOptions)
        {
            // uTotalTime is the start of the current segment, in microseconds from the buffer
            // start.
            uint uTotalTime = 0;
            uint uTimeAdvanced = 0;
            byte ucPitch = 0;
            int iTimesPitchWasSimilarInState = 0;
            // One entry per note: how many segments its middle pitch averages, used as that note's
            // weight when merging.
            var timesOutputSame = new List<int>();
            double dAveragePitch = 0;
            var possibleOctavePitchesSum = new List<double>();
            for (int invPitch = 0; invPitch < (configNoteHistorySize * 2 + 1); invPitch++)
            {
                possibleOctavePitchesSum.Add(0);
            }
            // The octave slots of every note except the last, 21 per note, so the block for note n
            // starts at n × 21; the last note's slots live in possibleOctavePitchesSum.
            var historyPitchSumSeries = new List<double>();
            int lastProgress = 0;
            var allPitches = CreateListAllPitches();
            for (int i = 0; i < _aFreqAnalysisSegments.Count; i++)
            {
                if (progressCallbackFunc != null)
                {
                    int progress = i * 100 / _aFreqAnalysisSegments.Count;
                    if (progress != lastProgress)
                    {
                        progressCallbackFunc.Invoke("Wave-to-Frequency Conversion", progress);
                        lastProgress = progress;
                    }
                }
                // Segment length in microseconds: 2,205 samples at 44,100 per second is 50,000.
                uTimeAdvanced = (uint)(1000000.0 * _aFreqAnalysisSegments[i].uSampledSize / dwSamplesPerSecond);
                if (_aFreqAnalysisSegments[i].dFrequency > 0)
                {
                    dAveragePitch = _aFreqAnalysisSegments[i].dMIDIPitch;
                    bool bDeadSpaceBefore = false;
                    if (_aWMNotes.Count > 0)
                    {
                        bDeadSpaceBefore = HasDeadSpace((int)_aWMNotes[_aWMNotes.Count - 1].uLastFreqSegPos + 1, i - 1, dwSamplesPerSecond, wtnOptions.uMaxLowVolumeMicroseconds);
                    }
                    bool bNearInTimeToNote = NearInTimeToNote(_aWMNotes.Count - 1, bDeadSpaceBefore, uTotalTime, uTotalTime + uTimeAdvanced, wtnOptions.uSkipBlankMaxToAppendSamePitch, wtnOptions.bUseVocalWords);
                    bool appended = false;
                    if (bNearInTimeToNote)
                    {
                        // When the segment has the same pitch as the last note, octaves aside, it
                        // is appended. The note's middle pitch becomes a weighted average, and
                        // iOctaveOffset records how many octaves away the segment lay.
                        appended = SamePitch(_aWMNotes[_aWMNotes.Count - 1].dMiddleOctAvePitch, dAveragePitch, wtnOptions.dNoteDiffFractionSameNote);
                        int iOctaveOffset = 0;
                        double dSameAveragePitchSoFar = dAveragePitch;
                        if (appended)
                        {
                            _aWMNotes[_aWMNotes.Count - 1].dMiddleOctAvePitch = CalculateAveragePitchWithOctaveAdjust(_aWMNotes[_aWMNotes.Count - 1].dMiddleOctAvePitch, timesOutputSame[_aWMNotes.Count - 1], dAveragePitch, 1, wtnOptions.dNoteDiffFractionSameNote, out iOctaveOffset);
                            timesOutputSame[_aWMNotes.Count - 1] = ++timesOutputSame[_aWMNotes.Count - 1];
                            dSameAveragePitchSoFar = _aWMNotes[_aWMNotes.Count - 1].dMiddleOctAvePitch;
                        }
                        // Searches back for an earlier note of this pitch, starting from the
                        // second-to-last note. The search continues while the detected time of the
                        // notes after the candidate stays under uMaxInBetweenNoteSizeToDiscard and
                        // the candidate is near in time. A match means the notes after it were
                        // brief interruptions.
                        if (_aWMNotes.Count >= 2)
                        {
                            int potentialPitchMatch = _aWMNotes.Count - 2;
                            int lastNoteActualIndex;
                            bool bActuallyFoundMatch = false;
                            uint gapNotesSize = _aWMNotes[potentialPitchMatch + 1].uCorrectFreqDuration;
                            while (potentialPitchMatch >= 0 && gapNotesSize < wtnOptions.uMaxInBetweenNoteSizeToDiscard && NearInTimeToNote(potentialPitchMatch, HasDeadSpace((int)_aWMNotes[potentialPitchMatch].uLastFreqSegPos + 1, i - 1, dwSamplesPerSecond, wtnOptions.uMaxLowVolumeMicroseconds), uTotalTime, uTotalTime + uTimeAdvanced, wtnOptions.uSkipBlankMaxToAppendSamePitch, wtnOptions.bUseVocalWords))
                            {
                                if (SamePitch(_aWMNotes[potentialPitchMatch].dMiddleOctAvePitch, dSameAveragePitchSoFar, wtnOptions.dNoteDiffFractionSameNote))
                                {
                                    bActuallyFoundMatch = true;
                                    break;
                                }
                                else
                                {
                                    potentialPitchMatch--;
                                    gapNotesSize += _aWMNotes[potentialPitchMatch + 1].uCorrectFreqDuration;
                                }
                            }
                            if (bActuallyFoundMatch)
                            {
                                // Start of the matched note's slot block in historyPitchSumSeries.
                                lastNoteActualIndex = potentialPitchMatch * (configNoteHistorySize * 2 + 1);
                                // With the segment already on the last note, the matched note's
                                // middle pitch is averaged with the last note's. Its slot block is
                                // shifted into the same octave frame and added to the current
                                // slots, and the two weights are added, so the matched note then
                                // stands for both.
                                if (appended)
                                {
                                    int numOctavesAway = 0;
                                    _aWMNotes[potentialPitchMatch].dMiddleOctAvePitch = CalculateAveragePitchWithOctaveAdjust(_aWMNotes[potentialPitchMatch].dMiddleOctAvePitch, timesOutputSame[potentialPitchMatch], _aWMNotes[_aWMNotes.Count - 1].dMiddleOctAvePitch, timesOutputSame[_aWMNotes.Count - 1], wtnOptions.dNoteDiffFractionSameNote, out numOctavesAway);
                                    if (numOctavesAway > 0)
                                    {
                                        // Shifts the earlier note's octave slots by
                                        // numOctavesAway so they line up with the current note's
                                        // frame. With +1, slot k takes the old slot k + 1 and the
                                        // top slot is zero-filled, and the earlier note's middle
                                        // pitch is raised by 12 to match.
                                        historyPitchSumSeries.RemoveRange(lastNoteActualIndex, numOctavesAway);
                                        for (int iActualPitch = 0; iActualPitch < numOctavesAway; iActualPitch++)
                                        {
                                            historyPitchSumSeries.Insert(lastNoteActualIndex + (configNoteHistorySize * 2 + 1) - numOctavesAway, 0);
                                        }
                                    }
                                    else if (numOctavesAway < 0)
                                    {
                                        // For a negative offset the top -numOctavesAway slots are
                                        // dropped and zeros are inserted at the block start, so
                                        // slot k takes the old slot k + numOctavesAway.
                                        var startClearVal = lastNoteActualIndex + (configNoteHistorySize * 2 + 1) + numOctavesAway; // numOctavesAway is negative already
                                        var endClearVal = (lastNoteActualIndex + configNoteHistorySize * 2 + 1) - 1;
                                        historyPitchSumSeries.RemoveRange(startClearVal, endClearVal - startClearVal + 1);
                                        for (int iActualPitch = 0; iActualPitch < -numOctavesAway; iActualPitch++)
                                        {
                                            historyPitchSumSeries.Insert(lastNoteActualIndex, 0);
                                        }
                                    }
                                    _aWMNotes[potentialPitchMatch].dMiddleOctAvePitch += numOctavesAway * 12.0;
                                    for (int k = 0; k < (configNoteHistorySize * 2 + 1); k++)
                                    {
                                        possibleOctavePitchesSum[k] += historyPitchSumSeries[lastNoteActualIndex + k];
                                    }
                                    timesOutputSame[potentialPitchMatch] += timesOutputSame[_aWMNotes.Count - 1];
                                }
                                else
                                {
                                    // Without an append, the current slots are replaced by the
                                    // matched note's saved slots, and the matched note's middle
                                    // pitch is averaged with this segment alone.
                                    for (int k = 0; k < (configNoteHistorySize * 2 + 1); k++)
                                    {
                                        possibleOctavePitchesSum[k] = historyPitchSumSeries[lastNoteActualIndex + k];
                                    }
                                    _aWMNotes[potentialPitchMatch].dMiddleOctAvePitch = CalculateAveragePitchWithOctaveAdjust(_aWMNotes[potentialPitchMatch].dMiddleOctAvePitch, timesOutputSame[potentialPitchMatch], dAveragePitch, 1, wtnOptions.dNoteDiffFractionSameNote, out iOctaveOffset);
                                    iTimesPitchWasSimilarInState = timesOutputSame[potentialPitchMatch] + 1;
                                }
                                // The matched note becomes the last note. Its block and every
                                // later block leave the history, since its slots now live in
                                // possibleOctavePitchesSum, and the notes after it are dropped
                                // along with their weights.
                                historyPitchSumSeries.RemoveRange(lastNoteActualIndex, historyPitchSumSeries.Count - lastNoteActualIndex);
                                timesOutputSame.RemoveRange(potentialPitchMatch + 1, _aWMNotes.Count - (potentialPitchMatch + 1));
                                _aWMNotes.RemoveRange(potentialPitchMatch + 1, _aWMNotes.Count - (potentialPitchMatch + 1));
                                appended = true;
                            }
                        }
                        if (appended)
                        {
                            // Slot 10 is the note's own octave. iOctaveOffset moves this
                            // segment's confidence to the slot of the octave it was heard in, e.g.
                            // a segment an octave above adds to slot 11.
                            possibleOctavePitchesSum[configNoteHistorySize + iOctaveOffset] += _aFreqAnalysisSegments[i].dConfidence;
                            // The rounded middle pitch is the base that the chosen octave shift is
                            // added to.
                            ucPitch = (byte)(_aWMNotes[_aWMNotes.Count - 1].dMiddleOctAvePitch + 0.5);
                            int iOctavePitchIndex = -1;
                            double dOctavePitchProbab = 0;
                            // Chooses the output octave among candidates from pitch 12 to 103.
                            // Each slot's confidence is scaled by dPitchLikeliFraction ×
                            // likelihood + (1 − dPitchLikeliFraction), and a later slot wins when
                            // its score times dHigherOctaveAdvantage beats the best unscaled
                            // score. With an advantage of 1.2, slot 10 at 1.0 and slot 11 at 0.9
                            // give 1.08 > 1.0, so the octave above is chosen.
                            for (int kPP = 0; kPP < (configNoteHistorySize * 2 + 1); kPP++)
                            {
                                double dOctaveProbability = possibleOctavePitchesSum[kPP];
                                int iOctavePitch = ucPitch + (kPP - configNoteHistorySize) * 12;
                                if (12 <= iOctavePitch && iOctavePitch <= 103)
                                {
                                    var dPitchLikeli = PitchLikelihood(allPitches, iOctavePitch * 1000000);
                                    var dChosEst = wtnOptions.dPitchLikeliFraction * dPitchLikeli + (1 - wtnOptions.dPitchLikeliFraction);
                                    dOctaveProbability *= dChosEst;
                                    if (dOctaveProbability * wtnOptions.dHigherOctaveAdvantage > dOctavePitchProbab)
                                    {
                                        dOctavePitchProbab = dOctaveProbability;
                                        iOctavePitchIndex = kPP;
                                    }
                                }
                            }
                            ucPitch = (byte)(ucPitch + (iOctavePitchIndex - configNoteHistorySize) * 12);

                            // dAveMIDIPitch is the middle pitch moved to the chosen octave, kept
                            // fractional for key correction.
                            _aWMNotes[_aWMNotes.Count - 1].dAveMIDIPitch = _aWMNotes[_aWMNotes.Count - 1].dMiddleOctAvePitch;
                            _aWMNotes[_aWMNotes.Count - 1].dAveMIDIPitch += (iOctavePitchIndex - configNoteHistorySize) * 12;

                        }
                    }
                    if (bNearInTimeToNote && appended)
                    {
                        // The note now ends where this segment ends, so its length includes any
                        // gap skipped over, while uCorrectFreqDuration adds only the pitched time.
                        _aWMNotes[_aWMNotes.Count - 1].uMicrosecondDuration = (uTotalTime + uTimeAdvanced) - _aWMNotes[_aWMNotes.Count - 1].uMicrosecondsAtTime;
                        _aWMNotes[_aWMNotes.Count - 1].uCorrectFreqDuration += uTimeAdvanced;
                        _aWMNotes[_aWMNotes.Count - 1].ucPitch = ucPitch;
                        _aWMNotes[_aWMNotes.Count - 1].uLastFreqSegPos = (uint)i;
                        // The volume is recomputed over all of the note's segments and scaled down
                        // to a byte.
                        ushort usAverage = ComputeAverageVolume((int)_aWMNotes[_aWMNotes.Count - 1].uFirstFreqSegPos, (int)_aWMNotes[_aWMNotes.Count - 1].uLastFreqSegPos);
                        usAverage = (ushort)((usAverage + configNoteVolumeAdaptiveScale / 2) / configNoteVolumeAdaptiveScale); // ROUND
                        if (usAverage > 0xFF)
                        {
                            usAverage = 0xFF;
                        }
                        _aWMNotes[_aWMNotes.Count - 1].ucVolume = (byte)usAverage;
                    }
                    else
                    {
                        // A new note starts at this segment, with the segment's pitch rounded.
                        ucPitch = (byte)(dAveragePitch + 0.5); // round it
                        // A weight left over from an earlier-note match seeds the new note's
                        // count; otherwise the count starts at 1.
                        if (iTimesPitchWasSimilarInState > 0)
                        {
                            timesOutputSame.Add(iTimesPitchWasSimilarInState);
                            iTimesPitchWasSimilarInState = 0;
                        }
                        else
                        {
                            timesOutputSame.Add(1);
                        }
                        ushort usAverage;
                        // When a previous note exists, its slots move into the history. The slots
                        // then restart with this segment's confidence in the note's own octave,
                        // slot 10.
                        if (_aWMNotes.Count > 0)
                        {
                            for (int invPitch = 0; invPitch < (configNoteHistorySize * 2 + 1); invPitch++)
                            {
                                historyPitchSumSeries.Add(possibleOctavePitchesSum[invPitch]);
                                possibleOctavePitchesSum[invPitch] = 0;
                            }
                        }
                        possibleOctavePitchesSum[configNoteHistorySize] = _aFreqAnalysisSegments[i].dConfidence;
                        _aWMNotes.Add(new WMNote());
                        _aWMNotes[_aWMNotes.Count - 1].dAveMIDIPitch = dAveragePitch;
                        _aWMNotes[_aWMNotes.Count - 1].dMiddleOctAvePitch = dAveragePitch;
                        _aWMNotes[_aWMNotes.Count - 1].ucPitch = ucPitch;
                        _aWMNotes[_aWMNotes.Count - 1].uMicrosecondDuration = uTimeAdvanced;
                        _aWMNotes[_aWMNotes.Count - 1].uCorrectFreqDuration = uTimeAdvanced;
                        _aWMNotes[_aWMNotes.Count - 1].uMicrosecondsAtTime = uTotalTime;
                        _aWMNotes[_aWMNotes.Count - 1].uFirstFreqSegPos = (uint)i;
                        _aWMNotes[_aWMNotes.Count - 1].uLastFreqSegPos = _aWMNotes[_aWMNotes.Count - 1].uFirstFreqSegPos;
                        usAverage = ComputeAverageVolume((int)_aWMNotes[_aWMNotes.Count - 1].uFirstFreqSegPos, (int)_aWMNotes[_aWMNotes.Count - 1].uLastFreqSegPos);

                        usAverage = (ushort)((usAverage + configNoteVolumeAdaptiveScale / 2) / configNoteVolumeAdaptiveScale); // ROUND
                        // A new note is never silent: its volume is clamped to the range 1 to 255.
                        usAverage = Math.Min(Math.Max((ushort)1, usAverage), (ushort)0xFF);
                        if (usAverage > 0xFF)
                        {
                            usAverage = 0xFF;
                        }
                        _aWMNotes[_aWMNotes.Count - 1].ucVolume = (byte)usAverage;
                        // Loud unpitched time just before the note is added to its front. The
                        // carry counts only segments already passed, so the start never moves
                        // before time zero.
                        if (!wtnOptions.bUseVocalWords && uMicroSecondsOfNonZeroTimeFailingThreshhold > 0)
                        {
                            // When not using vocal words, this catches some buffer beginnings that might be relevant.
                            _aWMNotes[_aWMNotes.Count - 1].uMicrosecondsAtTime -= uMicroSecondsOfNonZeroTimeFailingThreshhold;
                            _aWMNotes[_aWMNotes.Count - 1].uMicrosecondDuration += uMicroSecondsOfNonZeroTimeFailingThreshhold;
                            uMicroSecondsOfNonZeroTimeFailingThreshhold = 0;
                        }
                    }
                }
                else
                {
                    if (_aFreqAnalysisSegments[i].bVolumeHighEnough)
                    {
                        // A loud but pitchless segment is absorbed by the last note if that note
                        // is still shorter than uMinOutNoteMicroseconds; otherwise its time waits
                        // to be added in front of the next note.
                        if (_aWMNotes.Count > 0 && _aWMNotes[_aWMNotes.Count - 1].uMicrosecondDuration < wtnOptions.uMinOutNoteMicroseconds)
                        {
                            _aWMNotes[_aWMNotes.Count - 1].uMicrosecondDuration += uTimeAdvanced;
                            _aWMNotes[_aWMNotes.Count - 1].uLastFreqSegPos += 1;
                        }
                        else
                        {
                            // what we want to do here is adjust the starting time by this amount
                            uMicroSecondsOfNonZeroTimeFailingThreshhold += uTimeAdvanced;
                        }
                    }
                    else
                    {
                        // For a quiet segment the carry is dropped, and a segment shorter than
                        // uBlankMaxToAppend lengthens the last note.
                        uMicroSecondsOfNonZeroTimeFailingThreshhold = 0;
                        if (uTimeAdvanced < wtnOptions.uBlankMaxToAppend && _aWMNotes.Count > 0)
                        {
                            _aWMNotes[_aWMNotes.Count - 1].uMicrosecondDuration += uTimeAdvanced;
                            _aWMNotes[_aWMNotes.Count - 1].uLastFreqSegPos += 1;
                        }
                    }
                }
                uTotalTime += uTimeAdvanced;
            }
        }

        /// <summary>
        /// Nudges every segment's MIDI pitch when the confident segments lean clearly to one side
        /// of the semitone grid. Only segments with confidence of 0.7 or more are counted; a
        /// positive distance to the rounded pitch means the pitch lies below its semitone, and an
        /// exact semitone counts with the other side. If one side outnumbers the other more than
        /// fourfold (using integer division), every pitch moves by that side's mean distance. For
        /// example, 20 below with a mean distance of 0.2 against 4 above gives 20 / 4 = 5 &gt; 4,
        /// so every pitch rises by 0.2.
        /// </summary>
        void ShiftFrequencyPitch()
        {
            double dLowerAverage = 0;
            double dHigherAverage = 0;
            int iLowerAmount = 0;
            int iHigherAmount = 0;
            for (int iF = 0; iF < _aFreqAnalysisSegments.Count; iF++)
            {
                if (_aFreqAnalysisSegments[iF].dConfidence >= 0.7)
                {
                    double dDiff = Math.Round(_aFreqAnalysisSegments[iF].dMIDIPitch) - _aFreqAnalysisSegments[iF].dMIDIPitch;
                    if (dDiff > 0)
                    {
                        dHigherAverage += dDiff;
                        iHigherAmount += 1;
                    }
                    else
                    {
                        dLowerAverage += dDiff;
                        iLowerAmount += 1;
                    }
                }
            }

            if (iHigherAmount / 4 > iLowerAmount)
            {
                dHigherAverage /= iHigherAmount;
                for (int i = 0; i < _aFreqAnalysisSegments.Count; i++)
                {
                    _aFreqAnalysisSegments[i].dMIDIPitch += dHigherAverage;
                }
            }
            else if (iLowerAmount / 4 > iHigherAmount)
            {
                dLowerAverage /= iLowerAmount;
                for (int i = 0; i < _aFreqAnalysisSegments.Count; i++)
                {
                    _aFreqAnalysisSegments[i].dMIDIPitch += dLowerAverage;
                }
            }

        }

        void AdjustNotePitch(int iNumNotesStartedWith, WaveToNotesOptions wtnOptions)
        {
        }

        /// <summary>
        /// Tidies note timing. With vocal words, each note that overlaps a word absorbs the
        /// following notes that share its pitch and word. Its span is then stretched to cover the
        /// word, without starting before the previous note ends or running into the next note.
        /// Without vocal words, notes shorter than uMinOutNoteMicroseconds are lengthened to that
        /// minimum, but not past the next note's start.
        /// </summary>
        private void MergeNotes(int iNumNotesStartedWith, WaveToNotesOptions wtnOptions)
        {
            if (wtnOptions.bUseVocalWords)
            {
                for (int i = iNumNotesStartedWith; i < _aWMNotes.Count; i++)
                {
                    int wordNum = FindBestVocalWordIndex(_aWMNotes[i].uMicrosecondsAtTime, _aWMNotes[i].uMicrosecondsAtTime + _aWMNotes[i].uMicrosecondDuration);
                    if (wordNum >= 0)
                    {
                        // j-- and j++ cancel, so j stays at i + 1: each pass compares the note
                        // right after i, and RemoveAt moves the next note into that place.
                        for (int j = i + 1; j < _aWMNotes.Count; j--, j++)
                        {
                            uint uEndTime = _aWMNotes[j].uMicrosecondsAtTime + _aWMNotes[j].uMicrosecondDuration - 1;
                            if (FindBestVocalWordIndex(_aWMNotes[j].uMicrosecondsAtTime, uEndTime) != wordNum ||
                                _aWMNotes[i].ucPitch != _aWMNotes[j].ucPitch)
                            {
                                break;
                            }
                            // Note i now ends one microsecond before note j's end. It also takes
                            // on j's detected time and last segment, and its volume becomes the
                            // mean of the two volumes.
                            _aWMNotes[i].uMicrosecondDuration = uEndTime - _aWMNotes[i].uMicrosecondsAtTime;
                            _aWMNotes[i].uLastFreqSegPos = _aWMNotes[j].uLastFreqSegPos;
                            _aWMNotes[i].ucVolume = (byte)((_aWMNotes[i].ucVolume + _aWMNotes[j].ucVolume) / 2);
                            _aWMNotes[i].uCorrectFreqDuration += _aWMNotes[j].uCorrectFreqDuration;
                            _aWMNotes.RemoveAt(j);
                        }
                        // The note starts no later than its word starts, but not before the
                        // previous note ends.
                        _aWMNotes[i].uMicrosecondsAtTime = Math.Min(vocalWords[wordNum].startMicroseconds, _aWMNotes[i].uMicrosecondsAtTime);
                        if (i > 0)
                        {
                            uint uMaxStartTime = _aWMNotes[i - 1].uMicrosecondsAtTime + _aWMNotes[i - 1].uMicrosecondDuration;
                            _aWMNotes[i].uMicrosecondsAtTime = Math.Max(uMaxStartTime, _aWMNotes[i].uMicrosecondsAtTime);
                        }
                        // The duration grows to reach the word's end if it is shorter than that,
                        // and is then cut so that the note ends no later than the next note
                        // begins.
                        uint uMaxDuration = vocalWords[wordNum].endMicroseconds - _aWMNotes[i].uMicrosecondsAtTime;
                        _aWMNotes[i].uMicrosecondDuration = Math.Max(uMaxDuration, _aWMNotes[i].uMicrosecondDuration);
                        if (i < _aWMNotes.Count - 1)
                        {
                            uint uRuntime = _aWMNotes[i + 1].uMicrosecondsAtTime - _aWMNotes[i].uMicrosecondsAtTime;
                            _aWMNotes[i].uMicrosecondDuration = Math.Min(uRuntime, _aWMNotes[i].uMicrosecondDuration);
                        }
                    }
                }
            }
            else
            {
                for (int i = iNumNotesStartedWith; i < _aWMNotes.Count; i++)
                {
                    if (_aWMNotes[i].uMicrosecondDuration < wtnOptions.uMinOutNoteMicroseconds)
                    {
                        uint uDurationUsed = wtnOptions.uMinOutNoteMicroseconds;
                        if (i + 1 < _aWMNotes.Count)
                        {
                            uint uDeltaTimeUsed = _aWMNotes[i + 1].uMicrosecondsAtTime - _aWMNotes[i].uMicrosecondsAtTime;
                            if (uDurationUsed > uDeltaTimeUsed)
                            {
                                uDurationUsed = uDeltaTimeUsed;
                            }
                        }
                        _aWMNotes[i].uMicrosecondDuration = uDurationUsed;
                    }
                }
            }
        }

        /// <summary>
        /// Drops notes whose pitched time is under uMinInputNoteActualDetectedDuration or whose
        /// pitch equals the lowest detectable MIDI pitch. Indexes are collected first and removed
        /// from last to first, so the earlier indexes stay valid.
        /// </summary>
        void FilterNotes(int iNumNotesStartedWith, WaveToNotesOptions wtnOptions)
        {
            List<int> removeWMNotes = null;
            for (int i = iNumNotesStartedWith; i < _aWMNotes.Count; i++)
            {
                if (_aWMNotes[i].uCorrectFreqDuration < wtnOptions.uMinInputNoteActualDetectedDuration ||
                    _aWMNotes[i].ucPitch == wtnOptions.iLowestMIDIPitchDetected)
                {
                    if (removeWMNotes == null)
                    {
                        removeWMNotes = new List<int>();
                    }
                    removeWMNotes.Add(i);
                }
            }
            if (removeWMNotes != null && removeWMNotes.Count > 0)
            {
                for (int i = removeWMNotes.Count - 1; i >= 0; i--)
                {
                    _aWMNotes.RemoveAt(removeWMNotes[i]);
                }
            }
        }

        /// <summary>
        /// Does nothing unless a key and a positive fraction are given. Otherwise it corrects every
        /// note and re-estimates the key from the corrected pitches.
        /// </summary>
        public void CorrectNotesBasedOnKey(ref MusicalKey  musicalKey, double keyCorrectionFraction, WaveToNoteOptions.WaveToNotesOptions wtnOpt)
        {
            // CorrectNoteBasedOnKey and the scoring below read the key tables, so they are built
            // here if no earlier call has built them.
            SetupNoteKeyProbabilities();
            if (musicalKey != MusicalKey.NO_SPECIFIC_KEY && keyCorrectionFraction > 0)
            {
                // Each note is rounded again from its fractional pitch, replacing the pitch that
                // DetectNotes chose.
                for (int m = 0; m < _aWMNotes.Count; m++)
                {
                    _aWMNotes[m].ucPitch = CorrectNoteBasedOnKey(_aWMNotes[m].dAveMIDIPitch, musicalKey, keyCorrectionFraction);
                }
                // and then choose the new key if we already know the first key by specific notes found in the music
                var keyProbabilities = Enumerable.Repeat(1.0, 2 * 12).ToArray();
                // Key scores from the corrected notes: the same product as in MostLikelyKey, but
                // taken over notes rather than segments.
                for(int i=0; i< _aWMNotes.Count; i++)
                {
                    for(int key=0; key< keyProbabilities.Length; key++)
                    {
                        // _aWMNotes[i].ucPitch % 12 is the pitch index (first 12 dims in noteKeyProbabilities)
                        keyProbabilities[key] *= noteKeyProbabilities[key, _aWMNotes[i].ucPitch % 12];

                    }
                }

                // Tie order: the major keys come first, ordered by how many sharps or flats their
                // signatures need, from C to F sharp, and the minor keys follow on the same roots.
                // Only a strictly higher score replaces the best, so the key listed earlier wins a
                // tie.
                var sequence = new List<int> {
                    (int)MusicalKey.C_MAJOR, (int)MusicalKey.F_MAJOR, (int)MusicalKey.G_MAJOR, (int)MusicalKey.A_SHARP_MAJOR,
                    (int)MusicalKey.D_MAJOR, (int)MusicalKey.D_SHARP_MAJOR, (int)MusicalKey.A_MAJOR, (int)MusicalKey.G_SHARP_MAJOR,
                    (int)MusicalKey.E_MAJOR, (int)MusicalKey.C_SHARP_MAJOR, (int)MusicalKey.B_MAJOR, (int)MusicalKey.F_SHARP_MAJOR,
                    (int)MusicalKey.C_MINOR, (int)MusicalKey.F_MINOR, (int)MusicalKey.G_MINOR, (int)MusicalKey.A_SHARP_MINOR,
                    (int)MusicalKey.D_MINOR, (int)MusicalKey.D_SHARP_MINOR, (int)MusicalKey.A_MINOR, (int)MusicalKey.G_SHARP_MINOR,
                    (int)MusicalKey.E_MINOR, (int)MusicalKey.C_SHARP_MINOR, (int)MusicalKey.B_MINOR, (int)MusicalKey.F_SHARP_MINOR
                };
                int bestKey = -1;
                for(int k=0;k<keyProbabilities.Length;k++)
                {
                    if (bestKey == -1 || keyProbabilities[sequence[k]] > keyProbabilities[bestKey])
                    {
                        bestKey = sequence[k];
                    }
                }
                musicalKey = (MusicalKey)bestKey;
            }
        }

        /// <summary>
        /// Counts the distinct pitch classes among the notes: pitches 60, 72 and 64 give 2.
        /// </summary>
        public int NumUniqueNotes(List<WMNote> notes)
        {
            bool[] uniques = new bool[12];
            int numUniques = 0;
            foreach (var note in notes)
            {
                if (!uniques[note.ucPitch % 12])
                {
                    numUniques++;
                    uniques[note.ucPitch % 12] = true;
                }
            }
            return numUniques;
        }
    }
}
