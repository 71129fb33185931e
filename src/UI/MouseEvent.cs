using System;
using RenroRel.MSong;

namespace RenroRel.UI
{
	/// <summary>
	/// One press of a pointer, from down to up. SongUI keeps it in its list and hands it to the
	/// sub-window at index subWindow, which fills in the rest as the press goes on. downX/downY and
	/// upX/upY are canvas points; the NoteArea values are the same points relative to the
	/// sub-window's note area.
	/// </summary>
	public class MouseEvent
	{
		public Int32 deviceID;
		public bool leftMouseButton;
		public int subWindow;
		public double downX, downY, upX, upY;
		public float downNoteAreaX, downNoteAreaY, upNoteAreaX, upNoteAreaY;
		public bool doubleClick;
		public bool bMouseDownOnNote;
		public MidiTime oMouseDownTime = new MidiTime(0);
		public MidiTime msgTime = new MidiTime(0);
		public MidiMsg selectedMidiMsg;
		public int iLastPosX, iLastPosY;

		public MouseEvent(Int32 id, bool bLeftButton, double X, double Y, int iSubWindow)
		{
			deviceID = id;
			leftMouseButton = bLeftButton;
			downX = X;
			downY = Y;
			subWindow = iSubWindow;
		}
	}
}
