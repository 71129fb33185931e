/*
 * Draws a drum track as a grid with one row per drum pitch found in the song, plus one row for a
 * drum being added. It also converts between screen positions and song times and pitches for that
 * grid. Draw sets the row height, snap size and ticks-to-pixels factor, then rescans every note
 * for its pitches and loads one icon per row. It then draws the icon column, the bar and snap
 * grid, and finally the visible notes and text. DrawBarGuidelines sets the snap width and last
 * visible time that DrawNotes and CalcNotePos read, so it must run before them.
 */
using RenroRel.GenericDraw;
using JalreLin;
using RenroRel.MSong;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;

namespace RenroRel.TrackDraw
{
	public class DrumDraw : BaseTrackDraw
	{
		private static int[] iaKeyYPos = { 73,67,61,55,49,37,31,25,19,13,7,1 };
		private static int[] iaNoteToScroller = { 0,0,1,1,2,2,3,4,4,5,5,6 };

		DrawRect drwRect = new DrawRect();
		
		private double m_dXScale = 1.0;
		private double m_dYScale = 1.0;

		private List<String> drumBitmaps;

		public int iPianoKeysWidth = -1;
		private int iLastLyricX2Pos;
		private int i2ndToLastLyricX2Pos;
		private float iLastLyricYPos;

		private double m_dTicksToPixels;

		public int iKeyHeight;

		DrawRect wholeSubWin;
		protected HashSet<Byte> pitches;
		/// <summary>
		/// 255 marks the add-drum row, whose icon is AddDrum.png; the constructor makes 35 the
		/// pending new drum instead.
		/// </summary>
		public byte newDrumType = 255;
		int iSnapTicks;
		float fSnapWidth;

		/// <summary>
		/// Pixels above the first row, added to every row's Y both when drawing and when hit
		/// testing.
		/// </summary>
		public float fTopBuffer = 16;

		public DrumDraw( Song song, RenroRel.MSong.ViewFilter viewFilter, ViewOptions viewOpts, NotePosNotify npnf, GetSnapResolution gsr ) : base(song, viewFilter, npnf, gsr, viewOpts)
		{
			newDrumType = 35;
		}

		/// <summary>
		/// Rows times row height plus the top buffer: three rows at 32 pixels give 96 + 16 = 112.
		/// </summary>
		public override float GetInstrumentAreaHeight()
		{
			return iKeyHeight * this.GetNumDrumTypes() + fTopBuffer;
		}

		/// <summary>
		/// One more than the pitches found, for the row holding the pending or add-drum entry.
		/// </summary>
		public int GetNumDrumTypes()
		{
			return pitches.Count + 1;
		}

		/// <summary>
		/// If the pending drum is already in the song it falls back to 255, and because this
		/// changes newDrumType the change lasts for later calls. Sorting puts 255 last: with
		/// pitches {36, 38}, a pending 35 gives [35, 36, 38], while a pending 36 gives [36, 38,
		/// 255].
		/// </summary>
		protected List<Byte> GetDrumList()
		{
			List<Byte> drumList = new List<Byte>(pitches);
			if (pitches.Contains(newDrumType))
			{
				newDrumType = 255;
			}
			drumList.Add(newDrumType);
			drumList.Sort();
			return drumList;
		}

		public Byte GetDrumType(int index)
		{
			return GetDrumList()[index];
		}

		/// <summary>
		/// Drum rows have no MIDI value scale, so this returns 0; row placement comes from
		/// GetDrumList instead.
		/// </summary>
		public override float MIDIValueToY(int value)
		{
			return 0;
		}

		public override bool EnsurePitchIsShown(Byte ucPitch, ref double dNewVertScrollPos)
		{
			return false;
		}

		/// <summary>
		/// Only the outline color changes with the flash flag, so a selected note alternates
		/// between two colors as the timer toggles it.
		/// </summary>
		public override void DrawSelectedNote(GenericDraw.DeviceDraw drawDevice, bool bTimerFlash, DrawRect noteRect, int iNoteType)
		{
			if (bTimerFlash)
			{
				drawDevice.DrawRectangle(noteRect, (byte)255, 0, 0,(byte)255);
			}
			else
			{
				drawDevice.DrawRectangle(noteRect, 0, 0, 0, (byte)255);
			}
		}

