using System;
using System.Collections.Generic;

namespace wvl
{
    /// <summary>
    /// Time-domain wavelet pitch tracking (Larson and Maddox). Each level finds the first peak after
    /// every zero crossing, takes the mode of the distances between peaks, and then halves the
    /// signal with a Haar approximation. Two levels whose modes agree give the period.
    /// </summary>
    public static class WltP
    {
        /// <summary>
        /// The highest frequency tracked. The minimum peak distance delta at level j is
        /// sampleRate / (2^j × dMaxFrequency).
        /// </summary>
        private const double dMaxFrequency = 3000;
        private const int iMaxLevels = 6;
        /// <summary>
        /// Each peak is measured to the next 3, so multiples of the period are counted too.
        /// </summary>
        private const int iDifferenceLevels = 3;
        /// <summary>
        /// A peak counts only when it reaches this fraction of the level's highest (or lowest)
        /// value.
        /// </summary>
        private const double dMaximaThresholdRatio = 0.75;
        /// <summary>
        /// A distance agrees when it is within this fraction of the mode (or 1 sample) of a whole
        /// number of periods. Delta itself is too wide for this: noise would agree.
        /// </summary>
        private const double dAgreeFraction = 0.05;
        /// <summary>
        /// Periods of the lowest frequency in one analysed buffer.
        /// </summary>
        private const int iPeriodsNeeded = 4;
        /// <summary>
        /// WaveToNote copies the samples into a buffer of this size.
        /// </summary>
        private const int iMaxSamples = 64 * 1024;

        /// <summary>
        /// Four periods of the lowest frequency: 44100 Hz with 116 Hz needs 1521 samples.
        /// </summary>
        public static int numSamplesNeeded(int lowestHz, int sampleRate)
        {
            int iNeeded = (int)Math.Ceiling((double)iPeriodsNeeded * sampleRate / lowestHz);
            return Math.Min(iNeeded, iMaxSamples);
        }

        /// <summary>
        /// hz is 0 and confidence 0 when no two levels agree. Otherwise confidence is the fraction
        /// of peak distances that lie near a whole number of periods, taken from the better of the
        /// two agreeing levels.
        /// </summary>
        public static unsafe void wvlP(double* x, int n, int sampleRate, out double hz, out double confidence)
        {
            hz = 0;
            confidence = 0;
            double dMean = 0;
            for (int i = 0; i < n; i++)
            {
                dMean += x[i];
            }
            dMean /= n;
            // The levels are worked in this copy so the caller's samples stay as they were.
            double[] a = new double[n];
            for (int i = 0; i < n; i++)
            {
                a[i] = x[i] - dMean;
            }

            int iLen = n;
            double dLastMode = 0;
            double dLastConfidence = 0;
            var maxima = new List<int>();
            var minima = new List<int>();
            var distances = new List<int>();
            for (int level = 0; level < iMaxLevels && iLen >= 2; level++)
            {
                int delta = Math.Max(1, (int)(sampleRate / ((1 << level) * dMaxFrequency)));
                double dMax = double.MinValue, dMin = double.MaxValue;
                for (int i = 0; i < iLen; i++)
                {
                    dMax = Math.Max(dMax, a[i]);
                    dMin = Math.Min(dMin, a[i]);
                }
                double dMaxThresh = dMax * dMaximaThresholdRatio;
                double dMinThresh = dMin * dMaximaThresholdRatio;

                // Only the first peak above the threshold after a rising crossing, and the first
                // trough after a falling one, at least delta from the one before.
                maxima.Clear();
                minima.Clear();
                bool bLookForMax = false, bLookForMin = false;
                for (int i = 1; i < iLen - 1; i++)
                {
                    if (a[i - 1] < 0 && a[i] >= 0)
                    {
                        bLookForMax = true;
                        bLookForMin = false;
                    }
                    else if (a[i - 1] > 0 && a[i] <= 0)
                    {
                        bLookForMin = true;
                        bLookForMax = false;
                    }
                    if (bLookForMax && a[i] >= a[i - 1] && a[i] > a[i + 1] && a[i] >= dMaxThresh)
                    {
                        if (maxima.Count == 0 || i - maxima[maxima.Count - 1] >= delta)
                        {
                            maxima.Add(i);
                        }
                        bLookForMax = false;
                    }
                    if (bLookForMin && a[i] <= a[i - 1] && a[i] < a[i + 1] && a[i] <= dMinThresh)
                    {
                        if (minima.Count == 0 || i - minima[minima.Count - 1] >= delta)
                        {
                            minima.Add(i);
                        }
                        bLookForMin = false;
                    }
                }

                distances.Clear();
                foreach (var extrema in new[] { maxima, minima })
                {
                    for (int i = 0; i < extrema.Count; i++)
                    {
                        for (int j = 1; j <= iDifferenceLevels && i + j < extrema.Count; j++)
                        {
                            distances.Add(extrema[i + j] - extrema[i]);
                        }
                    }
                }

                double dMode = 0;
                double dConfidence = 0;
                if (distances.Count > 0)
                {
                    // The mode is the distance with the most others within delta, ties to the
                    // shorter, then averaged over that neighbourhood.
                    int iBestCount = 0, iBestDistance = 0;
                    foreach (int d in distances)
                    {
                        int iCount = 0;
                        foreach (int d2 in distances)
                        {
                            if (Math.Abs(d2 - d) <= delta)
                            {
                                iCount++;
                            }
                        }
                        if (iCount > iBestCount || (iCount == iBestCount && d < iBestDistance))
                        {
                            iBestCount = iCount;
                            iBestDistance = d;
                        }
                    }
                    int iSum = 0;
                    foreach (int d in distances)
                    {
                        if (Math.Abs(d - iBestDistance) <= delta)
                        {
                            iSum += d;
                        }
                    }
                    dMode = (double)iSum / iBestCount;

                    int iAgree = 0;
                    double dAgreeWithin = Math.Max(1, dMode * dAgreeFraction);
                    foreach (int d in distances)
                    {
                        double dPeriods = Math.Max(1, Math.Round(d / dMode));
                        if (Math.Abs(d - dPeriods * dMode) <= dAgreeWithin)
                        {
                            iAgree++;
                        }
                    }
                    dConfidence = (double)iAgree / distances.Count;
                }

                // The level above has twice the samples, so its mode is twice this one.
                if (dMode > 0 && dLastMode > 0 && Math.Abs(dMode - dLastMode / 2) <= delta)
                {
                    hz = sampleRate / (dLastMode * (1 << (level - 1)));
                    confidence = Math.Max(dConfidence, dLastConfidence);
                    return;
                }
                dLastMode = dMode;
                dLastConfidence = dConfidence;

                // Haar approximation: each pair of samples becomes its average.
                iLen /= 2;
                for (int i = 0; i < iLen; i++)
                {
                    a[i] = (a[2 * i] + a[2 * i + 1]) / 2;
                }
            }
        }
    }
}
