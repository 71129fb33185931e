/*
 * Holds the display settings for a song view, each as a public value field paired with a Changed
 * flag. The Set methods write a value and raise its flag only when the new value differs.
 * SetChangedValues and PRSetChangedValues copy just the flagged values from another instance into
 * this one, and ResetChangedFlags or SetDefaults clear the flags again. Settings are saved and
 * restored as one comma-separated text line through GetV7Settings and SetV7Settings, with
 * SetDefaults as the fallback when that line cannot be parsed. The track type is the only setting
 * with no flag and is set without comparison.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RenroRel
{
    public class ViewOptions
    {
        /// <summary>
        /// Written to and read from the V7 string as its integer value: MW_NO_RESTRICTION is 0,
        /// MW_MAX_4 through MW_MAX_32 are 1 to 7, and MW_ALW_4 through MW_ALW_64 are 8 to 15.
        /// Inserting or reordering members therefore changes what already stored strings mean.
        /// </summary>
        public enum MeasureWidth
        {
            MW_NO_RESTRICTION = 0,
            MW_MAX_4,
            MW_MAX_6,
            MW_MAX_8,
            MW_MAX_12,
            MW_MAX_16,
            MW_MAX_24,
            MW_MAX_32,
            MW_ALW_4,
            MW_ALW_6,
            MW_ALW_8,
            MW_ALW_12,
            MW_ALW_16,
            MW_ALW_24,
            MW_ALW_32,
            MW_ALW_64
        }

        /// <summary>
        /// Stored in the V7 string as its number, for example COLOR_WITH_OCTAVE as 6, so the member
        /// order is part of the saved format.
        /// </summary>
        public enum NoteColor
        {
            NO_NOTE_COLOR = 0,
            COLOR_WITH_VOLUME,
            COLOR_WITH_INSTRUMENT,
            COLOR_WITH_CHANNEL,
            COLOR_WITH_TRACK,
            COLOR_WITH_PITCH,
            COLOR_WITH_OCTAVE,
            COLOR_WITH_CONSONANCE
        }

        /// <summary>
        /// Also stored by number, PIANO_ROLL_VIEW as 0 and STAFF_VIEW as 1, which are the two
        /// values SetDefaults chooses between.
        /// </summary>
        public enum TrackType
        {
            PIANO_ROLL_VIEW = 0,
            STAFF_VIEW,
            CONTROLLER_VIEW,
            WAVE_VIEW,
            DRUM_VIEW
        }

        // instance variables
        public int m_iQuarterNumPixels = 30;
        /// <summary>
        /// Each setting below has a companion Changed flag. The fields are public, so writing a
        /// value directly skips its flag, and SetChangedValues will then not carry that value over;
        /// the Set methods keep value and flag in step.
        /// </summary>
        public bool m_bQuarterNumPixelsChanged;

        /// <summary>
        /// Has no initializer and gets its starting value only in SetDefaults, which the
        /// constructor calls, so it is KEYS_88 after construction.
        /// </summary>
        public MSong.MEnums.PianoType m_ePianoType;
        public bool m_bPianoTypeChanged;

        public bool m_bShowBarNumbers = true;
        public bool m_bShowBarNumbersChanged;

        public bool m_bColorPianoKeys;
        public bool m_bColorPianoKeysChanged;

        public bool m_bColorOctavesAcross = true;
        public bool m_bColorOctavesAcrossChanged;

        /// <summary>
        /// Private and without a Changed flag, so neither merge method ever copies it; it changes
        /// only through SetTrackType, SetDefaults or SetV7Settings.
        /// </summary>
        private TrackType m_eTrackType;

        /// <summary>
        /// Like m_ePianoType, first set by SetDefaults, here to GRAND_CLEF.
        /// </summary>
        public MSong.MEnums.ClefEnumType m_eClefType;
        public bool m_bClefTypeChanged;

        public int m_iTrebleClefCutoffPos = 35;
        public bool m_bTrebleClefCutoffPosChanged;

        public double m_dTimeGroupMerge = .0003;
        public bool m_bTimeGroupMergeChanged;

        public double m_dBeamPosTolerance = .02;
        public bool m_bBeamPosToleranceChanged;

        public double m_dPrintScaleModifier = 1.3649102798976;
        public bool m_bPrintScaleModifierChanged;

        public bool m_bCondenseMeasureWhenPossible;
        public bool m_bCondenseMeasureWhenPossibleChanged;

        public bool displayTriplet3 = true;
        public bool displayTriplet3Changed;

        public double drawScale = 1;
        public bool drawScaleChanged;

        public MeasureWidth m_eMeasureWidth = MeasureWidth.MW_MAX_32;
        public bool m_bMeasureWidthChanged;

        /// <summary>
        /// A plain integer kept beside m_eNoteColor; the two are separate settings, and only
        /// m_eNoteColor is written to the V7 string.
        /// </summary>
        public int m_iNoteColorScheme = 0;
        public bool m_bNoteColorSchemeChanged;

        public bool m_bDisplayTempo = false;
        public bool m_bDisplayTempoChanged = false;

        public bool m_bShowLyrics = true;
        public bool m_bShowLyricsChanged = false;

        public bool m_bShowComments = false;
        public bool m_bShowCommentsChanged = false;

        public bool m_bShowOtherText = false;
        public bool m_bShowOtherTextChanged = false;

        public NoteColor m_eNoteColor = NoteColor.COLOR_WITH_OCTAVE;
        public bool m_bNoteColorChanged = false;

        // constructor
        public ViewOptions()
        {
            // SetDefaults overwrites the field initializers, clears every flag and reads the track
            // type from application settings, so a new instance holds exactly the values listed in
            // SetDefaults.
            SetDefaults();
        }

        // methods 

        public void PRSetChangedValues(ref ViewOptions oViewOptions)
        {
            // Merges only the quarter-note pixel width and the piano type from oViewOptions; every
            // other flagged setting is ignored here and needs SetChangedValues. The argument is
            // passed by ref but only read.
            if (oViewOptions.m_bQuarterNumPixelsChanged == true)
                m_iQuarterNumPixels = oViewOptions.m_iQuarterNumPixels;

            if (oViewOptions.m_bPianoTypeChanged == true)
                m_ePianoType = oViewOptions.m_ePianoType;
        }

        /// <summary>
        /// Clears every Changed flag without touching the values. A flag stays raised until this or
        /// SetDefaults runs, even if a later Set call puts the original value back:
        /// SetShowLyrics(false) then SetShowLyrics(true) leaves m_bShowLyrics true with its flag
        /// still true.
        /// </summary>
        public void ResetChangedFlags()
        {
            m_bQuarterNumPixelsChanged = false;
            m_bPianoTypeChanged = false;
            m_bShowBarNumbersChanged = false;
            m_bColorPianoKeysChanged = false;
            m_bColorOctavesAcrossChanged = false;
            m_bClefTypeChanged = false;
            m_bTrebleClefCutoffPosChanged = false;
            m_bTimeGroupMergeChanged = false;
            m_bBeamPosToleranceChanged = false;
            m_bPrintScaleModifierChanged = false;
            m_bCondenseMeasureWhenPossibleChanged = false;
            m_bMeasureWidthChanged = false;
            m_bNoteColorSchemeChanged = false;
            m_bDisplayTempoChanged = false;
            m_bShowLyricsChanged = false;
            m_bShowCommentsChanged = false;
            m_bShowOtherTextChanged = false;
            m_bNoteColorChanged = false;
            displayTriplet3Changed = false;
            drawScaleChanged = false;
        }

        /// <summary>
        /// Restores every setting and clears every flag. It is also the fallback of SetV7Settings,
        /// so a failed parse also resets settings the V7 string does not carry, such as bar numbers
        /// and piano-key coloring.
        /// </summary>
        public void SetDefaults()
        {
            m_iQuarterNumPixels = 30;
            m_bQuarterNumPixelsChanged = false;

            m_ePianoType = MSong.MEnums.PianoType.KEYS_88;
            m_bPianoTypeChanged = false;

            m_bShowBarNumbers = true;
            m_bShowBarNumbersChanged = false;

            m_bColorPianoKeys = false;
            m_bColorPianoKeysChanged = false;

            m_bColorOctavesAcross = true;
            m_bColorOctavesAcrossChanged = false;

            // The starting track type comes from the application's StaffDefaultTrackType setting:
            // true gives STAFF_VIEW, false gives PIANO_ROLL_VIEW. No flag is cleared because the
            // track type has none.
            if (RenroRel.Properties.Settings.Default.StaffDefaultTrackType == true)
                m_eTrackType = TrackType.STAFF_VIEW;
            else
                m_eTrackType = TrackType.PIANO_ROLL_VIEW;

            m_eClefType = MSong.MEnums.ClefEnumType.GRAND_CLEF;
            m_bClefTypeChanged = false;

            m_iTrebleClefCutoffPos = 35;
            m_bTrebleClefCutoffPosChanged = false;

            m_dTimeGroupMerge = .0003;
            m_bTimeGroupMergeChanged = false;

            m_dBeamPosTolerance = .02;
            m_bBeamPosToleranceChanged = false;

            m_dPrintScaleModifier = 1.3649102798976;
            m_bPrintScaleModifierChanged = false;

            m_bCondenseMeasureWhenPossible = false;
            m_bCondenseMeasureWhenPossibleChanged = false;

            displayTriplet3 = true;
            displayTriplet3Changed = false;

            drawScale = 1;
            drawScaleChanged = false;

            m_eMeasureWidth = MeasureWidth.MW_MAX_32;
            m_bMeasureWidthChanged = false;
        
            m_iNoteColorScheme = 0;
            m_bNoteColorSchemeChanged = false;

            m_bDisplayTempo = false;
            m_bDisplayTempoChanged = false;

            m_bShowLyrics = true;
            m_bShowLyricsChanged = false;

            m_bShowComments = false;
            m_bShowCommentsChanged = false;

            m_bShowOtherText = false;
            m_bShowOtherTextChanged = false;

            m_eNoteColor = NoteColor.COLOR_WITH_OCTAVE;
            m_bNoteColorChanged = false;
        }

        /// <summary>
        /// Copies into this instance each value whose flag is raised in oViewOptions and leaves
        /// unflagged settings as they are; if the source changed only lyrics and clef type, just
        /// those two move across. This instance's own flags are not altered, the track type is
        /// never copied, and the argument is only read.
        /// </summary>
        public void SetChangedValues (ref ViewOptions oViewOptions)
        {
            if (oViewOptions.m_bClefTypeChanged == true)
                m_eClefType = oViewOptions.m_eClefType;

            if (oViewOptions.m_bTrebleClefCutoffPosChanged == true)
                m_iTrebleClefCutoffPos = oViewOptions.m_iTrebleClefCutoffPos;

            if (oViewOptions.m_bTimeGroupMergeChanged == true)
                m_dTimeGroupMerge = oViewOptions.m_dTimeGroupMerge;

            if (oViewOptions.m_bBeamPosToleranceChanged == true)
                m_dBeamPosTolerance = oViewOptions.m_dBeamPosTolerance;

            if (oViewOptions.m_bPrintScaleModifierChanged == true)
                m_dPrintScaleModifier = oViewOptions.m_dPrintScaleModifier;

            if (oViewOptions.m_bQuarterNumPixelsChanged == true)
                m_iQuarterNumPixels = oViewOptions.m_iQuarterNumPixels;

            if (oViewOptions.m_bPianoTypeChanged == true)
                m_ePianoType = oViewOptions.m_ePianoType;

            if (oViewOptions.m_bDisplayTempoChanged == true)
                m_bDisplayTempo = oViewOptions.m_bDisplayTempo;

            if (oViewOptions.m_bShowLyricsChanged == true)
                m_bShowLyrics = oViewOptions.m_bShowLyrics;

            if (oViewOptions.m_bShowCommentsChanged == true)
                m_bShowComments = oViewOptions.m_bShowComments;

            if (oViewOptions.m_bShowOtherTextChanged == true)
                m_bShowOtherText = oViewOptions.m_bShowOtherText;

            if (oViewOptions.m_bNoteColorChanged == true)
                m_eNoteColor = oViewOptions.m_eNoteColor;

            if (oViewOptions.m_bColorOctavesAcrossChanged == true)
                m_bColorOctavesAcross = oViewOptions.m_bColorOctavesAcross;

            if (oViewOptions.m_bShowBarNumbersChanged == true)
                m_bShowBarNumbers = oViewOptions.m_bShowBarNumbers;

            if (oViewOptions.m_bColorPianoKeysChanged == true)
                m_bColorPianoKeys = oViewOptions.m_bColorPianoKeys;

            if (oViewOptions.m_bCondenseMeasureWhenPossibleChanged == true)
                m_bCondenseMeasureWhenPossible = oViewOptions.m_bCondenseMeasureWhenPossible;

            if (oViewOptions.m_bMeasureWidthChanged == true)
                m_eMeasureWidth = oViewOptions.m_eMeasureWidth;

            if (oViewOptions.m_bNoteColorSchemeChanged == true)
                m_iNoteColorScheme = oViewOptions.m_iNoteColorScheme;

            if (oViewOptions.drawScaleChanged == true)
                drawScale = oViewOptions.drawScale;

            if (oViewOptions.displayTriplet3Changed == true)
                displayTriplet3 = oViewOptions.displayTriplet3;
        }

        public string GetV7Settings()
        {
            // Builds the prefix MM701OPT: followed by 17 comma-separated fields in the fixed order
            // SetV7Settings reads. Booleans go out as 0 or 1 through Convert.ToInt16 and enums as
            // their numbers. Doubles use the invariant culture so the decimal separator is always
            // a point, never a comma that would split a field. With defaults the line begins
            // MM701OPT:0,1,0,0,6 and has 35, 0.0003, 0.02 and 30 as fields 8, 9, 10 and 12. Bar
            // numbers, key and octave coloring and m_iNoteColorScheme are not included.
            return ("MM701OPT:" + Convert.ToString(Convert.ToInt16(m_bDisplayTempo)) + "," +
                Convert.ToString(Convert.ToInt16(m_bShowLyrics)) + "," +
                Convert.ToString(Convert.ToInt16(m_bShowComments)) + "," +
                Convert.ToString(Convert.ToInt16(m_bShowOtherText)) + "," +
                Convert.ToString(Convert.ToInt16(m_eNoteColor)) + "," +
                Convert.ToString(Convert.ToInt16(m_eTrackType)) + "," +
                Convert.ToString(Convert.ToInt16(m_eClefType)) + "," +
                Convert.ToString(m_iTrebleClefCutoffPos) + "," +
                Convert.ToString(m_dTimeGroupMerge, CultureInfo.InvariantCulture) + "," +
                Convert.ToString(m_dBeamPosTolerance, CultureInfo.InvariantCulture) + "," +
                Convert.ToString(m_dPrintScaleModifier, CultureInfo.InvariantCulture) + "," +
                Convert.ToString(m_iQuarterNumPixels) + "," +
                Convert.ToString(Convert.ToInt16(m_ePianoType)) + "," +
                Convert.ToString(Convert.ToInt16(m_bCondenseMeasureWhenPossible)) + "," +
                Convert.ToString((int)m_eMeasureWidth) + "," +
                Convert.ToString(drawScale, CultureInfo.InvariantCulture) + "," +
                Convert.ToString(Convert.ToInt16(displayTriplet3)));
        }

        public void SetV7Settings (string sSettingsStr)
        {
            string sSettings = sSettingsStr;
            // Drops the first nine characters, the length of the MM701OPT: prefix, without
            // checking what they are. This runs before the try block, so a null or shorter string
            // throws to the caller instead of falling back to defaults.
            sSettings = sSettings.Remove(0, 9);

            char[] delimiters = { ',' };

            // Any failure inside, such as fewer than 17 fields or a field that is not a number,
            // lands in the catch and calls SetDefaults, which also discards the fields already
            // assigned during this call. Fields beyond the 17th are ignored.
            try
            {
                string[] settings = sSettings.Split(delimiters);

                // Booleans are read back through the number: 0 gives false and any other value
                // true. Values are written straight to the fields, so no Changed flag is raised
                // and SetChangedValues on another instance will not pick them up.
                m_bDisplayTempo = Convert.ToBoolean(Convert.ToInt16(settings[0]));
                m_bShowLyrics = Convert.ToBoolean(Convert.ToInt16(settings[1]));
                m_bShowComments = Convert.ToBoolean(Convert.ToInt16(settings[2]));
                m_bShowOtherText = Convert.ToBoolean(Convert.ToInt16(settings[3]));
                // Casting the parsed number to an enum does not check that such a member exists,
                // so an out-of-range number such as 20 is stored as is rather than raising an
                // exception.
                m_eNoteColor = (NoteColor)(Convert.ToInt16(settings[4]));
                m_eTrackType = (TrackType)(Convert.ToInt16(settings[5]));
                m_eClefType = (MSong.MEnums.ClefEnumType)(Convert.ToInt16(settings[6]));
                // Parsed as a 16-bit integer, so a number outside -32768 to 32767 throws and sends
                // the whole call to SetDefaults; the same holds for the quarter-note pixel width
                // in settings[11].
                m_iTrebleClefCutoffPos = Convert.ToInt16(settings[7]);
                m_dTimeGroupMerge = Convert.ToDouble(settings[8], CultureInfo.InvariantCulture);
                m_dBeamPosTolerance = Convert.ToDouble(settings[9], CultureInfo.InvariantCulture);
                m_dPrintScaleModifier = Convert.ToDouble(settings[10], CultureInfo.InvariantCulture);
                m_iQuarterNumPixels = Convert.ToInt16(settings[11]);
                m_ePianoType = (MSong.MEnums.PianoType)(Convert.ToInt16(settings[12]));
                m_bCondenseMeasureWhenPossible = Convert.ToBoolean(Convert.ToInt16(settings[13]));			
                m_eMeasureWidth = (MeasureWidth)(Convert.ToInt16(settings[14]));
                drawScale = Convert.ToDouble(settings[15], CultureInfo.InvariantCulture);
                displayTriplet3 = Convert.ToBoolean(Convert.ToInt16(settings[16]));	
            }
            catch
            {
                SetDefaults();
            }
        }

        /// <summary>
        /// This compare-then-flag pattern is shared by every setter below except SetTrackType:
        /// passing the current value leaves the flag as it was, so it never raises it.
        /// </summary>
        public void SetDisplayTempo(bool b)
        {
            if (m_bDisplayTempo != b)
            {
                m_bDisplayTempo = b;
                m_bDisplayTempoChanged = true;
            }
        }

        public bool GetDisplayTempo()
        {
            return (m_bDisplayTempo);
        }

        public bool GetDisplayTempoChanged()
        {
            return (m_bDisplayTempoChanged);
        }

        public void SetShowLyrics(bool b)
        {
            if (m_bShowLyrics != b)
            {
                m_bShowLyrics = b;
                m_bShowLyricsChanged = true;
            }
        }

        public bool GetShowLyrics()
        {
            return (m_bShowLyrics);
        }

        public bool GetShowLyricsChanged()
        {
            return (m_bShowLyricsChanged);
        }

        public void SetShowComments(bool b)
        {
            if (m_bShowComments != b)
            {
                m_bShowComments = b;
                m_bShowCommentsChanged = true;
            }
        }

        public bool GetShowComments()
        {
            return (m_bShowComments);
        }

        public bool GetShowCommentsChanged()
        {
            return (m_bShowCommentsChanged);
        }

        public void SetShowOtherText(bool b)
        {
            if (m_bShowOtherText != b)
            {
                m_bShowOtherText = b;
                m_bShowOtherTextChanged = true;
            }
        }

        public bool GetShowOtherText()
        {
            return (m_bShowOtherText);
        }

        public bool GetShowOtherTextChanged()
        {
            return (m_bShowOtherTextChanged);
        }

        public void SetNoteColor(NoteColor e)
        {
            if (m_eNoteColor != e)
            {
                m_eNoteColor = e;
                m_bNoteColorChanged = true;
            }
        }

        public NoteColor GetNoteColor()
        {
            return (m_eNoteColor);
        }

        public bool GetNoteColorChanged()
        {
            return (m_bNoteColorChanged);
        }

        /// <summary>
        /// Assigns without comparing and raises no flag, because the track type has none.
        /// </summary>
        public void SetTrackType(TrackType e)
        {
            m_eTrackType = e;
        }

        public TrackType GetTrackType()
        {
            return (m_eTrackType);
        }

        public void SetClefType (MSong.MEnums.ClefEnumType e)
        {
            if (e != m_eClefType)
            {
                m_eClefType = e;
                m_bClefTypeChanged = true;
            }
        }

        public MSong.MEnums.ClefEnumType GetClefType()
        {
            return (m_eClefType);
        }

        public bool GetClefTypeChanged()
        {
            return (m_bClefTypeChanged);
        }

        public void SetTrebleClefCutoffPos(int i)
        {
            if (i != m_iTrebleClefCutoffPos)
            {
                m_iTrebleClefCutoffPos = i;
                m_bTrebleClefCutoffPosChanged = true;
            }
        }

        public int GetTrebleClefCutoffPos()
        {
            return (m_iTrebleClefCutoffPos);
        }

        public bool GetTrebleClefCutoffPosChanged()
        {
            return (m_bTrebleClefCutoffPosChanged);
        }

        /// <summary>
        /// The comparison is exact, so any different double, even 0.00030000001 against 0.0003,
        /// counts as a change and raises the flag.
        /// </summary>
        public void SetTimeGroupMerge(double d)
        {
            if (d != m_dTimeGroupMerge)
            {
                m_dTimeGroupMerge = d;
                m_bTimeGroupMergeChanged = true;
            }
        }

        public double GetTimeGroupMerge()
        {
            return (m_dTimeGroupMerge);
        }

        public bool GetTimeGroupMergeChanged()
        {
            return (m_bTimeGroupMergeChanged);
        }

        public void SetBeamPosTolerance(double d)
        {
            if (d != m_dBeamPosTolerance)
            {
                m_dBeamPosTolerance = d;
                m_bBeamPosToleranceChanged = true;
            }
        }

        public double GetBeamPosTolerance()
        {
            return (m_dBeamPosTolerance);
        }

        public bool GetBeamPosToleranceChanged()
        {
            return (m_bBeamPosToleranceChanged);
        }

        public void SetPrintScaleModifier(double d)
        {
            if (d != m_dPrintScaleModifier)
            {
                m_dPrintScaleModifier = d;
                m_bPrintScaleModifierChanged = true;
            }
        }

        public double GetPrintScaleModifier()
        {
            return (m_dPrintScaleModifier);
        }

        public bool GetPrintScaleModifierChanged()
        {
            return (m_bPrintScaleModifierChanged);
        }

        public void SetCondenseMeasureWhenPossible(bool b)
        {
            if (b != m_bCondenseMeasureWhenPossible)
            {
                m_bCondenseMeasureWhenPossible = b;
                m_bCondenseMeasureWhenPossibleChanged = true;
            }
        }

        public bool GetCondenseMeasureWhenPossible()
        {
            return (m_bCondenseMeasureWhenPossible);
        }

        /// <summary>
        /// As with condensing, measure width, note color scheme, bar numbers and key and octave
        /// coloring, there is no getter for this flag; it is reached only through the public field.
        /// </summary>
        public void SetDisplayTriplet3(bool b)
        {
            if (b != displayTriplet3)
            {
                displayTriplet3 = b;
                displayTriplet3Changed = true;
            }
        }

        public bool GetDisplayTriplet3()
        {
            return (displayTriplet3);
        }

        /// <summary>
        /// Written to the V7 string with the invariant culture and copied by SetChangedValues when
        /// flagged.
        /// </summary>
        public void SetDrawScale(double d)
        {
            if (drawScale != d)
            {
                drawScale = d;
                drawScaleChanged = true;
            }
        }

        public double GetDrawScale()
        {
            return (drawScale);
        }

        public void SetMeasureWidth(MeasureWidth e)
        {
            if (e != m_eMeasureWidth)
            {
                m_eMeasureWidth = e;
                m_bMeasureWidthChanged = true;
            }
        }

        public MeasureWidth GetMeasureWidth()
        {
            return (m_eMeasureWidth);
        }

        /// <summary>
        /// Changes here are merged by SetChangedValues, but since the value is not in the V7
        /// string, they are not kept across a save and reload through GetV7Settings and
        /// SetV7Settings.
        /// </summary>
        public void SetNoteColorScheme(int i)
        {
            if (i != m_iNoteColorScheme)
            {
                m_iNoteColorScheme = i;
                m_bNoteColorSchemeChanged = true;
            }
        }

        public int GetNoteColorScheme()
        {
            return (m_iNoteColorScheme);
        }

        /// <summary>
        /// Copied by both SetChangedValues and PRSetChangedValues when flagged; SetV7Settings reads
        /// it back as a 16-bit integer.
        /// </summary>
        public void SetQuarterNumPixels(int i)
        {
            if (i != m_iQuarterNumPixels)
            {
                m_iQuarterNumPixels = i;
                m_bQuarterNumPixelsChanged = true;
            }
        }

        public int GetQuarterNumPixels()
        {
            return (m_iQuarterNumPixels);
        }

        public bool GetQuarterNumPixelsChanged()
        {
            return (m_bQuarterNumPixelsChanged);
        }

        /// <summary>
        /// Its flag is honored by both merge methods, and SetDefaults returns it to KEYS_88.
        /// </summary>
        public void SetPianoType(MSong.MEnums.PianoType e)
        {
            if (m_ePianoType != e)
            {
                m_ePianoType = e;
                m_bPianoTypeChanged = true;
            }
        }

        public MSong.MEnums.PianoType GetPianoType()
        {
            return (m_ePianoType);
        }

        public bool GetPianoTypeChanged()
        {
            return (m_bPianoTypeChanged);
        }

        /// <summary>
        /// Not part of the V7 string, so apart from this setter only SetChangedValues, SetDefaults
        /// and direct field writes change it.
        /// </summary>
        public void SetShowBarNumbers(bool b)
        {
            if (b != m_bShowBarNumbers)
            {
                m_bShowBarNumbers = b;
                m_bShowBarNumbersChanged = true;
            }
        }

        public bool GetShowBarNumbers()
        {
            return (m_bShowBarNumbers);
        }

        public void SetColorPianoKeys(bool b)
        {
            if (b != m_bColorPianoKeys)
            {
                m_bColorPianoKeys = b;
                m_bColorPianoKeysChanged = true;
            }
        }

        public bool GetColorPianoKeys()
        {
            return (m_bColorPianoKeys);
        }

        /// <summary>
        /// Starts true both in its initializer and in SetDefaults, and is left untouched by a
        /// successful SetV7Settings.
        /// </summary>
        public void SetColorOctavesAcross(bool b)
        {
            if (b != m_bColorOctavesAcross)
            {
                m_bColorOctavesAcross = b;
                m_bColorOctavesAcrossChanged = true;
            }
        }

        public bool GetColorOctavesAcross()
        {
            return (m_bColorOctavesAcross);
        }
    }
}
