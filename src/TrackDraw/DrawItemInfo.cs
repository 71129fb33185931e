/*
 * Holds the drawing data for one measure of a staff. RestDrawItem, TextDrawItem, SlurDrawItem and
 * IconDrawItem extend DrawItemInfo, which gets a tick offset into the measure, a message position
 * and an item kind; each subclass adds its own positions and data. MeasureDrawInfo keeps these
 * items in time groups, a list of lists filled in the order AddTimeGroup is called. It also holds
 * measure-wide settings: clef, a time and key signature, tick counts, beam beats, pixel width, and
 * first and last measure flags. Key signature staff positions are read from a static table indexed
 * by clef and flat count.
 */
using System.Collections.Generic;
using RenroRel.MSong;
using static RenroRel.MSong.MEnums;

namespace RenroRel.TrackDraw
{
    //
    // draw notes and rests on this one
    //
    public class RestDrawItem : DrawItemInfo
    {
        public NoteDurationType m_eDurationType;
        public int m_iRestDrawPos;
        public int m_iTicksDuration;

        /// <summary>
        /// Passes -1 as the message position, as SlurDrawItem does, while text and icon items take
        /// a position from the caller.
        /// </summary>
        public RestDrawItem(int iTicksIntoMeasure, NoteDurationType eDurationType, int iRestDrawPos, int iTicksDuration)
            : base(iTicksIntoMeasure, -1, DrawItemType.DI_REST)
        {
            m_eDurationType = eDurationType;
            m_iRestDrawPos = iRestDrawPos;
            m_iTicksDuration = iTicksDuration;
        }

        /// <summary>
        /// Refills an existing object with the same values the constructor would set. It makes the
        /// same base Init call with -1 and DI_REST, then overwrites the three rest fields.
        /// </summary>
        public void Init(int iTicksIntoMeasure, NoteDurationType eDurationType, int iRestDrawPos, int iTicksDuration)
        {
            Init(iTicksIntoMeasure, -1, DrawItemType.DI_REST);
            m_eDurationType = eDurationType;
            m_iRestDrawPos = iRestDrawPos;
            m_iTicksDuration = iTicksDuration;
        }

        public NoteDurationType GetDurationType()
        {
            return m_eDurationType;
        }

        public int GetTicksDuration()
        {
            return m_iTicksDuration;
        }

        public int GetRestDrawPos()
        {
            return m_iRestDrawPos;
        }
    }

    //
    // draw text on this one
    //
    public class TextDrawItem : DrawItemInfo
    {
        private int m_iDrawPos;
        private MidiMsgText.TextType m_eTextType;
        private string text;

        /// <summary>
        /// Keeps the string reference as given; nothing here checks it for null.
        /// </summary>
        public TextDrawItem(int iTicksIntoMeasure, int iMsgPos, int iDrawPos, MidiMsgText.TextType eTextType, string sText)
            : base(iTicksIntoMeasure, iMsgPos, DrawItemType.DI_TEXT)
        {
            m_iDrawPos = iDrawPos;
            m_eTextType = eTextType;
            text = sText;
        }

        public void Init(int iTicksIntoMeasure, int iMsgPos, int iDrawPos, MidiMsgText.TextType eTextType, string sText)
        {
            Init(iTicksIntoMeasure, iMsgPos, DrawItemType.DI_TEXT);
            m_iDrawPos = iDrawPos;
            m_eTextType = eTextType;
            text = sText;
        }

        public int GetStaffDrawPos()
        {
            return m_iDrawPos;
        }

        public MidiMsgText.TextType GetTextType()
        {
            return m_eTextType;
        }

        public string GetText()
        {
            return text;
        }

        /// <summary>
        /// Counts UTF-16 code units, not drawn glyphs. A null text given to the constructor or Init
        /// makes this throw NullReferenceException.
        /// </summary>
        public int GetTextLen()
        {
            return text.Length;
        }
    }

    //
    // draw slurs on this one
    //
    public class SlurDrawItem : DrawItemInfo
    {
        private int m_iDrawPos;
        private int m_iEndDrawPos;
        private int m_iTicksLength;
        private int m_iTicksEndPos;
        private bool m_bSlurBendsUp;
        private bool m_bEndingObject;
        private int m_iSlurIndex;
        private int m_iStaffLineOffset;		// used for grace notes draw pos
        /// <summary>
        /// End-point counterpart of m_iStaffLineOffset, read through GetEndStaffLineOffset.
        /// </summary>
        private int m_iEndStaffLineOffset;

