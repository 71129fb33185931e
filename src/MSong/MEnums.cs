using System;

namespace RenroRel.MSong
{
	//
	// Enums and look-up tables shared by the song model, the drawing and the dialogs
	//
	public static class MEnums
	{
		// In the order of NotePropertiesDialog's duration images, shortest first; D = dotted.
		// 24, 12, 6 and 3 are the triplet lengths of 16, 8, 4 and 2.
		public enum NoteDurationType
		{
			NDT_64, NDT_64D, NDT_32, NDT_24, NDT_32D, NDT_16, NDT_12, NDT_16D, NDT_8, NDT_6, NDT_8D,
			NDT_4, NDT_3, NDT_4D, NDT_2, NDT_2D, NDT_1,
			Undefined_Duration
		};

		// The first six are the rows of MeasureDrawInfo.KeySigStaffLinePositions, in that order.
		// GRAND_CLEF (treble and bass staffs) is only a view option; a measure holds the clef of one staff.
		public enum ClefEnumType
		{
			TREBLE_CLEF_UP_STEM, TREBLE_CLEF_DOWN_STEM, BASS_CLEF_UP_STEM, BASS_CLEF_DOWN_STEM, ALTO_CLEF, NO_CLEF,
			GRAND_CLEF
		};

		// How a note's pitch is shown on the staff
		public enum StaffNoteType { SN_NATURAL, SN_SHARP, SN_FLAT };

		// In the order of PianoRollOptDlg's combo: Standard, Flat
		public enum PianoType { KEYS_88, KEYS_FLAT };

		public enum MouseDownArea { NONE, UNDEFINED_AREA, BLANK_AREA, INSTRUMENT_SELECT_AREA, ON_NOTE, NOTE_AREA };

		// In the order of VoiceToNoteOptWin's "Delete rests" combo (None, Short, All), whose index
		// is saved as WTNDeleteRests: none keeps the timing, short erases the rest before the first note
		public enum WTMEraseRestPolicy { WTME_KEEP_TIMING, WTME_ERASE_BEGINNING, WTME_ERASE_RESTS };

		// General MIDI instrument names, indexed by program number
		public static string[] saMidiMap =
		{
			"Acoustic Grand Piano", "Bright Acoustic Piano", "Electric Grand Piano", "Honky-tonk Piano",
			"Electric Piano 1", "Electric Piano 2", "Harpsichord", "Clavinet",
			"Celesta", "Glockenspiel", "Music Box", "Vibraphone",
			"Marimba", "Xylophone", "Tubular Bells", "Dulcimer",
			"Drawbar Organ", "Percussive Organ", "Rock Organ", "Church Organ",
			"Reed Organ", "Accordion", "Harmonica", "Tango Accordion",
			"Acoustic Guitar (nylon)", "Acoustic Guitar (steel)", "Electric Guitar (jazz)", "Electric Guitar (clean)",
			"Electric Guitar (muted)", "Overdriven Guitar", "Distortion Guitar", "Guitar Harmonics",
			"Acoustic Bass", "Electric Bass (finger)", "Electric Bass (pick)", "Fretless Bass",
			"Slap Bass 1", "Slap Bass 2", "Synth Bass 1", "Synth Bass 2",
			"Violin", "Viola", "Cello", "Contrabass",
			"Tremolo Strings", "Pizzicato Strings", "Orchestral Harp", "Timpani",
			"String Ensemble 1", "String Ensemble 2", "Synth Strings 1", "Synth Strings 2",
			"Choir Aahs", "Voice Oohs", "Synth Voice", "Orchestra Hit",
			"Trumpet", "Trombone", "Tuba", "Muted Trumpet",
			"French Horn", "Brass Section", "Synth Brass 1", "Synth Brass 2",
			"Soprano Sax", "Alto Sax", "Tenor Sax", "Baritone Sax",
			"Oboe", "English Horn", "Bassoon", "Clarinet",
			"Piccolo", "Flute", "Recorder", "Pan Flute",
			"Blown Bottle", "Shakuhachi", "Whistle", "Ocarina",
			"Lead 1 (square)", "Lead 2 (sawtooth)", "Lead 3 (calliope)", "Lead 4 (chiff)",
			"Lead 5 (charang)", "Lead 6 (voice)", "Lead 7 (fifths)", "Lead 8 (bass + lead)",
			"Pad 1 (new age)", "Pad 2 (warm)", "Pad 3 (polysynth)", "Pad 4 (choir)",
			"Pad 5 (bowed)", "Pad 6 (metallic)", "Pad 7 (halo)", "Pad 8 (sweep)",
			"FX 1 (rain)", "FX 2 (soundtrack)", "FX 3 (crystal)", "FX 4 (atmosphere)",
			"FX 5 (brightness)", "FX 6 (goblins)", "FX 7 (echoes)", "FX 8 (sci-fi)",
			"Sitar", "Banjo", "Shamisen", "Koto",
			"Kalimba", "Bagpipe", "Fiddle", "Shanai",
			"Tinkle Bell", "Agogo", "Steel Drums", "Woodblock",
			"Taiko Drum", "Melodic Tom", "Synth Drum", "Reverse Cymbal",
			"Guitar Fret Noise", "Breath Noise", "Seashore", "Bird Tweet",
			"Telephone Ring", "Helicopter", "Applause", "Gunshot"
		};

