namespace RenroRel.MSong
{
	//
	// The meter and key in force from bar iAtBar on, until the next one.
	//
	public class TimeAndKeySignature
	{
		//	The MIDI key signature number: sharps count up from C, flats count down
		public enum Flats
		{
			KEY_UNDEFINED = -8,
			KEY_Gf = -6,
			KEY_Df = -5,
			KEY_Af = -4,
			KEY_Ef = -3,
			KEY_Bf = -2,
			KEY_F = -1,
			KEY_C = 0,
			KEY_G = 1,
			KEY_D = 2,
			KEY_A = 3,
			KEY_E = 4,
			KEY_B = 5,
			KEY_Fs = 6
		}

		//	Same order as the writer's scale types
		public enum MajorMinor
		{
			MAJOR,
			NATURAL_MINOR,
			HARMONIC_MINOR,
			PENTATONIC,
			WHOLE_STEP,
			MAJOR_MINOR_UNDEFINED
		}

		//	Semitones of each scale above its tonic. The minors start on the relative minor, 3 below the major tonic
		private static readonly int[][] iaaScales =
		{
			new int[] { 0, 2, 4, 5, 7, 9, 11 },
			new int[] { 0, 2, 3, 5, 7, 8, 10 },
			new int[] { 0, 2, 3, 5, 7, 8, 11 },
			new int[] { 0, 2, 4, 7, 9 },
			new int[] { 0, 2, 4, 6, 8, 10 }
		};

		private int iAtBar;
		public Flats eFlats;
		public MajorMinor eMajorMinor;
		public int iNumerator;
		public int iDenominator;

		public TimeAndKeySignature(int iPAtBar, Flats ePFlats, MajorMinor ePMajorMinor, int iPNumerator, int iPDenominator)
		{
			iAtBar = iPAtBar;
			eFlats = ePFlats;
			eMajorMinor = ePMajorMinor;
			iNumerator = iPNumerator;
			iDenominator = iPDenominator;
		}

		public TimeAndKeySignature(TimeAndKeySignature o)
			: this(o.iAtBar, o.eFlats, o.eMajorMinor, o.iNumerator, o.iDenominator)
		{
		}

		public int GetAtBar() { return iAtBar; }
		public int GetNumerator() { return iNumerator; }
		public int GetDenominator() { return iDenominator; }
		public void SetNumerator(byte uc) { iNumerator = uc; }
		public void SetDenominator(byte uc) { iDenominator = uc; }
		public Flats GetFlats() { return eFlats; }
		public void SetFlats(Flats e) { eFlats = e; }
		public MajorMinor GetMajorMinor() { return eMajorMinor; }
		public void SetMajorMinor(MajorMinor e) { eMajorMinor = e; }

		//	Whole notes in a bar: 3/4 is .75
		public double GetFraction()
		{
			return (double)iNumerator / iDenominator;
		}

		//	The next pitch of this key's scale above (iDirection 1) or below (-1) ucPitch
		public byte GetNextNote(int iDirection, byte ucPitch)
		{
			int iScale = eMajorMinor < MajorMinor.MAJOR_MINOR_UNDEFINED ? (int)eMajorMinor : 0;
			//	Each sharp moves the major tonic up a fifth
			int iTonic = ((int)eFlats * 7 % 12 + 12) % 12;
			if (eMajorMinor == MajorMinor.NATURAL_MINOR || eMajorMinor == MajorMinor.HARMONIC_MINOR)
				iTonic = (iTonic + 9) % 12;

			int iPitch = ucPitch;
			do
				iPitch += iDirection;
			while (System.Array.IndexOf(iaaScales[iScale], ((iPitch - iTonic) % 12 + 12) % 12) == -1);
			return (byte)iPitch;
		}
	}
}