        /// <summary>
        /// The ending-object flag starts false and the slur index starts at 0, so callers set them
        /// afterwards through SetEndingObject and SetSlurIndex.
        /// </summary>
        public SlurDrawItem(int iTicksIntoMeasure, int iDrawPos, int iStaffLineOffset, int iEndDrawPos,
            int iEndStaffLineOffset, int iTicksLength, int iTicksEndPos, bool bSlurBendsUp)
            : base(iTicksIntoMeasure, -1, DrawItemType.DI_SLUR)
        {
            m_iDrawPos = iDrawPos;
            m_iEndDrawPos = iEndDrawPos;
            m_iTicksLength = iTicksLength;
            m_iTicksEndPos = iTicksEndPos;
            m_bSlurBendsUp = bSlurBendsUp;
            m_bEndingObject = false;
            m_iStaffLineOffset = iStaffLineOffset;
            m_iEndStaffLineOffset = iEndStaffLineOffset;
            m_iSlurIndex = 0;
        }

        /// <summary>
        /// Takes the tick offset and message position from o through its getters, and copies the
        /// slur index along with the positions. The ending flag is still reset, as the existing
        /// note says.
        /// </summary>
        public SlurDrawItem(SlurDrawItem o)
            : base(o.GetTicksIntoMeasure(), o.GetMsgPos(), DrawItemType.DI_SLUR)
        {
            m_iDrawPos = o.m_iDrawPos;
            m_iEndDrawPos = o.m_iEndDrawPos;
            m_iTicksLength = o.m_iTicksLength;
            m_iTicksEndPos = o.m_iTicksEndPos;
            m_bSlurBendsUp = o.m_bSlurBendsUp;
            m_bEndingObject = false;	// don't copy
            m_iStaffLineOffset = o.m_iStaffLineOffset;
            m_iEndStaffLineOffset = o.m_iEndStaffLineOffset;
            m_iSlurIndex = o.m_iSlurIndex;
        }

        /// <summary>
        /// Unlike the constructor, this leaves m_iSlurIndex as it was, so a refilled object keeps
        /// its previous index.
        /// </summary>
        private void Init(int iTicksIntoMeasure, int iDrawPos, int iStaffLineOffset, int iEndDrawPos,
            int iEndStaffLineOffset, int iTicksLength, int iTicksEndPos, bool bSlurBendsUp)
        {
            Init(iTicksIntoMeasure, -1, DrawItemType.DI_SLUR);
            m_iDrawPos = iDrawPos;
            m_iEndDrawPos = iEndDrawPos;
            m_iTicksLength = iTicksLength;
            m_iTicksEndPos = iTicksEndPos;
            m_bSlurBendsUp = bSlurBendsUp;
            m_bEndingObject = false;
            m_iStaffLineOffset = iStaffLineOffset;
            m_iEndStaffLineOffset = iEndStaffLineOffset;
        }

        public void SetSlurIndex(int i)
        {
            m_iSlurIndex = i;
        }

        public int GetDrawPos()
        {
            return m_iDrawPos;
        }

        public int GetStaffLineOffset()
        {
            return m_iStaffLineOffset;
        }

        public int GetEndDrawPos()
        {
            return m_iEndDrawPos;
        }

        public int GetEndStaffLineOffset()
        {
            return m_iEndStaffLineOffset;
        }

        public int GetTicksLength()
        {
            return m_iTicksLength;
        }

        public int GetTicksEndPos()
        {
            return m_iTicksEndPos;
        }

        public bool GetSlurBendsUp()
        {
            return m_bSlurBendsUp;
        }

        public int GetSlurIndex()
        {
            return m_iSlurIndex;
        }

        public void SetEndingObject(bool b)
        {
            m_bEndingObject = b;
        }

        public bool GetEndingObject()
        {
            return m_bEndingObject;
        }
    }

    //
    // draw music icons on this one
    //
    public class IconDrawItem : DrawItemInfo
    {
        private int m_iDrawPos;
        private int m_iIconIndex;

        /// <summary>
        /// Icon items take the message position from the caller, unlike rests and slurs, which
        /// always pass -1.
        /// </summary>
        public IconDrawItem(int iTicksIntoMeasure, int iMsgPos, int iDrawPos, int iIconIndex)
            : base(iTicksIntoMeasure, iMsgPos, DrawItemType.DI_ICON)
        {
            m_iDrawPos = iDrawPos;
            m_iIconIndex = iIconIndex;
        }

