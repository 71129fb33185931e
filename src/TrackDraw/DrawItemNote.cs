/*
 * Holds the layout data that staff drawing attaches to notes and other drawn items. StemPosCovered
 * is a 64-position bit set kept in two 32-bit words that marks which positions are taken.
 * DrawItemInfo carries what every drawn item has: its kind, its offset in ticks into the measure
 * and its message position. NoteDrawItem adds pitch placement, duration, accidental display,
 * color, and stem, beam, tie and triplet settings for one note. A NoteDrawItem starts with no
 * beam, no ties and a placeholder stem position, and callers fill those in through the setters
 * after building it.
 */
using RenroRel.MSong;
using System;

namespace RenroRel.TrackDraw
{
	/// <summary>
	/// Positions 0 to 31 live in dw1 and positions 32 to 63 in dw2, one bit each, so covering
	/// position 35 sets bit 3 of dw2.
	/// </summary>
	public class StemPosCovered
	{
		private UInt32 dw1;
		private UInt32 dw2;

		public StemPosCovered()
		{
			dw1 = 0;
			dw2 = 0;
		}

		/// <summary>
		/// Clears every position, leaving the same state as the constructor, so one instance can be
		/// reused.
		/// </summary>
		public void Init()
		{
			dw1 = 0;
			dw2 = 0;
		}

		/// <summary>
		/// Negative ends are clamped to 0 and reversed ends are swapped before the inclusive range
		/// is covered. So (5, 2) covers 2, 3, 4 and 5, and (-3, 1) covers 0 and 1.
		/// </summary>
		public void CoverSpots(int iStartPos, int iEndPos)
		{
			if (iStartPos < 0)
				iStartPos = 0;
			if (iEndPos < 0)
				iEndPos = 0;
			if (iStartPos > iEndPos)
			{
				// swap
				int iTemp = iStartPos;
				iStartPos = iEndPos;
				iEndPos = iTemp;
			}
			for (int i = iStartPos; i <= iEndPos; i++)
				CoverSpot(i);
		}

		/// <summary>
		/// Negative positions are ignored. Bits are only ever set here; Init or a new instance is
		/// the only way to clear them.
		/// </summary>
		public void CoverSpot(int iPos)
		{
			if (iPos < 0)
				return;
			if (iPos < 32)
			{
				dw1 = dw1 | (((UInt32)1) << iPos);
			}
			else
			{
				dw2 = dw2 | (((UInt32)1) << (iPos - 32));
			}
		}

		/// <summary>
		/// Returns the masked bit, not a bool: a covered position 33 gives 2, and an uncovered or
		/// negative position gives 0, so callers test for nonzero.
		/// </summary>
		public UInt32 SpotCovered(int iPos)
		{
			if (iPos < 0)
				return 0;
			if (iPos < 32)
			{
				return dw1 & (((UInt32)1) << iPos);
			}
			else
			{
				return dw2 & (((UInt32)1) << (iPos - 32));
			}
		}
	}

	/// <summary>
	/// Base for every item placed in a measure; the type tag lets callers tell notes from rests,
	/// text, icons and slurs before casting.
	/// </summary>
	public class DrawItemInfo
	{
		public enum DrawItemType { DI_NOTE, DI_REST, DI_TEXT, DI_ICON, DI_SLUR };

		DrawItemInfo.DrawItemType m_eDrawItemType;
		int m_iTicksIntoMeasure;
		int m_iMsgPos;			// into m_pMidiLoc, if not -1, which it should never be for note messages

		public DrawItemInfo(int iTicksIntoMeasure, int iMsgPos, DrawItemInfo.DrawItemType e)
		{
			m_iTicksIntoMeasure = iTicksIntoMeasure;
			m_iMsgPos = iMsgPos;
			m_eDrawItemType = e;
		}

		/// <summary>
		/// Resets all three fields just as the constructor does, so an existing item can be
		/// refilled instead of allocated again.
		/// </summary>
		public void Init(int iTicksIntoMeasure, int iMsgPos, DrawItemInfo.DrawItemType e)
		{
			m_iTicksIntoMeasure = iTicksIntoMeasure;
			m_iMsgPos = iMsgPos;
			m_eDrawItemType = e;
		}

