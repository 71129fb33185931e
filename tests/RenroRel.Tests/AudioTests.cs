using System;
using System.IO;
using System.Linq;
using DrawWave;
using NAudio.Wave;
using Xunit;

namespace RenroRel.Tests
{
	public class AudioTests
	{
		static readonly int[] aiWave = { -1, -3, 2, 4, 3 };

		// min, max, mean of samples <= 0, mean of samples > 0 over 0..4, in units of the format's scale.
		static void CheckSection( IWaveform w, int iCh, double dScale )
		{
			short min, max, minAvg, maxAvg;
			w.SectionMinMaxAvg( iCh, 0, 4, out min, out max, out minAvg, out maxAvg );
			Assert.Equal( new[] { -3.0, 4, -2, 3 }.Select( d => d * dScale ), new double[] { min, max, minAvg, maxAvg }, new Near() );
		}

		class Near : System.Collections.Generic.IEqualityComparer<double>
		{
			public bool Equals( double a, double b ) { return Math.Abs( a - b ) <= 1; }
			public int GetHashCode( double d ) { return 0; }
		}

		// Channel 1 holds the wave; channel 0 of a stereo file holds its negation.
		static IWaveform Load( WaveFormat fmt, Func<int, byte[]> sample )
		{
			string s = Path.GetTempFileName();
			using( var w = new WaveFileWriter( s, fmt ) )
				foreach( int v in aiWave )
				{
					if( fmt.Channels == 2 )
						w.Write( sample( -v ), 0, fmt.BlockAlign / 2 );
					w.Write( sample( v ), 0, fmt.BlockAlign / fmt.Channels );
				}
			var wave = new NAudioStereoWaveform( s );
			File.Delete( s );
			Assert.Equal( 5 / 44100.0, wave.SecondsLength, 9 );
			return wave;
		}

		[Fact]
		public void WaveformsGiveSectionMinMaxAverage()
		{
			Func<int, byte[]> pcm16 = v => BitConverter.GetBytes( (short)( v * 100 ) );
			CheckSection( Load( new WaveFormat( 44100, 16, 2 ), pcm16 ), 1, 100 );
			CheckSection( Load( new WaveFormat( 44100, 8, 1 ), v => new[] { (byte)( 128 + v ) } ), 0, 256 );
			CheckSection( Load( WaveFormat.CreateIeeeFloatWaveFormat( 44100, 1 ), v => BitConverter.GetBytes( v / 8f ) ), 0, 32767 / 8.0 );
			CheckSection( Load( new WaveFormatExtensible( 44100, 16, 2 ), pcm16 ), 1, 100 );
			CheckSection( Load( new WaveFormatExtensible( 44100, 32, 1 ), v => BitConverter.GetBytes( v / 8f ) ), 0, 32767 / 8.0 );

			// The recorder's stream: 16-bit mono chunks, a section spanning two of them.
			var stream = new NAStreamingWaveform( 1, 44100, "take.wav", null );
			byte[] bytes = aiWave.SelectMany( pcm16 ).ToArray();
			stream.AddStreamingChunk( bytes, 4 );
			stream.AddStreamingChunk( bytes.Skip( 4 ).ToArray(), 6 );
			CheckSection( stream, 0, 100 );
		}
	}
}
