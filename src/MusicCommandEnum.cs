/*
 * Lists the command type numbers. Each command passes its member, cast to int, to the CPCommand
 * base constructor, for example CHANGE_LYRIC for MC_ChangeLyric and CHANGE_DRUM_TYPE for
 * MC_ChangeDrumPitch.
 */
using System.Windows;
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
    /// <summary>
    /// holds enum that lists all the possible commands. A command is a object derived from MCommand.CPCommand, 
    /// such as MC_ChangePitch in MC_ChangePitch.cs, which passes the enum value from its constructor.
    /// </summary>
    public class MusicCommandEnum
    {

        /// <summary>
        /// The values are implicit and start at 0 in declaration order, as the trailing comments
        /// mark for the even ones, so CHANGE_DRUM_TYPE is 33. Inserting or removing a member
        /// renumbers every member after it, which changes the int each affected command hands to
        /// its base.
        /// </summary>
        public enum MusicCmmdType
        {
            ADD_MSG_ONTO_END, //0
            ADD_MSG_AT_TIME,
            INSERT_MSG, //2
            ADD_MULTIPLE_MSG,
            CHANGE_PITCH, //4
            DELETE_MSG,
            CLEAR_MSG, //6
            CHANGE_DURATION,
            CHANGE_VELOCITY, //8
            MOVE_MSG,
            COPY_BLOCK, //10
            CUT_BLOCK,
            CLEAR_BLOCK, //12
            PASTE_BLOCK,
            INSERT_SPACE, //14
            DELETE_SPACE,
            FIT_BLOCK_TO_TIME, //16
            TRANSPOSE_BLOCK,
            QUANTIZE_BLOCK, //18
            SELECTION_PROPERTIES,
            SONG_PROPERTIES, //20
            TRACK_PROPERTIES,
            SONG_DEVICE_FILE, //22
            SET_TEMPO,
            SET_TIME_KEY, //24
            DELETE_TIME_KEY,
            CHORD_ITER, //26
            CHORD_ANCHOR,
            CHORD_INVERT, //28
            NOTE_PROPERTIES,
            CHANGE_LYRIC, //30
            DELETE_TRACK,
            APPEND_SONG, //32
            CHANGE_DRUM_TYPE
                };
    }
}