        private void Init(int iTicksIntoMeasure, int iMsgPos, int iDrawPos, int iIconIndex)
        {
            Init(iTicksIntoMeasure, iMsgPos, DrawItemType.DI_ICON);
            m_iDrawPos = iDrawPos;
            m_iIconIndex = iIconIndex;
        }

        public int GetStaffDrawPos()
        {
            return m_iDrawPos;
        }

        /// <summary>
        /// Returns the index exactly as stored; nothing here checks its range.
        /// </summary>
        public int GetIconIndex()
        {
            return m_iIconIndex;
        }
    }

    //
    // measure draw info
    //
    public class MeasureDrawInfo
    {
        /// <summary>
        /// Every field keeps its default until a setter runs. Ints are 0 and bools are false, the
        /// clef is the enum's zero value, the time and key signature is null, the smallest note is
        /// Undefined_Duration and there are no time groups.
        /// </summary>
        public MeasureDrawInfo()
        {
        }

        //  the notes/rests, icons and slurs are grouped together, so that when stem/rest 
        // linking is created, the notes and rests don't accidentally cross times
        public List<DrawItemInfo> AddTimeGroup()
        {
            // Returns the list that was just added, so the caller fills it in place; its index is
            // NumTimeGroups() - 1 once this returns.
            m_olDrawItems.Add(new List<DrawItemInfo>());
            return m_olDrawItems[m_olDrawItems.Count - 1];
        }

        public int NumTimeGroups()
        {
            return m_olDrawItems.Count;
        }

        public List<DrawItemInfo> GetTimeGroup(int iTimeIndex)
        {
            // An index outside 0 to NumTimeGroups() - 1 throws ArgumentOutOfRangeException from
            // List.
            return m_olDrawItems[iTimeIndex];
        }

        public void SetMeasureNum(int i)
        {
            m_iMeasureNum = i;
        }

        public int GetMeasureNum()
        {
            return m_iMeasureNum;
        }

        public void SetLastMeasure()
        {
            m_bLastMeasure = true;
        }

        public bool IsLastMeasure()
        {
            return m_bLastMeasure;
        }

        public void SetClefEnumType(ClefEnumType e)
        {
            m_eClefEnumType = e;
        }

        public ClefEnumType GetClefEnumType()
        {
            return m_eClefEnumType;
        }

        public void SetTimeAndKeySig(TimeAndKeySignature p_o)
        {
            // Builds a new TimeAndKeySignature from p_o instead of keeping the caller's reference.
            // GetTimeKeySig returns null until this has run.
            m_pTimeAndKeySig = new TimeAndKeySignature(p_o);
		}

        public TimeAndKeySignature GetTimeKeySig()
        {
            return m_pTimeAndKeySig;
        }

        public bool GetDrawTimeSig()
        {
            return m_bDrawTimeSig;
        }

        /// <summary>
        /// This flag and the key signature flag below can only be set to true; this class has no
        /// call that clears them.
        /// </summary>
        public void SetDrawTimeSig()
        {
            m_bDrawTimeSig = true;
        }

        public bool GetDrawKeySig()
        {
            return m_bDrawKeySig;
        }

        public void SetDrawKeySig()
        {
            m_bDrawKeySig = true;
        }

        // the key sig staff line pos can be dependent upon the clef type, so need to factor this in when looking it up
        public int GetKeySigStaffLinePos(TimeAndKeySignature.Flats eFlat)
        {
            // The row is the measure's clef cast to int, and the column is 7 plus the Flats value.
            // For example, with row 0, a Flats value of -2 gives column 5, which holds 1, and a
            // Flats value of 3 gives column 10, which holds -1. Any value that falls outside
            // columns 0 to 14 throws IndexOutOfRangeException.
            return KeySigStaffLinePositions[(int)m_eClefEnumType, 7 + (int)eFlat];
        }

        public int GetGrandClefBassLinePos(TimeAndKeySignature.Flats eFlat)
        {
            // Ignores m_eClefEnumType and always reads the BASS_CLEF_UP_STEM row, with the same 7
            // + Flats column as GetKeySigStaffLinePos. Using that row index, a Flats value of 1
            // picks column 8.
            return KeySigStaffLinePositions[(int)ClefEnumType.BASS_CLEF_UP_STEM, 7 + (int)eFlat];
        }

        public void SetFirstMeasureInSong(bool b)
        {
            m_bFirstMeasureInSong = b;
        }

        public bool IsFirstMeasureInSong()
        {
            return m_bFirstMeasureInSong;
        }

        public void SetFirstMeasureInArrangement(bool b)
        {
            m_bFirstMeasureInArrangement = b;
        }