		public override double XScale()
		{
			return m_dXScale;
		}

		public override double YScale()
		{
			return m_dYScale;
		}

		public override void RenderSizeChanged()
		{
			base.RenderSizeChanged();
		}

		/// <summary>
		/// The vertical scroll position is always reported as 0, since the grid is laid out from
		/// its top.
		/// </summary>
		public override bool GetVertScrollPos(out double scrollPos, int height)
		{
			scrollPos = 0;
			return true;
		}

		public override void SetVertScrollPos( double dVerticalScrollValue)
		{
			base.SetVertScrollPos(dVerticalScrollValue);
		}



		/// <summary>
		/// Rebuilds the pitch set on each Draw by walking a copy of the iterator from time 0 to the
		/// end with only notes shown. That filter is why the cast to MidiMsgNote holds, and the set
		/// keeps each distinct pitch once.
		/// </summary>
		private void GetDrumTypes()
		{
			pitches = new HashSet<Byte>();
			SongIter drumIter = new SongIter(songIter);
			drumIter.GetViewFilter().SetShowOnlyType(MidiMsg.MidiMsgType.MIDIMSG_NOTE);
			drumIter.GoToClosestTimeAfter(new MidiTime(0));
			while (drumIter.TimeNotEnd())
			{
				drumIter.MsgToTop();
				while (drumIter.MsgNotEnd())
				{
					MidiMsgNote note = (MidiMsgNote)drumIter.MsgX();
					pitches.Add(note.GetPitch());

					drumIter.MsgNext();
				}

				drumIter.TimeNextFiltered();
			}
		}

		/// <summary>
		/// Pitches 35 to 81 index the bitmap table from zero, so pitch 38 uses entry 3. Other
		/// pitches, apart from 255, get a null entry (no icon), so each icon stays on its row of
		/// GetDrumList.
		/// </summary>
		private void LoadDrumBitmaps(Object renderToTarget)
		{
			drumBitmaps = new List<string>();

			foreach (Byte drum in GetDrumList() )
			{
				if (drum >= 35 && drum <= 81)
				{
					drumBitmaps.Add(MEnums.saMidiDrumBitmap[drum - 35]);
				}
				else if (drum == 255)
				{
					drumBitmaps.Add("AddDrum.png");
				}
				else
				{
					drumBitmaps.Add(null);
				}
			}
		}

		/// <summary>
		/// Each icon is centred in the left area by moving 16 pixels left, half the 32 pixel base
		/// row, and drawn as a square one row high. A line goes at the top of each row and one more
		/// below the last, so n rows get n + 1 lines.
		/// </summary>
		private void DrawDrumTypes(GenericDraw.DeviceDraw drawDevice, DrawRect drawArea)
		{
			float curY = drawArea.Top + iBorderWidth + fTopBuffer;

			foreach (String drumBitmap in drumBitmaps)
			{
				float drumX = drawArea.Left + iBorderWidth + LeftAreaWidth / 2.0f - 16.0f;
				drawDevice.DrawBitmap(drumBitmap, new DrawRect(drumX, curY, iKeyHeight, iKeyHeight));
				curY += iKeyHeight;
			}

			curY = drawArea.Top + iBorderWidth + fTopBuffer;

			foreach (Byte pitch in GetDrumList())
			{
				drawDevice.DrawLine(drawArea.Left + iBorderWidth, curY, drawArea.Left + LeftAreaWidth + iBorderWidth, curY, 0,0,0,255);
				curY += iKeyHeight;
			}
			drawDevice.DrawLine(drawArea.Left + iBorderWidth, curY, drawArea.Left + LeftAreaWidth + iBorderWidth, curY, 0,0,0,255);

		}