		public DrawItemInfo.DrawItemType GetDrawType()
		{
			return m_eDrawItemType;
		}
		
		public int GetTicksIntoMeasure()
		{
			return m_iTicksIntoMeasure;
		}

		public int GetMsgPos()
		{
			return m_iMsgPos;
		}

		/// <summary>
		/// Only the tick offset can change after construction; the type and message position stay
		/// as given.
		/// </summary>
		public void SetTicksIntoMeasure( int i)
		{
			m_iTicksIntoMeasure = i;
		}
	}

	/// <summary>
	/// Every NoteDrawItem is tagged DI_NOTE through the base constructor.
	/// </summary>
	public class NoteDrawItem : DrawItemInfo
	{
		public enum BeamCategory { NON_TRIPLET, EIGHTH_OR_LOWER_TRIPLET, QUARTER_OR_HALF_TRIPLET };
		public enum Draw3Pos { DO_NOT_DRAW_3, DRAW_3, DRAW_3_BETWEEN_THIS_AND_LAST };

		int m_iSubClef;						// top or bottom staff within the staff group
		int m_iNoteStaffDrawPos;			// middle of the note where the pitch is
		int m_iAddedStaffLines;					
		MEnums.NoteDurationType m_eDurationType;		// like HalfNote, QuarterNote, ...
		int m_iTicksDuration;
		byte m_ucVelocity;
		MEnums.StaffNoteType m_eSharpFlatDisplayType;
		int m_iRainbowColor;
		bool m_bOnlyDrawStem;				// Appropriate when note is in a beam group
		int m_iBeamIndex;
		int m_iNumAttachedBeams;
		int m_iAttachedBeamDirection;
		int m_iNumUnattachedBeams;
		int m_iUnattachedBeamDirection;
		int m_stemDrawPos;
		int m_iBeginTieIndex;
		int m_iEndTieIndex;
		int m_iReallyLongNoteTicks;
		bool m_bStemUp;						// for beamed notes, or quarter note and higher

		BeamCategory m_eBeamCategory;
		bool m_bLastNoteInBeam;
		NoteDrawItem.Draw3Pos m_eDraw3Pos;		// for triplets, whether to draw a 3 and a bracket

		bool m_bFirstInBeamTimeGroup;
		int m_iTimeGroupSeqNum;
		bool m_bSwitchStem;						// if we have to switch the stem up and down
		byte m_iToMakeEven8ByteBoundary;		// so Represent VectorOfDrawItems doesn't have wasted space
												// between NoteDrawIemt and VectorOfDrawItems

		public NoteDrawItem( int iTicksIntoMeasure, int iMsgPos, int iNoteStaffDrawPos, int iAddedStaffLines, int iTicksDuration, MEnums.NoteDurationType eDurationType,
							 byte ucVelocity, MEnums.StaffNoteType eSharpFlatDisplayType, int iRainbowColor, int iSubClef) :
							 base(iTicksIntoMeasure, iMsgPos, DrawItemInfo.DrawItemType.DI_NOTE)
		{
			this.m_iNoteStaffDrawPos = iNoteStaffDrawPos;
			this.m_iAddedStaffLines = iAddedStaffLines;
			this.m_eDurationType = eDurationType;
			this.m_ucVelocity = ucVelocity;
			this.m_eSharpFlatDisplayType = eSharpFlatDisplayType;
			this.m_iRainbowColor = iRainbowColor;
			this.m_iSubClef = iSubClef;
			// A beam index of -1 marks the note as unbeamed, which HasBeam reads, and tie indexes
			// of -1 mean no tie is recorded at either end.
			this.m_iBeamIndex = -1;
			this.m_iTicksDuration = iTicksDuration;
			m_iBeginTieIndex = -1;
			m_iEndTieIndex = -1;
			m_eBeamCategory = NoteDrawItem.BeamCategory.NON_TRIPLET;
			m_iReallyLongNoteTicks = 0;
			m_iNumAttachedBeams = 0;
			// Attached beams default to direction 1 here, while SetNumAttachedBeams uses -1 when
			// no direction is passed.
			m_iAttachedBeamDirection = 1;
			m_iNumUnattachedBeams = 0;
			m_iUnattachedBeamDirection = 0;
			// The stem position starts at -1000 until SetStemDrawPos or SetBeamInfo replaces it.
			m_stemDrawPos = -1000;
			m_bOnlyDrawStem = false;
			m_bStemUp = false;
			m_bFirstInBeamTimeGroup = false;
			m_bLastNoteInBeam = false;
			m_eDraw3Pos = NoteDrawItem.Draw3Pos.DO_NOT_DRAW_3;
			m_iTimeGroupSeqNum = 0;
			m_bSwitchStem = false;
		}

