using System;
using System.IO;
using System.Linq;
using DrawWave;
using NAudio.Midi;
using NAudio.Wave;
using RenroRel.MCommand;
using RenroRel.MSong;
using RenroRel.Writer;
using Xunit;

namespace RenroRel.Tests
{
	public class AudioTests
	{
		// 4/4, 384 ticks: tempo 250000 from 2304, 3/4 from bar 2 (3072), notes at 1536 and 2688.
		static Song MakeSong()
		{
			Song s = new Song();
			int iIndex = 0;
			s.SetTempo( 2304, 250000, false, ref iIndex );
			s.SetTimeSig( 2, 3, 4 );
			s.PutTrack( 0, new Instrument() );
			s.PutMessage( 1536, new MidiMsgNote( 0, 0, 60, 100, 90, -1, 0 ) );
			s.PutMessage( 2688, new MidiMsgNote( 0, 0, 62, 100, 90, -1, 0 ) );
			return s;
		}

		[Fact]
		public void PlayImageFromMidSongWithCountIn()
		{
			// As PlayRange builds it, from tick 1000 with a two-beat count-in (768 ticks): song tick t
			// plays at t - 1000 + 768.
			MetronomeInfo m = new MetronomeInfo();
			m.iTicksPerBeat = 384;
			m.iNumCountInBeats = 2;
			SongIO io = new SongIO();
			MIDIToMemoryWriter w = new MIDIToMemoryWriter( 384, null );
			Assert.True( io.SaveSongToMemory( w, MakeSong(), 1000, 4000, false, null, 0, m ) );
			MidiFile f = new MidiFile( new MemoryStream( w.MIDIFileBuffer(), 0, w.MidiFileBufferLen() ), false );
			var all = Enumerable.Range( 0, f.Tracks ).SelectMany( t => f.Events[t].Select( e => new { t, e } ) ).ToList();
			Assert.Equal( new[] { "0:500000", "2072:250000" }, all.Where( x => x.e is TempoEvent ).Select( x => x.e.AbsoluteTime + ":" + ( (TempoEvent)x.e ).MicrosecondsPerQuarterNote ) );
			Assert.Equal( new[] { "0:4", "2840:3" }, all.Where( x => x.e is TimeSignatureEvent ).Select( x => x.e.AbsoluteTime + ":" + ( (TimeSignatureEvent)x.e ).Numerator ) );
			Assert.Equal( new long[] { 1304, 2456 }, all.Where( x => x.e is NoteOnEvent n && n.Velocity > 0 && n.Channel == 1 ).Select( x => x.e.AbsoluteTime ) );
			// Clicks on channel 10 on every beat (song ticks 384, 768, ...), in the last track.
			var clicks = all.Where( x => x.e is NoteOnEvent n && n.Velocity > 0 && n.Channel == 10 ).ToList();
			Assert.Equal( new long[] { 152, 536, 920 }, clicks.Take( 3 ).Select( x => x.e.AbsoluteTime ) );
			Assert.True( clicks.All( x => x.t == f.Tracks - 1 && ( x.e.AbsoluteTime + 1000 - 768 ) % 384 == 0 ) );

			// Song ticks with their times in 1/10000 s: 1 s of count-in at 500000, the note at 1536
			// .698 s later, the one at 2688 1 s + 384 ticks at 250000 after that.
			Assert.Equal( new[] { 1000, 1536, 2688, 2788 }, io.aMIDINotifyTimes.Take( io.numNotifications ) );
			Assert.Equal( new[] { 10000, 16979, 29479, 30130 }, io.aDirectXRefNotifyTimes.Take( io.numNotifications ) );
		}

