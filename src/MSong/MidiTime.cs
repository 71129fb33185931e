namespace RenroRel.MSong
{
	//
	// A time in MIDI ticks, either an absolute position in the song or a length.
	// A struct so that copies made with '=' never share a value.
	// An int turns into a MidiTime by itself, the way back needs a cast.
	//
	public struct MidiTime
	{
		public int ticks;

		public MidiTime(int iTicks)
		{
			ticks = iTicks;
		}

		public MidiTime(MidiTime oTime)
		{
			ticks = oTime.ticks;
		}

		public static implicit operator MidiTime(int iTicks) { return new MidiTime(iTicks); }
		public static explicit operator int(MidiTime oTime) { return oTime.ticks; }
		public static explicit operator long(MidiTime oTime) { return oTime.ticks; }

		public static MidiTime operator +(MidiTime a, MidiTime b) { return new MidiTime(a.ticks + b.ticks); }
		public static MidiTime operator -(MidiTime a, MidiTime b) { return new MidiTime(a.ticks - b.ticks); }
		public static bool operator <(MidiTime a, MidiTime b) { return a.ticks < b.ticks; }
		public static bool operator >(MidiTime a, MidiTime b) { return a.ticks > b.ticks; }
		public static bool operator <=(MidiTime a, MidiTime b) { return a.ticks <= b.ticks; }
		public static bool operator >=(MidiTime a, MidiTime b) { return a.ticks >= b.ticks; }
		public static bool operator ==(MidiTime a, MidiTime b) { return a.ticks == b.ticks; }
		public static bool operator !=(MidiTime a, MidiTime b) { return a.ticks != b.ticks; }

		public override bool Equals(object o) { return o is MidiTime && ((MidiTime)o).ticks == ticks; }
		public override int GetHashCode() { return ticks; }
	}
}