        public bool IsFirstMeasureInArrangement()
        {
            return m_bFirstMeasureInArrangement;
        }

        /// <summary>
        /// Stored as given; nothing in this class divides by it or checks it for zero.
        /// </summary>
        public void SetTicksPerBeat(int l)
        {
            m_lTicksPerBeat = l;
        }

        public int GetTicksPerBeat()
        {
            return m_lTicksPerBeat;
        }

        public void SetStartTime(int i)
        {
            m_iStartTime = i;
        }

        public int GetStartTime()
        {
            return m_iStartTime;
        }

        public void SetTotalNumTicksInMeasure(int i)
        {
            m_iTotalNumTicksInMeasure = i;
        }

        public int GetTotalNumTicksInMeasure()
        {
            return m_iTotalNumTicksInMeasure;
        }

        public void SetNumBeamBeats(int i)
        {
            m_iNumBeamBeats = i;
        }

        public int GetNumBeamBeats()
        {
            return m_iNumBeamBeats;
        }

        public void SetTicksPerBeamBeat(int i)
        {
            m_iTicksPerBeamBeat = i;
        }

        public int GetTicksPerBeamBeat()
        {
            return m_iTicksPerBeamBeat;
        }

        public void SetSmallestNote(NoteDurationType e)
        {
            m_eSmallestNote = e;
        }

        public NoteDurationType GetSmallestNote()
        {
            return m_eSmallestNote;
        }

        /// <summary>
        /// This class only sets the flag and never clears it, like SetLastMeasure.
        /// </summary>
        public void SetLastMeasureInRow()
        {
            m_bLastMeasureinRow = true;
        }

        public bool GetLastMeasureInRow()
        {
            return m_bLastMeasureinRow;
        }

        /// <summary>
        /// Stored as given for later layout; this class does not compute it from the draw items.
        /// </summary>
        public void SetMeasurePixelWidth(int i)
        {
            m_iPixelWidth = i;
        }

        public int GetMeasurePixelWidth()
        {
            return m_iPixelWidth;
        }

        /// <summary>
        /// Rows are picked by casting ClefEnumType to int, so row order must follow that enum's
        /// numeric order. The 15 columns are reached as 7 + (int)Flats, for the -7 to 7 a MIDI
        /// file's key signature can hold. Column 7, where the Flats value is 0, holds 0 in every row.
        /// </summary>
        public static int[,] KeySigStaffLinePositions =
        {
                { 7, 3, 6, 2, 5, 1, 4, 0, 0, 3, -1, 2, 5, 1, 4 },	// treble clef up stems
                { 7, 3, 6, 2, 5, 1, 4, 0, 0, 3, -1, 2, 5, 1, 4 },	// treble clef down stems
                { 9, 5, 8, 4, 7, 3, 6, 0, 2, 5, 1, 4, 7, 3, 6 },	// bass clef up stems
                { 8, 4, 7, 3, 6, 2, 5, 0, 1, 4,  0, 3, 6, 2, 5 },	// bass clef down stems
                { 6, 2, 5, 1, 4, 0, 3, 0, 6, 2, 5, 1,  4, 0, 3 },	// alto clef
                { 7, 3, 6, 2, 5, 1, 4, 0, 0, 3, -1, 2, 5, 1, 4 }	// none
        };
        /// <summary>
        /// Stays Undefined_Duration until SetSmallestNote runs, so readers can tell when no
        /// smallest note has been recorded.
        /// </summary>
        private NoteDurationType m_eSmallestNote = NoteDurationType.Undefined_Duration;

        /// <summary>
        /// The outer list holds time groups in the order AddTimeGroup created them. Each inner list
        /// holds the items placed at one time, which keeps later stem and rest linking within a
        /// single group.
        /// </summary>
        private List<List<DrawItemInfo>> m_olDrawItems = new List<List<DrawItemInfo>>();
        private TimeAndKeySignature m_pTimeAndKeySig;
        private bool m_bFirstMeasureInSong;
        private bool m_bFirstMeasureInArrangement;
        private bool m_bDrawTimeSig;
        private bool m_bDrawKeySig;
        private int m_lTicksPerBeat;
        private int m_iStartTime;
        private int m_iTotalNumTicksInMeasure;
        private int m_iNumBeamBeats;
        private int m_iTicksPerBeamBeat;
        private ClefEnumType m_eClefEnumType;
        private int m_iMeasureNum;
        private bool m_bLastMeasure;
        private int m_iPixelWidth;
        private bool m_bLastMeasureinRow;
    }
}