		/// <summary>
		/// Repeats the constructor's assignments, including its beam, tie and stem defaults, after
		/// resetting the base fields; a field added to the constructor must be added here too.
		/// </summary>
		private void Init(int iTicksIntoMeasure, int iMsgPos, int iNoteStaffDrawPos, int iAddedStaffLines, int iTicksDuration, MEnums.NoteDurationType eDurationType,
						 byte ucVelocity, MEnums.StaffNoteType eSharpFlatDisplayType, int iRainbowColor, int iSubClef)
		{
			base.Init(iTicksIntoMeasure, iMsgPos, DrawItemInfo.DrawItemType.DI_NOTE);

			this.m_iNoteStaffDrawPos = iNoteStaffDrawPos;
			this.m_iAddedStaffLines = iAddedStaffLines;
			this.m_eDurationType = eDurationType;
			this.m_ucVelocity = ucVelocity;
			this.m_eSharpFlatDisplayType = eSharpFlatDisplayType;
			this.m_iRainbowColor = iRainbowColor;
			this.m_iSubClef = iSubClef;
			this.m_iBeamIndex = -1;
			this.m_iTicksDuration = iTicksDuration;
			m_iBeginTieIndex = -1;
			m_iEndTieIndex = -1;
			m_eBeamCategory = NoteDrawItem.BeamCategory.NON_TRIPLET;
			m_iReallyLongNoteTicks = 0;
			m_iNumAttachedBeams = 0;
			m_iAttachedBeamDirection = 1;
			m_iNumUnattachedBeams = 0;
			m_iUnattachedBeamDirection = 0;
			m_stemDrawPos = -1000;
			m_bOnlyDrawStem = false;
			m_bStemUp = false;
			m_bFirstInBeamTimeGroup = false;
			m_bLastNoteInBeam = false;
			m_eDraw3Pos = NoteDrawItem.Draw3Pos.DO_NOT_DRAW_3;
			m_iTimeGroupSeqNum = 0;
			m_bSwitchStem = false;
		}

		public int GetSubClef()
		{
			return m_iSubClef;
		}

		public int GetNoteStaffDrawPos()
		{
			return m_iNoteStaffDrawPos;
		}

		public int GetAddedStaffLines()
		{
			return m_iAddedStaffLines;
		}

		public MEnums.NoteDurationType GetDurationType()
		{
			return m_eDurationType;
		}

		public int GetTicksDuration()
		{
			return m_iTicksDuration;
		}

		public byte GetVelocity()
		{
			return m_ucVelocity;
		}

		public MEnums.StaffNoteType GetSharpFlatDisplayType()
		{
			return m_eSharpFlatDisplayType;
		}

		public int GetRainbowColor()
		{
			return m_iRainbowColor;
		}

		public void SetStemDrawPos(int i)
		{
			m_stemDrawPos = i;
		}

		public int GetStemDrawPos()
		{
			return m_stemDrawPos;
		}

		public void SetStemUp(bool b)
		{
			m_bStemUp = b;
		}

		public bool GetStemUp()
		{
			return m_bStemUp;
		}

		public void SetReallyLongNoteTicks(Int32 i)
		{
			m_iReallyLongNoteTicks = i;
		}

		public int GetReallyLongNoteTicks()
		{
			return m_iReallyLongNoteTicks;
		}