		/// <summary>
		/// Integer division floors the time to a snap cell counted from the left edge, so 250 ticks
		/// with 120 tick cells becomes 240. Draw keeps the cell at least one tick, as a fine snap
		/// in a song of few ticks per quarter would round it to zero. The callback still gets the
		/// unsnapped time.
		/// </summary>
		private void DrawNote(GenericDraw.DeviceDraw drawDevice, MidiMsgNote pNote, int lTimeFromBegin, MidiTime oCurrentTime,
										 int iMsgPos, DrawRect drawArea, bool bInSelection)
		{
			// This adjusts the note position to snap position
			lTimeFromBegin = lTimeFromBegin / iSnapTicks * iSnapTicks;

			float tempNoteX = 0;
			float tempNoteY=0;
			float tempNoteX2=0;
			float tempNoteY2=0;
			char tempSymbol='\0';
			if (CalcNotePos(pNote, lTimeFromBegin, ref tempNoteX, ref tempNoteY, ref tempNoteX2, ref tempNoteY2, ref tempSymbol, drawArea))
			{
				// CalcNotePos gives coordinates relative to the area, so the box is offset by the
				// area's origin here.
				drwRect.Left = drawArea.Left + tempNoteX;
				drwRect.Top = drawArea.Top + tempNoteY;
				drwRect.Width = tempNoteX2 - tempNoteX;
				drwRect.Height = tempNoteY2 - tempNoteY;
				drawDevice.DrawFilledRectangle(drwRect, 0, 190, 160, 128, true, 0,0,0,255);

				// The callback, when set, receives the drawn box, the unsnapped time, the message
				// position and the note's duration in ticks.
				if (NotePosNotifyFunc != null)
				{
					NotePosNotifyFunc(drwRect.Left, drwRect.Top, drwRect.Right, drwRect.Bottom, oCurrentTime.ticks, 0, iMsgPos, pNote.GetDuration().ticks);
				}

			}
			
		}


		/// <summary>
		/// Walks an iterator copy with all message types shown, from the left edge up to
		/// oLastVisibleTime. A time counts as selected when it lies between the selection's start
		/// and end, inclusive. Notes and text go to their drawers, and other types are skipped.
		/// </summary>
		private void DrawNotes(GenericDraw.DeviceDraw drawDevice, DrawRect drawArea, SelectionRange selRange)
		{
			MidiMsg pMsg;
			SongIter localiter = new SongIter(songIter);
			if (localiter.GetViewFilter() != null)
				localiter.GetViewFilter().SetShowAllTypes();
			localiter.GoToClosestTimeAfter(m_LeftEdgeTime);
			while (localiter.TimeNotEnd() && localiter.GetCurrentTime() < oLastVisibleTime)
			{
				bool bInSelection = false;
				if (selRange != null && (localiter.GetCurrentTime() >= selRange.oStartTime && (localiter.GetCurrentTime() <= selRange.oEndTime)))
				{
					bInSelection = true;
				}
				int lTimeFromBegin =  localiter.GetCurrentTime().ticks - m_LeftEdgeTime.ticks;
				localiter.MsgToTop();
				while (localiter.MsgNotEnd())
				{
					pMsg = localiter.MsgX();
					switch (pMsg.GetMIDIType())
					{
						case MidiMsg.MidiMsgType.MIDIMSG_NOTE:
							DrawNote(drawDevice, (MidiMsgNote)pMsg, lTimeFromBegin, localiter.GetCurrentTime(), localiter.MsgPos(), drawArea, bInSelection);
							break;
						case MidiMsg.MidiMsgType.MIDIMSG_TEXT:
							DrawLyric(drawDevice, (int)(lTimeFromBegin * m_dTicksToPixels), (MidiMsgText)pMsg, drawArea, bInSelection);
							break;
					}
					localiter.MsgNext();
				}
				localiter.TimeNextFiltered();
			}
		}

