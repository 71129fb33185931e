/*
 * Turns the notes found in a recording into a new Song: each note gets a start tick, a length and
 * a velocity from its microsecond timing and measured volume, as chosen by wave-to-note settings
 * read before the loop. When expression or pitch bend is enabled, each note's frequency analysis
 * segments are walked in order. Each segment adds a smoothed controller 11 level or a bend level
 * (controller number 0xff, 0 to 16383 with 8192 at centre) at its tick offset. Both are then reset
 * to 8192 at the note's analysed end unless already there. Finally the song may be aligned to the
 * snap grid.
 */
using RenroRel.MSong;
using WaveToNote;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System;

namespace RenroRel
{
    public class NotesToSong
    {
        /// <summary>
        /// Converts microseconds to ticks, rounding half up: at 57,600 ticks per minute (480 per
        /// quarter at 120 per minute), 500,000 µs is 480 ticks.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static int MicroSecondsToTicks(UInt32 micro, double dTicksPerMinute)
        {
            return (int)((micro * dTicksPerMinute) / 60000000 + 0.5);
        }

        /// <summary>
        /// Returns false and a null song when there are no notes. dSnapResolution is the snap grid
        /// (Song › Snap To…) as a fraction of a whole note, which Quantize aligns the notes to.
        /// </summary>
        public static bool ConvertNotesToSong(WaveToNoteResult.WaveToNotesResult wtn, int ticksPerQuarter, double dSnapResolution, out Song outSong, UInt32 ulTempo, UInt16 uDefaultTrack, Byte ucDefaultChannel, Instrument oDefaultInstrument)
        {
            // Created once and cleared for each note, so the expression smoothing never reaches
            // back into the previous note.
            List<int> aRecentPBLevels = new List<int>();
            if(wtn._aWMNotes.Count > 0)
            {
                bool bIncludePitchBend = Properties.Settings.Default.WTNIncludePitchBend;
                bool bDynamicVelocity = Properties.Settings.Default.WTNUseActualVolume;
                bool bIncludeVolumeExpression = Properties.Settings.Default.WTNIncludeExpression;
                double dPitchBendLimit = Properties.Settings.Default.WTNPBPercentRangeLimit;
                double dPBAveWeight = Properties.Settings.Default.WTNExprAveWeight;
                double dPBExpressionAmount = Properties.Settings.Default.WTNExprCoefficient;
                Byte ucMinMIDIVol = Properties.Settings.Default.WTNMinMIDIVolume;
                Byte ucNonDynMIDIVol = Properties.Settings.Default.WTNDefaultMIDIVolume;
                MEnums.WTMEraseRestPolicy eraseRestPolicy = (MEnums.WTMEraseRestPolicy)Properties.Settings.Default.WTNDeleteRests;

                // Ticks per minute for every time conversion below; 480 ticks per quarter at a
                // tempo of 120 per minute gives 57,600.
                double dTicksPerMinute = ticksPerQuarter * SongTempo.TempoToBeatsPerMinute(ulTempo);
                outSong = new Song();
                // The times below are in ticksPerQuarter, so the song must count in them too.
                outSong.SetTicksPerQuarter(ticksPerQuarter);
                MidiMsgNote oMidiMessage;
                MidiTime oTime;
                MidiTime oDuration;
                // UInt32.MaxValue marks the rest offset as not yet taken; the first note fixes it,
                // and it is then subtracted from every start.
                UInt32 uMicrosecondsAtTime = 0, uRestMicroseconds = UInt32.MaxValue;
                MidiTime lastNoteEnd = new MidiTime(0);
                foreach (WaveToNoteResult.WMNote n in wtn._aWMNotes)
                {
                    // With rests erased, each note starts where the previous one ended and the
                    // first starts at tick 0, so recorded gaps vanish and only lengths count.
                    if (eraseRestPolicy == MEnums.WTMEraseRestPolicy.WTME_ERASE_RESTS)
                    {
                        oTime = lastNoteEnd;
                    }
                    else
                    {
                        uMicrosecondsAtTime = n.uMicrosecondsAtTime;
                        if (uRestMicroseconds == UInt32.MaxValue)
                        {
                            // Erasing the beginning takes the first note's start as the offset, so
                            // that note lands on tick 0 and later gaps are kept; any other policy
                            // keeps the absolute times.
                            if (eraseRestPolicy == MEnums.WTMEraseRestPolicy.WTME_ERASE_BEGINNING)
                            {
                                uRestMicroseconds = uMicrosecondsAtTime;
                            }
                            else
                            {
                                uRestMicroseconds = 0;
                            }
                        }
                        uMicrosecondsAtTime -= uRestMicroseconds;
                        oTime.ticks = MicroSecondsToTicks(uMicrosecondsAtTime, dTicksPerMinute);
                    }
                    // Length always comes from the note's own microseconds, whatever the rest
                    // policy.
                    oDuration = MicroSecondsToTicks(n.uMicrosecondDuration, dTicksPerMinute);
                    Byte ucMIDIVolToUse = ucNonDynMIDIVol;
                    if (bDynamicVelocity)
                    {
                        // Maps measured volume 0 to 255 onto the range from the minimum upward:
                        // minimum 40 and volume 50 give 40 + 50*216/256 = 82. Louder notes can
                        // pass 127 (volume 200 gives 208), hence the cap.
                        ucMIDIVolToUse = (Byte)(ucMinMIDIVol + (n.ucVolume * (256.0 - ucMinMIDIVol)) / 256.0);
                        if (ucMIDIVolToUse > 127)
                        {
                            ucMIDIVolToUse = 127;
                        }
                    }
                    oMidiMessage = new MidiMsgNote(ucDefaultChannel, uDefaultTrack, n.ucPitch, oDuration, ucMIDIVolToUse, oDefaultInstrument.GetBank(), oDefaultInstrument.instrument);
                    
                    outSong.PutMessage(oTime, oMidiMessage);

                    if (bIncludePitchBend || bIncludeVolumeExpression)
                    {
                        int bendSemitones = 4; // +/- this many semitones moves pitch bend from min to max
                        MidiMsgControlChange pitchBendShift = null;
                        if (bIncludePitchBend)
                        {
                            // Per the MIDI standard, controllers 101/100 = 0 select the pitch-bend
                            // range parameter and controller 6 sets it. Here 2 * 128 = 256 puts
                            // bendSemitones/2 in the upper 7 bits of the 14-bit value. A tick
                            // later 101/100 = 127 deselect it, so no later data entry changes it.
                            pitchBendShift = new MidiMsgControlChange(ucDefaultChannel, uDefaultTrack, 101, 0);
                            outSong.PutMessage(oTime, pitchBendShift);
                            pitchBendShift = new MidiMsgControlChange(ucDefaultChannel, uDefaultTrack, 100, 0);
                            outSong.PutMessage(oTime, pitchBendShift);
                            pitchBendShift = new MidiMsgControlChange(ucDefaultChannel, uDefaultTrack, 6, (UInt16)((bendSemitones / 2) * 128));
                            outSong.PutMessage(oTime, pitchBendShift);
                            MidiTime oTimeNext = oTime + 1;
                            pitchBendShift = new MidiMsgControlChange(ucDefaultChannel, uDefaultTrack, 101, 127);
                            outSong.PutMessage(oTimeNext, pitchBendShift);
                            pitchBendShift = new MidiMsgControlChange(ucDefaultChannel, uDefaultTrack, 100, 127);
                            outSong.PutMessage(oTimeNext, pitchBendShift);
                        }

                        // Sums each segment's uSampledSize, and the conversions below treat the
                        // sum as samples. For example, 4,410 at 44,100 per second is 100,000 µs,
                        // which is 96 ticks at 57,600 ticks per minute.
                        UInt32 uCurrentMicrosecondsInNote = 0;
                        double dNotePitchFrequency = WaveToNote.WaveToNote.GetFrequencyOfPitch(oMidiMessage.GetPitch());
                        int iLastPBLevelEmitted = 0;
                        int iLastPBTimeEmitted = -1, iLastPBPrecedingLevel = -1, iLastVolEmitted = -1;

                        aRecentPBLevels.Clear();
                        // Note volume scaled by 256 is the reference level: a segment whose
                        // average volume equals it maps to the expression centre.
                        UInt16 uMaxVolSoFar = (UInt16)(n.ucVolume * 256.0);
                        // Walks the note's segments from first to last inclusive, each placed at
                        // its offset from the note start.
                        for (int i = (int)n.uFirstFreqSegPos; i <= n.uLastFreqSegPos; ++i)
                        {
                            MidiTime oPBTime = new MidiTime(oTime.ticks);
                            UInt32 uMicroseconds = (UInt32)((uCurrentMicrosecondsInNote * 1000000.0) / wtn._uSamplesPerSecond);
                            oPBTime = oPBTime + MicroSecondsToTicks(uMicroseconds, dTicksPerMinute);

                            if (bIncludeVolumeExpression)
                            {
                                // Relative level is 8192 * average / reference - 8192, so half the
                                // reference gives -4096. It is then scaled by the coefficient and
                                // clamped to the signed 14-bit range.
                                int iNewVolBendLevel = (int)((8192.0 * wtn._aFreqAnalysisSegments[i].usAverageVolumeLevel) / uMaxVolSoFar - 8192);
                                iNewVolBendLevel = (int)(iNewVolBendLevel * dPBExpressionAmount);
                                if (iNewVolBendLevel < -8192)
                                {
                                    iNewVolBendLevel = -8192;
                                }
                                if (iNewVolBendLevel > 8191)
                                {
                                    iNewVolBendLevel = 8191;
                                }

                                // Weighted average of the new level (weight 1) and earlier sent
                                // levels, newest first with weights w, w², and so on. With w 0.5,
                                // new -4000 and history -2000 then -1000, the result is (-4000 -
                                // 500 - 500) / 1.75 ≈ -2857, sent as 5335 after adding 8192.
                                double dRunningAve = iNewVolBendLevel;
                                double dAveWeight = dPBAveWeight;
                                double dTotWeights = 1;
                                for (int j = aRecentPBLevels.Count - 1; j >= 0; --j)
                                {
                                    dRunningAve += aRecentPBLevels[j] * dAveWeight;
                                    dTotWeights += dAveWeight;
                                    dAveWeight *= dPBAveWeight;
                                }

                                dRunningAve /= dTotWeights;

                                UInt16 uNewVolLevel = (UInt16)(dRunningAve + 0.5 + 8192);

                                // Only a changed level is sent, and only sent levels enter the
                                // history, unsmoothed.
                                if (iLastVolEmitted != uNewVolLevel)
                                {
                                    pitchBendShift = new MidiMsgControlChange(ucDefaultChannel, uDefaultTrack, 11, uNewVolLevel);
                                    outSong.PutMessage(oPBTime, pitchBendShift);
                                    aRecentPBLevels.Add(iNewVolBendLevel);
                                    iLastVolEmitted = uNewVolLevel;
                                }
                            }

                            if (bIncludePitchBend)
                            {
                                double freq = wtn._aFreqAnalysisSegments[i].dFrequency;
                                if (freq > 0)
                                {
                                    // Folds the measured frequency by octaves to within a factor
                                    // of 1.8 of the note's frequency, so an octave error does not
                                    // read as a huge bend; 445 Hz against 220 Hz becomes 222.5 Hz.
                                    while (freq / dNotePitchFrequency > 1.8)
                                    {
                                        freq /= 2;
                                    }
                                    while (dNotePitchFrequency / freq > 1.8)
                                    {
                                        freq *= 2;
                                    }
                                    // Fractional semitones away from the note's pitch; a segment
                                    // off by 2 × the range-limit setting or more gets no bend at
                                    // all.
                                    double dcPB = WaveToNote.WaveToNote.FigureDoubleMIDIPitchEquivalent(freq) - n.ucPitch;
                                    if (Math.Abs(dcPB) < bendSemitones * dPitchBendLimit / 2.0)
                                    {
                                        if (dcPB < -bendSemitones / 2.0)
                                        {
                                            dcPB = -bendSemitones / 2.0;
                                        }
                                        if (dcPB > bendSemitones / 2.0)
                                            dcPB = bendSemitones / 2.0;
                                        // Maps -2 to +2 semitones linearly onto 0 to 16383 with
                                        // rounding, so 0 gives 8192 and +1 gives 12287.
                                        iLastPBLevelEmitted = (int)(0.5 + (dcPB + bendSemitones / 2.0) * 16383 / bendSemitones);
                                        if (iLastPBLevelEmitted < 0)
                                        {
                                            iLastPBLevelEmitted = 0;
                                        }
                                        if (iLastPBLevelEmitted > 16383)
                                        {
                                            iLastPBLevelEmitted = 16383;
                                        }
                                        // Skips a level equal to the last computed one or on the
                                        // same tick as the last computed one, so short segments
                                        // add at most one bend per tick.
                                        if (iLastPBLevelEmitted != iLastPBPrecedingLevel && oPBTime != iLastPBTimeEmitted)
                                        {
                                            pitchBendShift = new MidiMsgControlChange(ucDefaultChannel, uDefaultTrack, 0xff, (UInt16)iLastPBLevelEmitted);
                                            outSong.PutMessage(oPBTime, pitchBendShift);
                                        }
                                        iLastPBPrecedingLevel = iLastPBLevelEmitted;
                                        iLastPBTimeEmitted = oPBTime.ticks;
                                    }
                                }
                            }

                            uCurrentMicrosecondsInNote += wtn._aFreqAnalysisSegments[i].uSampledSize;
                        }
                        // After the last segment, at the note's analysed end, expression returns
                        // to 8192 unless the last sent level already was 8192.
                        if (bIncludeVolumeExpression && iLastVolEmitted != 8192)
                        {
                            MidiTime oPBTime = new MidiTime(oTime.ticks);
                            UInt32 uMicroseconds = (UInt32)((uCurrentMicrosecondsInNote * 1000000.0) / wtn._uSamplesPerSecond);
                            oPBTime = oPBTime + MicroSecondsToTicks(uMicroseconds, dTicksPerMinute);
                            pitchBendShift = new MidiMsgControlChange(ucDefaultChannel, uDefaultTrack, 11, 8192);
                            outSong.PutMessage(oPBTime, pitchBendShift);
                        }
                        // iLastPBPrecedingLevel holds the last computed bend level. Its initial -1
                        // also differs from 8192, so a centre reset is sent even when no bend was
                        // emitted.
                        if (bIncludePitchBend && iLastPBPrecedingLevel != 8192)
                        {
                            // Sent at the same end tick as the expression reset.
                            MidiTime oPBTime = new MidiTime(oTime.ticks);
                            UInt32 uMicroseconds = (UInt32)((uCurrentMicrosecondsInNote * 1000000.0) / wtn._uSamplesPerSecond);
                            oPBTime = oPBTime + MicroSecondsToTicks(uMicroseconds, dTicksPerMinute);
                            pitchBendShift = new MidiMsgControlChange(ucDefaultChannel, uDefaultTrack, 0xff, 8192);
                            outSong.PutMessage(oPBTime, pitchBendShift);
                        }
                    }

                    // Used as the next start when rests are erased.
                    lastNoteEnd = oTime + oDuration;
                }
                // Quantize aligns the starts and lengths to the grid as a record aligns its take;
                // otherwise the notes keep their sung times.
                if (Properties.Settings.Default.WTNQuantize)
                    new SongIter(outSong, null, null).AlignBlock((MidiTime)0, outSong.GetSongLength(), Math.Max(1, UtilFunc.ticksperqiTOticksperbarl(ticksPerQuarter, dSnapResolution)), true, true);
                
                return true;
            }

            outSong = null;
            return false;
        }
    }
}