		public void SetBeginTieIndex(int iBeginTieIndex)
		{
			m_iBeginTieIndex = iBeginTieIndex;
		}

		public void SetEndTieIndex(int iEndTieIndex)
		{
			m_iEndTieIndex = iEndTieIndex;
		}

		public int GetBeginTieIndex()
		{
			return m_iBeginTieIndex;
		}

		public int GetEndTieIndex()
		{
			return m_iEndTieIndex;
		}

		/// <summary>
		/// True once SetBeamInfo has stored an index of 0 or more.
		/// </summary>
		public bool HasBeam()
		{
			return (m_iBeamIndex > -1);
		}

		/// <summary>
		/// Writes the stem position and direction along with the beam data, overwriting whatever
		/// SetStemDrawPos or SetStemUp stored before.
		/// </summary>
		public void SetBeamInfo(int iBeamIndex, int stemDrawPos, bool bStemUp, NoteDrawItem.BeamCategory e, bool bOnlyDrawStem, bool bLastNoteInBeam, NoteDrawItem.Draw3Pos eDraw3Pos)
		{
			m_iBeamIndex = iBeamIndex;
			m_stemDrawPos = stemDrawPos;
			m_bStemUp = bStemUp;
			m_eBeamCategory = e;
			m_bOnlyDrawStem = bOnlyDrawStem;
			m_bLastNoteInBeam = bLastNoteInBeam;
			m_eDraw3Pos = eDraw3Pos;

		}

		/// <summary>
		/// Copies out everything SetBeamInfo stored except the stem direction, which is read
		/// through GetStemUp.
		/// </summary>
		public void GetBeamInfo(ref int iBeamIndex, ref int stemDrawPos, ref NoteDrawItem.BeamCategory eBeamCategory, ref bool bOnlyDrawStem, ref bool bLastNoteInBeam, 
			ref NoteDrawItem.Draw3Pos eDraw3Pos)
		{
			iBeamIndex = m_iBeamIndex;
			stemDrawPos = m_stemDrawPos;
			eBeamCategory = m_eBeamCategory;
			bOnlyDrawStem = m_bOnlyDrawStem;
			bLastNoteInBeam = m_bLastNoteInBeam;
			eDraw3Pos = m_eDraw3Pos;
		}


		/// <summary>
		/// When the direction is left out it becomes -1, not the constructor's default of 1.
		/// </summary>
		public void SetNumAttachedBeams( int i, int iBeamDirection = -1)
		{
			m_iNumAttachedBeams = i;
			m_iAttachedBeamDirection = iBeamDirection;
		}

		public int GetNumAttachedBeams()
		{
			return m_iNumAttachedBeams;
		}

		public int GetAttachedBeamDirection()
		{
			return m_iAttachedBeamDirection;
		}

		public void SetNumUnattachedBeams(int iNumBeams, int iBeamDirection)
		{
			m_iNumUnattachedBeams = iNumBeams;
			m_iUnattachedBeamDirection = iBeamDirection;
		}

		/// <summary>
		/// Hands back the count and direction as a pair through ref parameters, mirroring
		/// SetNumUnattachedBeams.
		/// </summary>
		public void GetNumUnattachedBeams(ref int iNumBeams, ref int iBeamDirection)
		{
			iNumBeams = m_iNumUnattachedBeams;
			iBeamDirection = m_iUnattachedBeamDirection;
		}

		public void SetFirstInBeamTimeGroup(bool b)
		{
			m_bFirstInBeamTimeGroup = b;
		}

		public bool GetFirstInBeamTimeGroup()
		{
			return m_bFirstInBeamTimeGroup;
		}

		public void SetTimeGroupSeqNum(int i)
		{
			m_iTimeGroupSeqNum = i;
		}

		public int GetTimeGroupSeqNum()
		{
			return m_iTimeGroupSeqNum;
		}

		/// <summary>
		/// Only ever sets the flag; it goes back to false only through the constructor or Init.
		/// </summary>
		public void SetSwitchStem()
		{
			m_bSwitchStem = true;
		}

		public bool GetSwitchStem()
		{
			return m_bSwitchStem;
		}

	};
}