		private void DrawLyric(GenericDraw.DeviceDraw drawDevice, int iXDrawPos, MidiMsgText pTextMsg, DrawRect drawArea, bool bInSelection)
		{
			bool bShowTheLyric = true;
			if (pTextMsg.GetTextType() == MidiMsgText.TextType.TT_LYRIC)
			{
				if (viewOptions.m_bShowLyrics == false)
					bShowTheLyric = false;
			}
			else if (pTextMsg.GetTextType() == MidiMsgText.TextType.TT_COMMENT)
			{
				if (viewOptions.m_bShowComments == false)
					bShowTheLyric = false;
			}
			else
			{
				if (viewOptions.m_bShowOtherText == false)
					bShowTheLyric = false;
				// Audio, audio loop and SLR markers in the text are never shown
				if (pTextMsg.GetText().StartsWith("Audio:") ||
					pTextMsg.GetText().StartsWith("AudioLoop:") ||
					pTextMsg.GetText().StartsWith("SLR:"))
					bShowTheLyric = false;
			}

			if (bShowTheLyric)
			{

				float iYPos;
				// -1 means no lyric has been drawn yet in this Draw, so the first one starts at
				// the default position.
				if (iLastLyricYPos == -1)
				{
					iYPos = GetDefaultLyricYPos();
				}
				else
				{
					iYPos = iLastLyricYPos;
				}

				// If the previous text reaches past this x, this one moves down a row, or up a row
				// when the one before also overlaps. A move down past the area height less one row
				// goes up two rows instead: with 32 pixel rows and a 150 high area, 100 becomes
				// 132, which exceeds 118, so it becomes 68.
				if (iLastLyricX2Pos > iXDrawPos)
				{
					// Indent the ones that are bunched
					// (so long as the 2nd to last wasn't X wise too close too)
					if (i2ndToLastLyricX2Pos > iXDrawPos)
					{
						iYPos = iYPos - iKeyHeight;
					}
					else
					{
						iYPos = iYPos + iKeyHeight;
						if (iYPos > drawArea.Height - iKeyHeight)
							iYPos = iYPos - iKeyHeight * 2;
					}
				}

				iLastLyricYPos = iYPos;
				drawDevice.DrawText("Arial", 11, drawArea.Left + iXDrawPos + 5, drawArea.Top + iYPos, iKeyHeight * 6, iKeyHeight, pTextMsg.GetText(), 0, 0, 0, false);

				// The text width is read right after drawing to record where this lyric ends, plus
				// one pixel.
				i2ndToLastLyricX2Pos = iLastLyricX2Pos;
				float width, height;
				drawDevice.TextDimensions( out width, out height);
				iLastLyricX2Pos = iXDrawPos + (int)(width + 1);
			}
		}




		/// <summary>
		/// Two rows above the bottom of the note area, with its height capped at 10000: an area 300
		/// high with 32 pixel rows gives 236.
		/// </summary>
		public override float GetDefaultLyricYPos()
		{
			return (float)(Math.Min((double)10000, noteDrawArea.Height) - iKeyHeight * 2);
		}




		public override void Draw( GenericDraw.DeviceDraw drawDevice, ref DrawRect drawArea, ref DrawRect noteArea, bool bIsSelectedTrack, MasterSlave eMasterSlave, SelectionRange selRange, Instrument placementInstrument)
		{
			this.wholeSubWin = drawArea;
			drawDevice.SetClippingRegion (drawArea);
			base.Draw(drawDevice, ref drawArea, ref noteArea, bIsSelectedTrack, eMasterSlave, selRange, placementInstrument);
			noteArea = drawArea;
			noteDrawArea = drawArea;

			// Rows are 32 pixels scaled by the X scale, not the Y scale.
			iKeyHeight = (int)(32 * m_dXScale);
			// Whole-note ticks times the snap resolution, at least one tick: 480 ticks per quarter
			// and a resolution of 1/16 give 1920 / 16 = 120.
			iSnapTicks = Math.Max(1, (int) (songIter.GetSong().GetTicksPerQuarter() * 4 * GetSnapResolutionFunc()));
			// Pixels per tick: 40 pixels per quarter at 480 ticks per quarter gives 1/12 pixel per
			// tick.
			m_dTicksToPixels = viewOptions.m_iQuarterNumPixels * m_dXScale /
				songIter.GetSong().GetTicksPerQuarter();

			// The lyric stagger state is reset on each Draw so texts from the previous pass do not
			// push the first one.
			iLastLyricX2Pos = 0;
			i2ndToLastLyricX2Pos = 0;
			iLastLyricYPos = -1;

			GetDrumTypes();

			LoadDrumBitmaps(drawDevice);

			DrawDrumTypes(drawDevice, wholeSubWin);
			// The grid and notes are clipped to the note area, so the last bar line stays out of
			// the right border.
			drawDevice.SetClippingRegion(drawArea);
			DrawBarGuidelines(drawDevice, drawArea);
			DrawNotes(drawDevice, drawArea, selRange);
			drawDevice.UnsetClippingRegion();

			
			drawDevice.UnsetClippingRegion();
		}

