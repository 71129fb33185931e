/*
 * Converts between bars, beats and ticks, and answers questions about paired MIDI controller
 * numbers. The methods share no state, and BarsBeatsTicksTOMidiTime and AmountTimeTOBarsBeatsTicks
 * are inverses built on ticksperqiTOticksperbeatl. Bars and beats count from 0. A zero numerator,
 * denominator or ticks-per-bar or ticks-per-beat value throws DivideByZeroException.
 */
namespace RenroRel.MSong
{
	//
	// Bar / beat / tick arithmetic (names read as: what it takes TO what it gives) and controller helpers.
	// A beat is the meter's denominator note; tpq is ticks per quarter note.
	//
	public static class UtilFunc
	{
		public static int ticksperqiTOticksperbarl(int iTicksPerQuarter, double dFraction)
		{
			// With 480 tpq, a 3/4 bar is 480 * 4 * .75 = 1440 ticks; the cast truncates any
			// fraction.
			return (int)(iTicksPerQuarter * 4 * dFraction);
		}

		public static int ticksperbarlTOticksperbeatl(int iTicksPerBar, int iNumerator)
		{
			return iTicksPerBar / iNumerator;
		}

		public static int ticksperqiTOticksperbeatl(int iTicksPerQuarter, int iDenominator)
		{
			// A whole note is 4 quarters, so with 480 tpq a 6/8 beat is 1920 / 8 = 240 ticks.
			return iTicksPerQuarter * 4 / iDenominator;
		}

		public static int barsiTOticks(int iBars, int iTicksPerBar)
		{
			return iBars * iTicksPerBar;
		}

		public static int barsiTOticks(int iBars, int iTicksPerQuarter, int iNumerator, int iDenominator)
		{
			return iBars * iNumerator * ticksperqiTOticksperbeatl(iTicksPerQuarter, iDenominator);
		}

		public static int barsiTObeatsi(int iBars, int iNumerator) { return iBars * iNumerator; }
		public static int beatsiTIMESticksperbeatl(int iBeats, int iTicksPerBeat) { return iBeats * iTicksPerBeat; }
		public static int ticksDIVticksperbarl(int iTicks, int iTicksPerBar) { return iTicks / iTicksPerBar; }
		public static int ticksMODticksperbarl(int iTicks, int iTicksPerBar) { return iTicks % iTicksPerBar; }
		public static int ticksDIVticksperbeatl(int iTicks, int iTicksPerBeat) { return iTicks / iTicksPerBeat; }
		public static int ticksMODticksperbeatl(int iTicks, int iTicksPerBeat) { return iTicks % iTicksPerBeat; }

		public static void BarsBeatsTicksTOMidiTime(int iBars, int iBeats, int iTicks,
			int iTicksPerQuarter, int iNumerator, int iDenominator, ref MidiTime oTime)
		{
			int iTicksPerBeat = ticksperqiTOticksperbeatl(iTicksPerQuarter, iDenominator);
			// Beats are counted from the bar start, so bar 2, beat 0, tick 120 in 3/4 at 480 tpq
			// gives (2 * 3 + 0) * 480 + 120 = 3000.
			oTime = (iBars * iNumerator + iBeats) * iTicksPerBeat + iTicks;
		}

		public static void AmountTimeTOBarsBeatsTicks(MidiTime oTime, ref int iBars, ref int iBeats, ref int iTicks,
			int iTicksPerQuarter, int iNumerator, int iDenominator)
		{
			int iTicksPerBeat = ticksperqiTOticksperbeatl(iTicksPerQuarter, iDenominator);
			// Tracing 3000 ticks back in 3/4 at 480 tpq: the bar is 1440 ticks, so bars 2,
			// remainder 120, beats 0, ticks 120.
			iBars = oTime.ticks / (iTicksPerBeat * iNumerator);
			iBeats = oTime.ticks % (iTicksPerBeat * iNumerator) / iTicksPerBeat;
			iTicks = oTime.ticks % iTicksPerBeat;
		}

		//	Controllers 0-31 have their fine (LSB) part in controller number + 32
		public static bool Is2ByteController(byte ucController)
		{
			return ucController < 32;
		}

		public static bool IsControllerLSBOf(byte ucLSBController, byte ucMSBController)
		{
			// For example, 39 is the LSB of 7, but 71 is not the LSB of 39, because 39 is not
			// below 32.
			return Is2ByteController(ucMSBController) && ucLSBController == ucMSBController + 32;
		}

		public static byte GetControllerLSBOf(byte ucMSBController)
		{
			return (byte)(ucMSBController + 32);
		}
	}
}
