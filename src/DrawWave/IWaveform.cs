namespace DrawWave
{
  /// <summary>
  /// A wave held in memory as 16-bit samples, as the wave track drawers and the audio player read
  /// it. Sample indexes count per channel from the start of the wave.
  /// </summary>
  public interface IWaveform
  {
    string GetFileName();

    int NumChannels();

    /// <summary>
    /// Length of the wave in seconds.
    /// </summary>
    double SecondsLength { get; }

    /// <summary>
    /// The sample index at dTime seconds.
    /// </summary>
    int TimeToIndex(double dTime);

    /// <summary>
    /// Smallest and largest sample from startIndex to endIndex inclusive, and the means of the
    /// samples at or below zero (minAvg) and above zero (maxAvg).
    /// </summary>
    void SectionMinMaxAvg(int channel, int startIndex, int endIndex, out short min, out short max, out short minAvg, out short maxAvg);
  }
}