		/// <summary>
		/// A strip 8 pixels wide, starting one pixel left of the playbar and spanning the note area
		/// height; an empty rect when TimeToX finds the time off screen.
		/// </summary>
		public override DrawRect GetSubWinPlayBarRect()
		{
			float x = 0;
			if (TimeToX(playbarTime, ref x))
			{
				return new DrawRect((int)(noteDrawArea.Left + x-1), noteDrawArea.Top, (int)(noteDrawArea.Left + x +7) - (int)(noteDrawArea.Left + x-1) , noteDrawArea.Height);
			}
			else
				return new DrawRect();
		}

		/// <summary>
		/// Converts pixels to ticks from the left edge: 30 pixels at 1/12 pixel per tick is 360
		/// ticks. With snapping, the time is floored to a cell sized from the given ticks per
		/// quarter, so 370 in 120 tick cells becomes 360.
		/// </summary>
		public override bool XToTime(int X, ref MidiTime oAtTime, bool bSnap, int iTicksPerQuarter)
		{

			if (X < 0)
				return false;

			int iSnapTicks;

			// Get the time based on the x axis value
			double ticks = X / m_dTicksToPixels;
			oAtTime = (MidiTime)(int)(LeftEdgeTime + ticks);

			// If we need to snap it, recalculate the time to snap to the beginning of the snap size that contains it
			if (bSnap)
			{
				iSnapTicks = Math.Max(1, (int)(iTicksPerQuarter * 4 * this.GetSnapResolutionFunc()));
				oAtTime = (MidiTime)(oAtTime.ticks / iSnapTicks * iSnapTicks);
			}

			return true;
		}

		/// <summary>
		/// Fails for times after oLastVisibleTime or before the left edge; otherwise gives whole
		/// pixels from the note area's left.
		/// </summary>
		public override bool TimeToX(MidiTime oTime, ref float X)
		{
			if (oTime > oLastVisibleTime)
			{
				return false;
			}

			oTime = oTime - LeftEdgeTime;

			if (oTime < (MidiTime)0)
			{
				return false;
			}
			X =  (int)(oTime.ticks * m_dTicksToPixels);
			return true;
		}

		public override bool YToMIDIValue(int iY, ref int value)
		{
			Byte ucPitch = 0;
			bool b = NoteYToPitch(iY, ref ucPitch);
			value = ucPitch;
			return b;
		}

		public void NewDrumType(byte drumPitch)
		{
			newDrumType = drumPitch;
		}


		/// <summary>
		/// With the area at 0, a 16 pixel buffer and 32 pixel rows, Y 60 gives (60 - 16) / 32 = row
		/// 1. Points above the rows give -1, and points below give indexes past the last row.
		/// </summary>
		public int GetDrumIndex(int iY)
		{
			double dRowsY = iY - noteDrawArea.Top - fTopBuffer;
			
			if (dRowsY >= 0)
				return (int)(dRowsY / iKeyHeight);
			else
				return -1;
		}

