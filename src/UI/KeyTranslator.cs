/*
 * Turns a WPF key press, together with whether Shift, Ctrl and Alt are held, into one of the
 * editor's KeyCommand values, and also holds a list of command display names. Each instance builds
 * a private table of KeyTranslation patterns from field initializers, and nothing changes that
 * table afterwards. TranslateKey walks the table from the top and reports the command of the first
 * pattern whose key and three modifier states all fit the press. Each pattern marks each modifier
 * as required up, required down, or not checked, using the nested ModKeyState enum. The result
 * therefore depends only on the arguments passed in.
 */
using System.Windows;
using System.Collections.Generic;

namespace RenroRel.UI
{
	/// <summary>
	/// Every instance builds its own copies of the name array and the translation table when it is
	/// constructed. Because the table is private, TranslateKey is the only way to read the key
	/// bindings.
	/// </summary>
	public class KeyTranslator
	{
		// Display names of the key commands.  The list is terminated with "*End of Commands*".

		public string [] caKeyCommandNames = {"Unknown"
											 ,"Add Note After Current"
											 ,"Add Note At End"
											 ,"Add Note At Current Time"
											 ,"Insert Note Before Current Time"
											 ,"Chord Cycle"
											 ,"Chord Cycle Backward"
											 ,"Invert Chord"
											 ,"Anchor Chord Down/Note Octave Down"
											 ,"Anchor Chord Up/Note Octave Up"
											 ,"Play"
											 ,"Rewind"
											 ,"Rewind To Beginning"
											 ,"Record"
											 ,"Fast Forward"
											 ,"Fast Forward To End"
											 ,"Stop Playing"
											 ,"Play Current Section"
											 ,"Decrease Note Duration"
											 ,"Increase Note Duration"
											 ,"Decrease Note Velocity/Volume"
											 ,"Increase Note Velocity/Volume"
											 ,"Down In Pitch"
											 ,"Up In Pitch"
											 ,"Backward In Time"
											 ,"Forward In Time"
											 ,"Paste Selection"
											 ,"Copy Selection"
											 ,"Clear Selection"
											 ,"Cut Selection"
											 ,"Undo"
											 ,"Redo"
											 ,"Move To Previous Note At Current Time"
											 ,"Move To Next Note At Current Time"
											 ,"Select Notes Backward"
											 ,"Select Notes Forward"
											 ,"Move Note Backward"
											 ,"Move Note Forward"
											 ,"Dot Selected Note"
											 ,"Triplet Selected Note"
											 ,"Make Current Note Pitch A"
											 ,"Make Current Note Pitch B"
											 ,"Make Current Note Pitch C"
											 ,"Make Current Note Pitch D"
											 ,"Make Current Note Pitch E"
											 ,"Make Current Note Pitch F"
											 ,"Make Current Note Pitch G"
											 ,"Current Note Down Octave"
											 ,"Current Note Up Octave"
											 ,"Up In Pitch 1/2 Step"
											 ,"Down In Pitch 1/2 Step"
											 ,"Up In Pitch In Key"
											 ,"Down In Pitch In Key"
											 ,"*End of Commands*"};

