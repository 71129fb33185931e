/*
 * Runs the wave-to-note converter on synthetic sung tones. AddTone writes harmonic tones with
 * fades into a 16-bit buffer, and DefaultOpts supplies the detection options. Each test then
 * drives full conversion, frequency analysis, key correction or the wavelet pitch finder directly,
 * and checks the pitches, timings or key. The second test reuses one converter for two takes, so
 * after each conversion the note list must hold that take's notes alone.
 */
using System;
using System.Collections.Generic;
using WaveToNoteOptions;
using WaveToNoteResult;
using Xunit;
using WTN = WaveToNote.WaveToNote;

namespace RenroRel.Tests
{
	public class WaveToNoteTests
	{
		const int iRate = 44100;

		// A sung-like tone: the fundamental and harmonics 2..iHarmonics at 1/h, 10 ms fades.
		static void AddTone( short[] wave, int iStart, int iLen, double dHz, int iHarmonics )
		{
			for( int i = 0; i < iLen; i++ )
			{
				double v = 0;
				for( int h = 1; h <= iHarmonics; h++ )
					v += Math.Sin( 2 * Math.PI * dHz * h * i / iRate ) / h;
				// The linear fade covers the first and last 441 samples (10 ms at 44100). At i =
				// 220 it is about 0.5. With 4 harmonics, v peaks near 1 + 1/2 + 1/3 + 1/4 ≈ 2.08,
				// so 9000 × 2.08 ≈ 18750 stays inside the short range.
				double dFade = Math.Min( 1.0, Math.Min( i, iLen - i ) / ( iRate * 0.01 ) );
				wave[iStart + i] = (short)( v * 9000 * dFade );
			}
		}

		// As SongUI.GetUserWTNOpts builds them from the default settings (pitches 48..72, 16, 16, 100).
		static WaveToNotesOptions DefaultOpts()
		{
			var o = new WaveToNotesOptions();
			// The 48..72 range is widened by two semitones on each side.
			o.iLowestMIDIPitchDetected = 48 - 2;
			o.iHighestMIDIPitchDetected = 72 + 2;
			o.dLowestFrequencyDetected = 0;
			o.dHighestFrequencyDetected = 0;
			// 2000000 / 16 gives 125000 µs, a 125 ms minimum note.
			o.uMinInputNoteActualDetectedDuration = (uint)( 2000000.0 / 16 );
			o.uMinOutNoteMicroseconds = (uint)( 2000000.0 / 16 );
			o.uMinimumVolumeLevel = 100;
			return o;
		}

		[Fact]
		public void SungTonesBecomeTheirNotesInCMajor()
		{
			int[] aPitches = { 60, 64, 67, 72, 67 };
			// iNote is 22050 samples (500 ms) and iStep is 28665 samples (650 ms), leaving a 150
			// ms silence between tones. This is why starts are checked at n × 650 ± 40 ms and
			// durations at 400..600 ms.
			int iNote = iRate / 2, iStep = iNote + iRate * 15 / 100;
			short[] wave = new short[iStep * aPitches.Length];
			for( int n = 0; n < aPitches.Length; n++ )
				AddTone( wave, n * iStep, iNote, WTN.GetFrequencyOfPitch( aPitches[n] ), 4 );

			var o = DefaultOpts();
			var w = new WTN();
			w.ConvertWaveToNotes( wave, 0, (uint)wave.Length, iRate, o );

			Assert.Equal( WaveToFrequenciesResult.WTNConvertError.CONVERT_OK, w._eError );
			Assert.Equal( aPitches.Length, w._aWMNotes.Count );
			for( int n = 0; n < aPitches.Length; n++ )
			{
				Assert.Equal( aPitches[n], w._aWMNotes[n].ucPitch );
				Assert.InRange( w._aWMNotes[n].uMicrosecondsAtTime / 1000.0, n * 650 - 40, n * 650 + 40 );
				Assert.InRange( w._aWMNotes[n].uMicrosecondDuration / 1000.0, 400, 600 );
			}
			var key = w.MostLikelyKey();
			Assert.Equal( WTN.MusicalKey.C_MAJOR, key );
			// The key re-estimated from the corrected notes may be C major itself.
			w.CorrectNotesBasedOnKey( ref key, 0.5, o );
			Assert.Equal( WTN.MusicalKey.C_MAJOR, key );
		}