		/// <summary>
		/// The rows are GetDrumList's, the pending new drum sorted in among them. Indexes past them
		/// fail with pitch 0.
		/// </summary>
		public bool NoteYToPitch(int iY, ref byte ucPitch)
		{
			int i = GetDrumIndex(iY);
			if (i >= 0 && i <= pitches.Count)
			{
				ucPitch = GetDrumType(i);
				return true;
			}
			ucPitch = 0;
			return false;
		}


		private void DrawBarGuidelines(GenericDraw.DeviceDraw drawDevice, DrawRect drawArea)
		{
			int lAtTime;
			int i;
			float fStartX;


			float fCurX = drawArea.Left;
			int lCurBar = 0;
			int iBeatValue = 0;
			int iRemainTicks = 0;
			bool bTimeKeyChanged = false;
			bool bPastEnd = false;
			TimeAndKeySignature oTimeKey = null;


			// Get the default numerator and ticks per measure
			lAtTime = m_LeftEdgeTime.ticks;
			songIter.GetSong().TimeKeyAt((MidiTime)lAtTime, out oTimeKey);
			// Bar length is ticks per quarter times the signature fraction times four, so a
			// fraction of 1 at 480 ticks per quarter gives 1920.
			int iMeasureTicks = (int)(songIter.GetSong().GetTicksPerQuarter() * oTimeKey.GetFraction() * 4);
			int iNumerator = oTimeKey.GetNumerator();
			float fBeatSpace = (float)(iMeasureTicks * m_dTicksToPixels / iNumerator);
			// One snap cell, the spacing DrawNote places hits at. CalcNotePos uses it as the width
			// of every hit.
			fSnapWidth = (float)(iSnapTicks * m_dTicksToPixels);

			// Get bar number for the beginning of the measure left edge
			MidiTime oBarRemainder = new MidiTime();
			songIter.GetSong().TicksToBarTime((MidiTime)lAtTime, ref lCurBar, ref iBeatValue, ref iRemainTicks, ref oBarRemainder);
			lAtTime -= oBarRemainder.ticks;

			
			float miny = drawArea.Top + fTopBuffer;

			float maxy = miny + (iKeyHeight * this.GetNumDrumTypes());

			// Each pass draws one bar and its number. The loop stops after the bar whose end
			// reaches the right edge, so that last bar line can fall past it.
			do
			{
				if (this.viewOptions.m_bShowBarNumbers)
					DrawBarNumber(lCurBar, drawDevice, fCurX, drawArea.Top);
				lCurBar++;
				float fBarStartX = fCurX;
				fCurX += (float)(iMeasureTicks * m_dTicksToPixels);
				if (fCurX >= drawArea.Width + drawArea.Left)
					bPastEnd = true;

				oLastBarStartTime = (MidiTime)lAtTime;

				// Bar line
				drawDevice.DrawLine(fCurX, miny, fCurX, maxy, 112,128,144,255);

				// Beat lines
				fStartX = fBarStartX;
				// Short 4 pixel beat marks at the top, one per beat after the bar's first, so a
				// numerator of 4 gives 3.
				for (i=1; i<iNumerator; i++)
				{
					fStartX += fBeatSpace;
					drawDevice.DrawLine(fStartX, drawArea.Top, fStartX, drawArea.Top + 4, 112, 128, 144, 255);
				}

				float fStartX2 = fBarStartX + this.fSnapWidth;
				// A grid line at each snap cell inside the bar: a 1920 tick bar in 120 tick cells
				// gets 15 lines, and the bar line closes the 16th cell.
				for (i = 1; i * iSnapTicks < iMeasureTicks; i++)
				{
					drawDevice.DrawLine(fStartX2, miny, fStartX2, maxy, 112, 128, 144, 255);

					fStartX2 += this.fSnapWidth;
				}
				drawDevice.DrawLine(fCurX, drawArea.Top, fCurX, maxy, 112, 128, 144, 255);

				lAtTime += iMeasureTicks;
				// The signature is checked again at each new bar, so a change takes effect from
				// that bar on.
				songIter.GetSong().NextTimeKeyAt((MidiTime)lAtTime, out oTimeKey, out bTimeKeyChanged);
				if (bTimeKeyChanged)
				{
					iMeasureTicks = (int) (songIter.GetSong().GetTicksPerQuarter() * oTimeKey.GetFraction() * 4);
					iNumerator = oTimeKey.GetNumerator();
					fBeatSpace = (float)(iMeasureTicks * m_dTicksToPixels / iNumerator);
				}

			} while (bPastEnd == false);

			// horizontal lines
			drawDevice.DrawLine(drawArea.Left, miny, drawArea.Right, miny, 112, 128, 144, 255);
			// Row borders between the top and bottom lines, n - 1 of them for n rows.
			for (int drumIndex = 1; drumIndex < this.GetNumDrumTypes(); drumIndex++)
			{
				float linesofst = miny + drumIndex * iKeyHeight;
				drawDevice.DrawLine(drawArea.Left, linesofst, drawArea.Right, linesofst, 112, 128, 144, 255);
			}
			drawDevice.DrawLine(drawArea.Left, maxy , drawArea.Right, maxy, 112, 128, 144, 255);

			// The end of the last drawn bar, so DrawNotes and TimeToX cover every bar on screen.
			oLastVisibleTime = (MidiTime)lAtTime;
		}