		[Fact]
		public void RecordedBytesBecomeNotes()
		{
			// MRData records: 100 ns time, channel 1-16, length, message without the channel nibble.
			MemoryStream ms = new MemoryStream();
			BinaryWriter bw = new BinaryWriter( ms );
			Action<ulong, uint, byte[]> rec = ( t, c, msg ) => { bw.Write( t ); bw.Write( c ); bw.Write( (uint)msg.Length ); bw.Write( msg ); };
			const ulong uStart = 5000000000;
			rec( uStart + 1000000, 2, new byte[] { 0x90, 60, 100 } );	// at tick 100, inside the count-in
			rec( uStart - 10000, 1, new byte[] { 0x90, 64, 80 } );		// before the start
			rec( uStart + 7000000, 2, new byte[] { 0x80, 60, 0 } );
			rec( uStart + 10000000, 1, new byte[] { 0x90, 64, 0 } );
			rec( uStart + 10500000, 1, new byte[] { 0xC0, 5 } );
			rec( uStart + 11000000, 1, new byte[] { 0x90, 67, 70 } );
			rec( uStart + 12000000, 1, new byte[] { 0x80, 67, 10 } );
			RecordInfoSharedMem info;
			info.uNumBytes = (uint)ms.Length;
			info.startingTime = uStart;
			Song s = new Song();
			s.SetTicksPerQuarter( 500 );	// at 500000 a tick is 1 ms; a 500-tick count-in
			new VCAudioPlayer( null, null ).ProcessMIDIRecording( info, ms.ToArray(), s, 500000, 500 );
			var notes = new System.Collections.Generic.List<string>();
			SongIter it = new SongIter( s, null, null );
			for( it.TimeToTop(); it.TimeNotEnd(); it.TimeNext() )
				for( it.MsgToTop(); it.MsgNotEnd(); it.MsgNext() )
				{
					MidiMsgNote n = (MidiMsgNote)it.MsgX();
					notes.Add( it.GetCurrentTime().ticks + " " + n.GetChannel() + " " + n.GetPitch() + " " + n.GetDuration().ticks + " " + n.GetVelocity() + " " + n.GetInstrument() + " " + n.GetNoteOffVelocity() );
				}
			Assert.Equal( new[] { "0 1 60 600 100 0 0", "0 0 64 1000 80 0 0", "600 0 67 100 70 5 10" }, notes );
		}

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
			// A range past the end counts the missing samples as silence, as in memory.
			Assert.Equal( 700 / 4.0, stream.SectionVolumeLevel( 0, 3, 6 ) );

			// Neither PCM nor float: refused.
			string sMuLaw = Path.GetTempFileName();
			using( var w = new WaveFileWriter( sMuLaw, WaveFormat.CreateMuLawFormat( 8000, 1 ) ) )
				w.Write( new byte[] { 0xFF, 0x7F }, 0, 2 );
			Assert.False( new NAudioStereoWaveform().LoadWaveFile( sMuLaw ) );
			File.Delete( sMuLaw );
		}

		[Fact]
		public void OneWaveCuedTwiceIsCachedOnce()
		{
			// As File > Open does: each cue's wave is cached under the cue's name, its copy beside the song.
			string sDir = Directory.CreateTempSubdirectory().FullName;
			string sWave = Path.Combine( sDir, "take.wav" );
			using( var w = new WaveFileWriter( sWave, new WaveFormat( 44100, 16, 1 ) ) )
				w.Write( new byte[ 10 ], 0, 10 );
			Song s = MakeSong();
			s.SetFileName( Path.Combine( sDir, "song.mid" ) );
			s.PutMessage( 0, new MidiMsgText( 0, MidiMsgText.TextType.TT_CUE_POINT, "Audio:" + sWave ) );
			s.PutMessage( 384, new MidiMsgText( 0, MidiMsgText.TextType.TT_CUE_POINT, "Audio:" + sWave ) );
			VCAudioPlayer p = new VCAudioPlayer( null, null );
			p.SetupWaveCache( s );
			Assert.Equal( new[] { sWave }, p.waveCache.Keys );
			Directory.Delete( sDir, true );
		}
	}
}