		// Image file names (in Images/instrument/) indexed by program number: one image for each
		// General MIDI family of eight programs
		public static string[] saMidiMapBitmap = MakeMidiMapBitmap();

		// Image file names (in Images/instrument/, where DrawBitmap looks) for the General MIDI drums 35..81, indexed by drum - 35
		public static string[] saMidiDrumBitmap = MakeMidiDrumBitmap();

		// Controller tables indexed by controller number; 255 is the pitch wheel. The values of the
		// 2-byte controllers 0..31 are 14 bit (MSB * 128 + LSB), so their range is 0..16383.
		public static int[] iaControllerRangesHigh = new int[256];
		public static int[] iaControllerDefaultVal = new int[256];
		public static byte[] baControllerOnOff = new byte[256];		// 1 for switches, which are only off (0) or on (127)
		public static string[] saControllerName = new string[256];

		static MEnums()
		{
			for (int i = 0; i < 256; i++)
			{
				iaControllerRangesHigh[i] = (i < 32 || i == 255) ? 16383 : 127;
				saControllerName[i] = "Controller " + i;
			}
			iaControllerDefaultVal[7] = 100 * 128;		// volume
			iaControllerDefaultVal[8] = 64 * 128;		// balance
			iaControllerDefaultVal[10] = 64 * 128;		// pan
			iaControllerDefaultVal[11] = 127 * 128;		// expression
			iaControllerDefaultVal[255] = 8192;			// pitch wheel centre
			for (int i = 64; i <= 69; i++)
				baControllerOnOff[i] = 1;
			baControllerOnOff[122] = 1;

			string[] saMSBName =
			{
				"Bank Select", "Modulation Wheel", "Breath Controller", null, "Foot Controller", "Portamento Time",
				"Data Entry", "Volume", "Balance", null, "Pan", "Expression", "Effect Control 1", "Effect Control 2",
				null, null, "General Purpose 1", "General Purpose 2", "General Purpose 3", "General Purpose 4"
			};
			for (int i = 0; i < saMSBName.Length; i++)
			{
				if (saMSBName[i] != null)
				{
					saControllerName[i] = saMSBName[i];
					saControllerName[i + 32] = saMSBName[i] + " LSB";
				}
			}
			string[] saHighName =
			{
				"Sustain Pedal", "Portamento", "Sostenuto", "Soft Pedal", "Legato Footswitch", "Hold 2",
				"Sound Variation", "Timbre", "Release Time", "Attack Time", "Brightness", "Decay Time",
				"Vibrato Rate", "Vibrato Depth", "Vibrato Delay", "Sound Controller 10",
				"General Purpose 5", "General Purpose 6", "General Purpose 7", "General Purpose 8",
				"Portamento Control"
			};
			for (int i = 0; i < saHighName.Length; i++)
				saControllerName[64 + i] = saHighName[i];
			saControllerName[88] = "High Resolution Velocity Prefix";
			string[] saEffectName =
			{
				"Reverb Depth", "Tremolo Depth", "Chorus Depth", "Detune Depth", "Phaser Depth",
				"Data Increment", "Data Decrement", "NRPN LSB", "NRPN MSB", "RPN LSB", "RPN MSB"
			};
			for (int i = 0; i < saEffectName.Length; i++)
				saControllerName[91 + i] = saEffectName[i];
			string[] saModeName =
			{
				"All Sound Off", "Reset All Controllers", "Local Control", "All Notes Off",
				"Omni Mode Off", "Omni Mode On", "Mono Mode On", "Poly Mode On"
			};
			for (int i = 0; i < saModeName.Length; i++)
				saControllerName[120 + i] = saModeName[i];
			saControllerName[255] = "Pitch Wheel";
		}

		private static string[] MakeMidiMapBitmap()
		{
			string[] saFamily =
			{
				"piano.png", "chromatic.png", "organ.png", "guitar.png", "bass.png", "strings.png", "ensemble.png", "brass.png",
				"reed.png", "pipe.png", "synthlead.png", "synthpad.png", "synthfx.png", "ethnic.png", "percussive.png", "soundfx.png"
			};
			string[] sa = new string[128];
			for (int i = 0; i < 128; i++)
				sa[i] = saFamily[i / 8];
			return sa;
		}

		private static string[] MakeMidiDrumBitmap()
		{
			string[] sa = new string[81 - 35 + 1];
			for (int i = 0; i < sa.Length; i++)
				sa[i] = "drum.png";
			return sa;
		}
	}
}
