/*
 * A command that replaces the text of one lyric message and can put the old text back. Execute
 * reads the message's current text just before writing the new one, so Undo restores whatever the
 * message held at the most recent Execute. Undo therefore expects Execute to have run first, since
 * sOldLyric is only filled there.
 */
using CommandPattern = RenroRel.MCommand;
using MidiMsg = RenroRel.MSong.MidiMsg;
using MidiMsgNote = RenroRel.MSong.MidiMsgNote;
using MidiMsgText = RenroRel.MSong.MidiMsgText;
using MidiDevice = RenroRel.MSong.MidiDevice;
using MidiSong = RenroRel.MSong.Song;
using MidiTime = RenroRel.MSong.MidiTime;
using MusicSF = RenroRel.MSong;
using ViewFilter = RenroRel.MSong.ViewFilter;
using MidiInstrument = RenroRel.MSong.Instrument;
using SongIter = RenroRel.MSong.SongIter;
using TimeAndKeySignature = RenroRel.MSong.TimeAndKeySignature;

namespace RenroRel
{
    class MC_ChangeLyric : CommandPattern.CPCommand
    {
        /// <summary>
        /// The caller's message object itself, not a copy, so Execute and Undo both act directly on
        /// the message that sits in the song.
        /// </summary>
        private MidiMsgText pText;
        private string sNewLyric;
        private string sOldLyric;

        public MC_ChangeLyric(MidiMsgText pPText, string sPNewLyric)
            : base((int)MusicCommandEnum.MusicCmmdType.CHANGE_LYRIC)
        {
            pText = pPText;
            sNewLyric = sPNewLyric;
        }
        public override bool CanUndo()
        {
            return true;
        }
        public override void Undo()
        {
            pText.SetText(sOldLyric);
        }
        public override void Execute()
        {
            // Read again on every Execute, so a redo after an undo saves the text as it stands at
            // that moment.
            sOldLyric = pText.GetText();
            pText.SetText(sNewLyric);
        }

        //GET FUNCTIONS

        private MidiMsgText GetTextMsg()
        {
            return pText;
        }

    }
}