		private void DrawBarNumber(int lAtBar, GenericDraw.DeviceDraw drawDevice, float fStartX, float fStartY)
		{
			string barnum = "";
			// Bars are shown counting from 1.
			barnum = barnum + (lAtBar + 1).ToString();

			int size = (int) (12.0 * m_dYScale);

			drawDevice.DrawText("Arial", size, fStartX + 5, fStartY, iKeyHeight, iKeyHeight, barnum, 0, 0, 0, false);
		}


		/// <summary>
		/// Returns the top offset of the pitch's row in GetDrumList; a pitch with no row gets 0,
		/// the first row. The parameter hides the field of the same name.
		/// </summary>
		public int NotePosToPixelY(int iNotePitch, int iKeyHeight)
		{
			int drumIndex = 0;

			foreach (Byte pitch in GetDrumList())
			{
				if (pitch == iNotePitch)
				{
					return drumIndex * iKeyHeight;
				}
				else
				{
					drumIndex++;
				}
			}
			return 0;
		}

		/// <summary>
		/// Coordinates are relative to the area. At 1/12 pixel per tick, 240 ticks give X 21 after
		/// the one pixel inset, and a 10 pixel cell ends it at 30. Row 2 of 32 pixels with the 16
		/// pixel buffer spans Y 81 to 111. The box is at least one pixel wide and cut to the area's
		/// size, and the result says whether any of it remains.
		/// </summary>
		public override bool CalcNotePos(MidiMsgNote pNote, int lTimeFromBegin, ref float fNoteX, ref float fNoteY, ref float fNoteX2, ref float fNoteY2, ref char cDrawSymbol, DrawRect drawArea)
		{
			Byte ucPitch = pNote.GetPitch();

			float fClipRight = drawArea.Width;
			float fClipBottom = drawArea.Height;
			
			// Calculate x pos
			fNoteX = (int)(lTimeFromBegin * m_dTicksToPixels) + 1;
			fNoteY = this.NotePosToPixelY(ucPitch, iKeyHeight) + 1 + fTopBuffer;
						
			fNoteX2 = fNoteX + fSnapWidth - 1;
			if (fNoteX2 < (fNoteX + 1))
				fNoteX2 = fNoteX + 1;
			
			fNoteY2 = fNoteY + iKeyHeight - 2;

			// clip to draw area
			if (fNoteY < 0)
				fNoteY = 0;
			if (fNoteX < 0)
				fNoteX = 0;
			if (fNoteX2 > fClipRight)
				fNoteX2 = fClipRight;
			if (fNoteY2 > fClipBottom)
				fNoteY2 = fClipBottom;
			cDrawSymbol = '\x00';
			return ((fNoteX2 >= fNoteX) && (fNoteY2 >= fNoteY));
		}



	}
}
