using RenroRel.MSong;

namespace RenroRel.UI
{
	/// <summary>
	/// The clickable area of one drawn item, in canvas coordinates, with the time and message
	/// position that select it. The time in the measure and the item type are not kept.
	/// </summary>
	public class ItemSpot
	{
		private float fLeft, fTop, fRight, fBottom;
		private MidiTime oAtTime;
		private int iMsgPos;

		public ItemSpot(float l, float t, float r, float b, MidiTime atTime, MidiTime timeInMeasure, int msgPos, int itemType)
		{
			fLeft = l;
			fTop = t;
			fRight = r;
			fBottom = b;
			oAtTime = atTime;
			iMsgPos = msgPos;
		}

		public MidiTime GetAtTime()
		{
			return oAtTime;
		}

		public int GetMsgPos()
		{
			return iMsgPos;
		}

		// The edges count as inside.
		public bool Contains(int x, int y)
		{
			return x >= fLeft && x <= fRight && y >= fTop && y <= fBottom;
		}
	}
}