		/// <summary>
		/// Each row gives its arguments in constructor order: command, key, then the Shift, Ctrl
		/// and Alt states. This order differs from the field order in KeyTranslation. One key can
		/// have several rows that differ only in their modifiers. For example, Down alone gives
		/// KC_DOWN_IN_PITCH, Ctrl+Down gives KC_DOWN_HALF_STEP, Shift+Ctrl+Down gives
		/// KC_DOWN_TO_KEY, and Shift+Down gives KC_MOVE_PREVIOUS_NOTE_AT_CURRENT_TIME. One command
		/// can also have several rows, as KC_CUT_SELECTION does with Shift+Delete, Ctrl+Delete and
		/// Ctrl+X. Rows that share a key here use different modifier patterns, so row order does
		/// not yet change any result. A new row placed above an existing row it overlaps would hide
		/// that row.
		/// </summary>
		private List<KeyTranslation> aKeyTranslationList = new List<KeyTranslation>(new KeyTranslation[]
		{
			new KeyTranslation(KeyCommand.KC_ADD_NOTE_AFTER_CURRENT,					System.Windows.Input.Key.A,				ModKeyState.MODK_IGNORE,	ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_ADD_NOTE_ONTO_END,							System.Windows.Input.Key.E,				ModKeyState.MODK_IGNORE,	ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_ADD_NOTE_AT_CURRENT_TIME,					System.Windows.Input.Key.M,				ModKeyState.MODK_IGNORE,	ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_INSERT_NOTE_BEFORE_CURRENT_TIME,			System.Windows.Input.Key.I,				ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_INVERT_CHORD_UP,							System.Windows.Input.Key.I,				ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_ON),
			new KeyTranslation(KeyCommand.KC_INVERT_CHORD_DOWN,							System.Windows.Input.Key.I,				ModKeyState.MODK_OFF,		ModKeyState.MODK_ON,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_CLEAR_SELECTION,							System.Windows.Input.Key.Delete,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_CHORD_CYCLE,								System.Windows.Input.Key.C,				ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_CHORD_CYCLE_BACKWARD,						System.Windows.Input.Key.C,				ModKeyState.MODK_ON,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_ANCHOR_CHORD_DOWN,							System.Windows.Input.Key.V,				ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_ANCHOR_CHORD_UP,							System.Windows.Input.Key.U,				ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_PLAY,										System.Windows.Input.Key.P,				ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_REWIND,									System.Windows.Input.Key.R,				ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_REWIND_TO_BEGINNING,						System.Windows.Input.Key.R,				ModKeyState.MODK_ON,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_RECORD,									System.Windows.Input.Key.R,				ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_ON),
			new KeyTranslation(KeyCommand.KC_FAST_FORWARD,								System.Windows.Input.Key.F,				ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_FAST_FORWARD_TO_END,						System.Windows.Input.Key.F,				ModKeyState.MODK_ON,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_STOP_PLAYING,								System.Windows.Input.Key.S,				ModKeyState.MODK_IGNORE,	ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_SAVE,										System.Windows.Input.Key.S,				ModKeyState.MODK_OFF,		ModKeyState.MODK_ON,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_PLAY_CURRENT_SECTION,				        System.Windows.Input.Key.Space,			ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_DECREASE_NOTE_DURATION,					System.Windows.Input.Key.OemComma,		ModKeyState.MODK_IGNORE,	ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_INCREASE_NOTE_DURATION,					System.Windows.Input.Key.OemPeriod,		ModKeyState.MODK_IGNORE,	ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_DECREASE_NOTE_VELOCITY,					System.Windows.Input.Key.OemComma,		ModKeyState.MODK_IGNORE,	ModKeyState.MODK_ON,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_INCREASE_NOTE_VELOCITY,					System.Windows.Input.Key.OemPeriod,		ModKeyState.MODK_OFF,  		ModKeyState.MODK_ON,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_DECREASE_NOTE_DURATION,					System.Windows.Input.Key.OemMinus,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_INCREASE_NOTE_DURATION,					System.Windows.Input.Key.OemPlus,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_DECREASE_NOTE_VELOCITY,					System.Windows.Input.Key.OemMinus,		ModKeyState.MODK_OFF,  		ModKeyState.MODK_ON,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_INCREASE_NOTE_VELOCITY,					System.Windows.Input.Key.OemPlus,		ModKeyState.MODK_OFF,  		ModKeyState.MODK_ON,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_DECREASE_NOTE_DURATION,					System.Windows.Input.Key.Subtract,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_INCREASE_NOTE_DURATION,					System.Windows.Input.Key.Add,			ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_DECREASE_NOTE_VELOCITY,					System.Windows.Input.Key.Subtract,		ModKeyState.MODK_OFF,  		ModKeyState.MODK_ON,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_INCREASE_NOTE_VELOCITY,					System.Windows.Input.Key.Add,			ModKeyState.MODK_OFF,  		ModKeyState.MODK_ON,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_DOWN_IN_PITCH,								System.Windows.Input.Key.Down,			ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_UP_IN_PITCH,								System.Windows.Input.Key.Up,			ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_DOWN_HALF_STEP,							System.Windows.Input.Key.Down,			ModKeyState.MODK_OFF,		ModKeyState.MODK_ON,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_UP_HALF_STEP,								System.Windows.Input.Key.Up,			ModKeyState.MODK_OFF,		ModKeyState.MODK_ON,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_DOWN_TO_KEY,								System.Windows.Input.Key.Down,			ModKeyState.MODK_ON,		ModKeyState.MODK_ON,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_UP_TO_KEY,									System.Windows.Input.Key.Up,			ModKeyState.MODK_ON,		ModKeyState.MODK_ON,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_DOWN_HALF_STEP,							System.Windows.Input.Key.H,				ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_UP_HALF_STEP,								System.Windows.Input.Key.Y,				ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_BACKWARD_IN_TIME,							System.Windows.Input.Key.Left,			ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_FORWARD_IN_TIME,							System.Windows.Input.Key.Right,			ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_COPY_SELECTION,							System.Windows.Input.Key.Insert,		ModKeyState.MODK_OFF,  		ModKeyState.MODK_ON,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_COPY_SELECTION,							System.Windows.Input.Key.C,				ModKeyState.MODK_OFF,  		ModKeyState.MODK_ON,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_PASTE_SELECTION,							System.Windows.Input.Key.Insert,		ModKeyState.MODK_ON,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_PASTE_SELECTION,							System.Windows.Input.Key.V,				ModKeyState.MODK_OFF,  		ModKeyState.MODK_ON,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_CUT_SELECTION,								System.Windows.Input.Key.Delete,		ModKeyState.MODK_ON,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_CUT_SELECTION,								System.Windows.Input.Key.Delete,		ModKeyState.MODK_OFF,  		ModKeyState.MODK_ON,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_CUT_SELECTION,								System.Windows.Input.Key.X,				ModKeyState.MODK_OFF,  		ModKeyState.MODK_ON,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_UNDO,										System.Windows.Input.Key.Back,			ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_ON),
			new KeyTranslation(KeyCommand.KC_UNDO,										System.Windows.Input.Key.Z,				ModKeyState.MODK_OFF,  		ModKeyState.MODK_ON,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_REDO,										System.Windows.Input.Key.Back,			ModKeyState.MODK_ON,		ModKeyState.MODK_OFF,		ModKeyState.MODK_ON),
			new KeyTranslation(KeyCommand.KC_REDO,										System.Windows.Input.Key.Y,				ModKeyState.MODK_OFF,  		ModKeyState.MODK_ON,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_MOVE_PREVIOUS_NOTE_AT_CURRENT_TIME,		System.Windows.Input.Key.Down,			ModKeyState.MODK_ON,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_MOVE_NEXT_NOTE_AT_CURRENT_TIME,			System.Windows.Input.Key.Up,			ModKeyState.MODK_ON,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_SELECT_NOTES_BACKWARD,						System.Windows.Input.Key.Left,			ModKeyState.MODK_ON,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_SELECT_NOTES_FORWARD,						System.Windows.Input.Key.Right,			ModKeyState.MODK_ON,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_MOVE_NOTE_BACKWARD,						System.Windows.Input.Key.Left,			ModKeyState.MODK_OFF,  		ModKeyState.MODK_ON,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_MOVE_NOTE_FORWARD,							System.Windows.Input.Key.Right,			ModKeyState.MODK_OFF,  		ModKeyState.MODK_ON,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_DOT_SELECTED_NOTE,							System.Windows.Input.Key.D,				ModKeyState.MODK_IGNORE,	ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_TRIPLET_SELECTED_NOTE,						System.Windows.Input.Key.T,				ModKeyState.MODK_IGNORE,	ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_PITCH_A,									System.Windows.Input.Key.NumPad1,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_PITCH_B,									System.Windows.Input.Key.NumPad2,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_PITCH_C,									System.Windows.Input.Key.NumPad3,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_PITCH_D,									System.Windows.Input.Key.NumPad4,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_PITCH_E,									System.Windows.Input.Key.NumPad5,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_PITCH_F,									System.Windows.Input.Key.NumPad6,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_PITCH_G,									System.Windows.Input.Key.NumPad7,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_PITCH_A,									System.Windows.Input.Key.D1,			ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,	    ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_PITCH_B,									System.Windows.Input.Key.D2,			ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,	    ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_PITCH_C,									System.Windows.Input.Key.D3,			ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_PITCH_D,									System.Windows.Input.Key.D4,			ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_PITCH_E,									System.Windows.Input.Key.D5,			ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_PITCH_F,									System.Windows.Input.Key.D6,			ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,	    ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_PITCH_G,									System.Windows.Input.Key.D7,			ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_DOWN_OCTAVE,								System.Windows.Input.Key.NumPad9,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_UP_OCTAVE,									System.Windows.Input.Key.NumPad0,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_DOWN_OCTAVE,								System.Windows.Input.Key.D9,			ModKeyState.MODK_IGNORE,	ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_UP_OCTAVE,									System.Windows.Input.Key.D0,			ModKeyState.MODK_IGNORE,	ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_REWIND_TO_BEGINNING,						System.Windows.Input.Key.Home,			ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_FAST_FORWARD_TO_END,						System.Windows.Input.Key.End,			ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_DOWN_OCTAVE,								System.Windows.Input.Key.Next,			ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
			new KeyTranslation(KeyCommand.KC_UP_OCTAVE,									System.Windows.Input.Key.Prior,			ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF,		ModKeyState.MODK_OFF),
		});

		/// <summary>
		/// The constructor does nothing, because the field initializers above have already built
		/// the name array and the translation table by the time it runs.
		/// </summary>
		public KeyTranslator()
		{
		}
		// Translates a key press together with the states of the SHIFT, Ctrl and Alt keys into a KeyCommand.  The first matching entry wins.

		public bool TranslateKey(int iFromKey, bool bShift, bool bCtrl, bool bAlt, ref KeyCommand eKeyCommand)
		{
			// The caller passes the key as an int, and the cast to Key does no range check. A
			// value with no matching row simply finds nothing, and the method returns false.
			System.Windows.Input.Key eFromKey = (System.Windows.Input.Key)iFromKey;

			// This is a linear scan in table order. That order is what makes "first match wins"
			// hold, so the cost grows with the table length.
			for (int iKeyTranslation = 0; iKeyTranslation < aKeyTranslationList.Count; iKeyTranslation++)
			{
				// KeyTranslation is a struct, so the List indexer returns a copy of the row.
				// Changing keyMapping would not change the table.
				KeyTranslation keyMapping = aKeyTranslationList[iKeyTranslation];

				// Each of the three modifier tests below works the same way. The test passes if
				// the pattern is MODK_IGNORE. Otherwise it compares (pattern == MODK_ON) against
				// the actual flag, so MODK_OFF needs the flag false and MODK_ON needs it true. For
				// a mismatch the scan just moves on to the next row.
				if (keyMapping.key == eFromKey)																			// The pressed key matches a valid pattern
				{
					// For example, with Shift+A the A row has Shift at MODK_IGNORE, so this test
					// passes whatever bShift is. With Shift+P the P row has Shift at MODK_OFF, so
					// false is compared with true, the test fails, and no other P row exists.
					if (keyMapping.eFromShift == ModKeyState.MODK_IGNORE || (keyMapping.eFromShift == ModKeyState.MODK_ON) == bShift) // The SHIFT key has to match the pattern
					{
						// Ctrl+S is an example. The KC_STOP_PLAYING row fails here because its
						// Ctrl state is MODK_OFF. The scan goes on to the KC_SAVE row, whose Ctrl
						// state is MODK_ON.
						if (keyMapping.eFromCtrl == ModKeyState.MODK_IGNORE || (keyMapping.eFromCtrl == ModKeyState.MODK_ON) == bCtrl) // The Ctrl key has to match the pattern
						{

							// Alt is checked last, so only a row that has already passed the key,
							// Shift and Ctrl tests reaches this point. Alt+R reaches KC_RECORD
							// this way, because the plain R row and the Shift+R row each fail on
							// Alt or Shift.
							if (keyMapping.eFromAlt == ModKeyState.MODK_IGNORE || (keyMapping.eFromAlt == ModKeyState.MODK_ON) == bAlt) // The Alt key has to match the pattern
							{
								// The ref parameter is written only on this path. Callers should
								// read eKeyCommand only after a true result.
								eKeyCommand = keyMapping.eKeyCommand;													// Return the translated command and return true

								// Returning here ends the scan, so any later row that would also
								// match is never looked at.
								return true;
							}
						}
					}
				}
			}

			// On this path eKeyCommand keeps whatever value the caller passed in. An example is
			// Alt+P, because the only P row requires Alt to be up.
			return false;																								// No match was found
		}

		/// <summary>
		/// ModKeyState is the three-way condition that a row sets for each modifier. Its underlying
		/// int values follow declaration order: MODK_OFF is 0, MODK_ON is 1 and MODK_IGNORE is 2.
		/// </summary>
		public enum ModKeyState : int
		{
		   /// <summary>
		   /// MODK_OFF means the modifier must not be held. The test in TranslateKey compares
		   /// (state == MODK_ON), which is false here, against the flag.
		   /// </summary>
		   MODK_OFF,
		   /// <summary>
		   /// MODK_ON means the modifier must be held, so the row matches only when the
		   /// corresponding flag is true.
		   /// </summary>
		   MODK_ON,
		   /// <summary>
		   /// MODK_IGNORE skips the comparison for this modifier, so the row matches whether it is
		   /// held or not.
		   /// </summary>
		   MODK_IGNORE
		};

		/// <summary>
		/// KeyTranslation is a single row of the table, a pattern that maps a key plus modifier
		/// conditions onto one command. It is a value type, so rows are copied when read from the
		/// list.
		/// </summary>
		public struct KeyTranslation
		{
		   /// <summary>
		   /// This is compared for equality with the pressed key after the int argument has been
		   /// cast.
		   /// </summary>
		   public System.Windows.Input.Key key;
		   /// <summary>
		   /// This is the Shift condition, checked against bShift.
		   /// </summary>
		   public ModKeyState eFromShift;
		   /// <summary>
		   /// This is the Ctrl condition, checked against bCtrl.
		   /// </summary>
		   public ModKeyState eFromCtrl;
		   /// <summary>
		   /// This is the Alt condition, checked against bAlt.
		   /// </summary>
		   public ModKeyState eFromAlt;
		   /// <summary>
		   /// This is the command TranslateKey writes to its ref parameter when this row is the
		   /// first one to match.
		   /// </summary>
		   public KeyCommand eKeyCommand;

		   /// <summary>
		   /// The parameters take the command first and the key second, then Shift, Ctrl and Alt.
		   /// Keep this order when adding rows to the table, since swapping the modifier arguments
		   /// would silently bind the wrong combination.
		   /// </summary>
		   public KeyTranslation(KeyCommand ePKeyCommand, System.Windows.Input.Key theKey, ModKeyState ePFromShift, ModKeyState ePFromCtrl, ModKeyState ePFromAlt)
		   {
				// Every field is assigned here, as a struct constructor must do before it returns.
				key = theKey;
				eFromShift = ePFromShift;
				eFromCtrl = ePFromCtrl;
				eFromAlt = ePFromAlt;
				eKeyCommand = ePKeyCommand;
		   }
		};


	};
	
}