		[Fact]
		public void EachTakeBecomesItsOwnNotesWithTheTuningTakenOut()
		{
			// Sung a third of a semitone sharp throughout: the tuning shift brings the notes back.
			int iNote = iRate / 2, iStep = iNote + iRate * 15 / 100;
			// dSharp is added to the MIDI pitch before the frequency is taken, so 0.33 makes every
			// tone a third of a semitone sharp.
			Func<int[], double, short[]> take = ( aPitches, dSharp ) =>
			{
				short[] wave = new short[iStep * aPitches.Length];
				for( int n = 0; n < aPitches.Length; n++ )
					AddTone( wave, n * iStep, iNote, WTN.GetFrequencyOfPitch( aPitches[n] + dSharp ), 4 );
				return wave;
			};
			var w = new WTN();
			short[] first = take( new[] { 60, 64, 67 }, 0.33 );
			w.ConvertWaveToNotes( first, 0, (uint)first.Length, iRate, DefaultOpts() );
			Assert.Equal( new byte[] { 60, 64, 67 }, w._aWMNotes.ConvertAll( m => m.ucPitch ) );
			// A second take on the same converter gives the notes of that take alone.
			short[] second = take( new[] { 62, 65 }, 0 );
			w.ConvertWaveToNotes( second, 0, (uint)second.Length, iRate, DefaultOpts() );
			Assert.Equal( new byte[] { 62, 65 }, w._aWMNotes.ConvertAll( m => m.ucPitch ) );
		}

		[Fact]
		public void WaveletOnlyFindsTheToneAfterSilence()
		{
			// A quarter second of silence, then A3.
			short[] wave = new short[iRate];
			// The tone starts at sample 11025 and runs to the end of the buffer.
			AddTone( wave, iRate / 4, iRate * 3 / 4, 220.0, 4 );
			var o = DefaultOpts();
			o.eToFreqMethod = WaveToFrequenciesOptions.ToFreqMethod.TO_FREQ_W;
			var w = new WTN();
			w.ConvertWaveToFrequencies( wave, 0, (uint)wave.Length, iRate, o );
			Assert.Contains( w._aFreqAnalysisSegments, f => f.bWaveletMethod && Math.Abs( f.dFrequency - 220.0 ) < 3 );
		}

		[Fact]
		public void KeyCorrectionMovesAnOutOfKeyNote()
		{
			var w = new WTN();
			w._aWMNotes = new List<WMNote>();
			// 60.6 is closer to 61 than to 60, so plain rounding would put it on C sharp.
			foreach( double d in new[] { 60.6, 64, 67 } )
				w._aWMNotes.Add( new WMNote { dAveMIDIPitch = d } );
			var key = WTN.MusicalKey.C_MAJOR;
			w.CorrectNotesBasedOnKey( ref key, 0.5, DefaultOpts() );
			// 60.6 rounds to C sharp, out of C major: it goes down to C.
			Assert.Equal( new byte[] { 60, 64, 67 }, w._aWMNotes.ConvertAll( m => m.ucPitch ) );
		}

		[Theory]
		[InlineData( 220.0, 1 )]
		[InlineData( 196.0, 6 )]
		public unsafe void WaveletFindsToneFrequency( double dHz, int iHarmonics )
		{
			// n is the sample count the wavelet finder reports for the frequency of pitch 46,
			// truncated to an integer. The buffer is three times n so that the middle n samples
			// clear both fades.
			int n = wvl.WltP.numSamplesNeeded( (int)WTN.GetFrequencyOfPitch( 46 ), iRate );
			short[] wave = new short[3 * n];
			AddTone( wave, 0, 3 * n, dHz, iHarmonics );
			double[] x = Array.ConvertAll( wave, s => (double)s );
			double hz, conf;
			// The middle third, clear of the fades.
			fixed( double* p = x )
				wvl.WltP.wvlP( p + n, n, iRate, out hz, out conf );
			Assert.InRange( hz, dHz * 0.99, dHz * 1.01 );
			// The confidence must reach at least the default wavelet minimum from the options.
			Assert.InRange( conf, new WaveToFrequenciesOptions().dWaveletConfidenceMin, 1.0 );
		}
	}
}
