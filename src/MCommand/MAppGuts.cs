/*
 * Holds playback, play-again and metronome state for a MIDI song player, and offers helpers to
 * create, open and save songs. The constructor sets the song, filter, iterator and play-again
 * references to null and fills in metronome defaults. The file helpers each build a fresh SongIO
 * and pass its result through.
 */
using System;

namespace RenroRel.MCommand
{
  public class MAppGuts {
      private MSong.Song pPlaySong;
      private MSong.ViewFilter pPlayFilter;
      private MSong.MidiTime oStartPlayTime, oEndPlayTime;
      private UInt32 ulPlayTempo;
      private MSong.MidiTime oPlayNextTempoAt;
      private UInt32 ulPlayNextTempo;
      private MSong.SongIter pPlayIter;
      private MSong.MidiTime oAddTimeForBlankTime;
      private MSong.MidiTime oLastAddPlayIterTime;
      private bool bOrphanCallbackOnThis;
      private UInt32 uProgramChangeEffectTime;

      private bool bPlayAgainOnStop;
      private MSong.Song pPlayAgainSong;
      private MSong.MidiTime oPlayAgainStartTime, oPlayAgainEndTime;
      private MSong.ViewFilter pPlayAgainFilter;

      private bool _bMetronomeOn;
      private bool _bUseFirstTimeSigForBeat;
      private int _iMetronomeCountInBeats;
      private int _iMetronomeChannel;
      private int _iMetronomeInstrument;
      private int _iMetronomePitch;
      private int _iMetronomeVolume;
      private int _iMetronomeBeatEverySetting;
      private int _iMetronomeNoteDurationSetting;
      private int _iMetronomeBeatEvery;
      private int _iMetronomeNoteDuration;

    public MAppGuts() {
      pPlayIter = null;
      bPlayAgainOnStop = false;
      pPlayFilter = null;
      pPlaySong = null;
      ulPlayTempo = 0;
      ulPlayNextTempo = 0;
      bOrphanCallbackOnThis = false;

      pPlayAgainSong = null;
      pPlayAgainFilter = null;

      _bMetronomeOn = false;
      _bUseFirstTimeSigForBeat = true;
      _iMetronomeCountInBeats = 0;
      _iMetronomeChannel = 0;
      _iMetronomeInstrument = 0;
      // 60 is middle C as a MIDI note number, and 64 sits near the middle of the 0 to 127 MIDI
      // range.
      _iMetronomePitch = 60;
      _iMetronomeVolume = 64;
      _iMetronomeBeatEverySetting = 0;
      _iMetronomeNoteDurationSetting = 0;
      _iMetronomeBeatEvery = 0;
      _iMetronomeNoteDuration = 0;
    }

    public MSong.Song MakeNewSong() {
      return new MSong.Song();
    }
    public bool OpenSong(String sFileName, ref MSong.Song pSong)
    {
      SongIO io = new SongIO();
      // pSong is passed by ref, so SongIO may hand back a different song object.
      return io.OpenSong(sFileName, ref pSong);
    }
    public bool SaveSong(String sFileName, MSong.Song pSong, bool bSetFileName = true)
    {
      SongIO io = new SongIO();
      if (io.WriteSong(sFileName, pSong, false, 0, 1000000000, false, null))
      {
        // The song's file name changes only after a successful write, and only when bSetFileName
        // is true.
        if (bSetFileName)
        {
          pSong.SetFileName(sFileName);
        }
        return true;
      }
      return false;
    }
  };
}
