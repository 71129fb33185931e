namespace RenroRel.MSong
{
	//
	// A General MIDI program with its bank. instrument 255 means no instrument, bank -1 no bank.
	//
	public class Instrument
	{
		public byte instrument;
		public int bank;

		public Instrument() : this(-1, 255)
		{
		}

		public Instrument(byte ucInstrument) : this(-1, ucInstrument)
		{
		}

		public Instrument(Instrument oInstrument) : this(oInstrument.bank, oInstrument.instrument)
		{
		}

		public Instrument(int iBank, byte ucInstrument)
		{
			bank = iBank;
			instrument = ucInstrument;
		}

		public int GetBank() { return bank; }
		public void SetBank(int i) { bank = i; }
		public void SetInstrument(byte uc) { instrument = uc; }

		public static explicit operator byte(Instrument o) { return o.instrument; }

		//	Told apart by program number: notes carry the program, a track default may also carry a bank
		public static bool operator ==(Instrument a, Instrument b)
		{
			if (ReferenceEquals(a, b))
				return true;
			if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
				return false;
			return a.instrument == b.instrument;
		}

		public static bool operator !=(Instrument a, Instrument b) { return !(a == b); }

		public override bool Equals(object o) { return o is Instrument && this == (Instrument)o; }
		public override int GetHashCode() { return instrument; }
	}
}
