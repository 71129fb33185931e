using RenroRel.MSong;
using Xunit;

namespace RenroRel.Tests
{
	public class DialogCommandTests
	{
		//	Change Slur: the slur text's duration is shown as bars/beats/ticks in the meter at the
		//	slur's start (SlurWin load) and converted back on OK; unchanged, it must come back whole.
		[Fact]
		public void SlurDurationRoundTripsInMeterAtItsStart()
		{
			Song s = new Song();			//	4/4, 384 ticks per quarter
			s.SetTimeSig(2, 3, 4);
			string sText = null;
			MidiMsgText.CreateSlurText(60, -6, 64, -6, true, 1152 + 384, ref sText);
			byte ucStart = 0, ucEnd = 0;
			int iStart = 0, iEnd = 0;
			bool bUp = false;
			MidiTime oDur = new MidiTime();
			new MidiMsgText(0, MidiMsgText.TextType.TT_CUE_POINT, sText).ParseSlurText(ref ucStart, ref iStart, ref ucEnd, ref iEnd, ref bUp, ref oDur);

			MidiTime oStart = 2 * 1536 + 1152;	//	bar 3, in 3/4
			int iBars = 0, iBeats = 0, iTicks = 0;
			s.AmountTicksToBarTime(oStart, oDur, ref iBars, ref iBeats, ref iTicks);
			Assert.Equal(new[] { 1, 1, 0 }, new[] { iBars, iBeats, iTicks });
			MidiTime oBack = new MidiTime();
			s.AmountBarTimeToTicks(oStart, iBars, iBeats, iTicks, ref oBack);
			Assert.Equal(1536, oBack.ticks);
		}
	}
}
