/*
 * Stores a MIDI song as a linked list of time points, each holding a delta in ticks from the
 * previous point plus its messages, together with a tick-ordered tempo map, a bar-ordered list of
 * time and key signatures, and per-track defaults. oTimeSong is kept equal to the sum of all point
 * deltas, so it is the absolute tick of the last point; PutMessage, DeleteTrack and
 * SetTicksPerQuarter each maintain it. Bar, beat and second conversions walk the signature and
 * tempo lists one segment per entry, using UtilFunc helpers for the arithmetic inside a segment.
 * Several methods share cursor fields (iTempoIter, iTimeKeyIter, and pPutIter with its times), so
 * calling one can move a cursor another relies on. TimeKeyAt must come before NextTimeKeyAt, and
 * PutToTop resets where PutMessage inserts. GetClosestTrack caches an instrument-by-channel table
 * of tracks, and RefreshClosestTrackInfo discards it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenroRel.MSong
{
    /// <summary>
    /// Tempos stay sorted by tick and signatures by bar when they are added through SetTempo and
    /// SetTimeAndKeySig. Every lookup below assumes that order and treats each entry as in force
    /// until the next entry starts.
    /// </summary>
    public class Song
    {
        //one of the design goals of this class was to limit the knowledge of the
        //outside world on how the songs are stored, in an effort to facilicate
        //song storage updates later on if necessary

        //string:  file name of this song
        public string sFileName;

        //string:  title of this song
        public string oTitle;

        //string:  author of this song
        public string oAuthor;

        //string:  copyright info
        public string oCopyright;

        //string:  device file
        public string oDeviceFile;

        //string:  instructions
        public string oInstructions;

        //int:  resolution of this file
        public int iTicksPerQuarter;

        //Timepoints for messages are in here
        public LinkedList<SongTimePoint> oTimePoints = new LinkedList<SongTimePoint>();

        //Time / Key signatures are in here
        public List<TimeAndKeySignature> oTimeAndKeySigs = new List<TimeAndKeySignature>();
        /// <summary>
        /// Cursor into oTimeAndKeySigs shared by FirstTimeAndKeySig, NextTimeAndKeySig,
        /// GetTimeKeyAtBars, TimeKeyAt and NextTimeKeyAt; each of them repositions it.
        /// </summary>
        private int iTimeKeyIter;

        //Tempos are in here
        public List<SongTempo> oTempos = new List<SongTempo>();
        /// <summary>
        /// Cursor into oTempos shared by FirstTempo, NextTempo, GetTempoAt, TicksToSeconds and
        /// SetTempo, so any of them resets a walk that another caller has in progress.
        /// </summary>
        private int iTempoIter;

        //Total time for this song
        public MidiTime oTimeSong = new MidiTime(0);

        //Running time of song
        public MidiTime oPutTime = new MidiTime(0);
        /// <summary>
        /// Absolute tick of the point before pPutIter. PutMessage subtracts it from a new message's
        /// time to get the delta of a point inserted in front of pPutIter.
        /// </summary>
        public MidiTime oLastPutIterTime = new MidiTime(0);
        /// <summary>
        /// Insertion cursor for PutMessage, with oPutTime holding its absolute tick. It only moves
        /// forward, so a put must not be earlier than oLastPutIterTime; PutToTop restarts it from
        /// the first point so any time becomes reachable again.
        /// </summary>
        private LinkedListNode<SongTimePoint> pPutIter;

        //List of tracks for this song
        public List<Track> oTracks = new List<Track>();

        //List of track zero messages built when reading a midi file
        public List<MidiMsg> oTrackZeroMessages = new List<MidiMsg>();

        //For quickly finding tracks of certain instruments
        private const int NUM_TOTAL_INSTRUMENTS = 128;
        private const int NUM_TOTAL_CHANNELS = 16;
        /// <summary>
        /// Table of 128 instruments by 16 channels, where cell [instrument * 16 + channel] holds a
        /// track index, or 0xFFFF for no track. GetClosestTrack builds it lazily.
        /// </summary>
        private ushort []uaaInstrumentChannelToTrackMapping = new ushort[NUM_TOTAL_INSTRUMENTS * NUM_TOTAL_CHANNELS];
        /// <summary>
        /// While this is false, the next GetClosestTrack rebuilds the table from the current track
        /// defaults. It is public, so it can also be cleared from outside, as
        /// RefreshClosestTrackInfo does.
        /// </summary>
        public bool bICtoTrackMappingInit;

        /// <summary>
        /// Absolute tick where the signature after the current one starts, or int.MaxValue when
        /// none follows. TimeKeyAt and NextTimeKeyAt write it, and NextTimeKeyAt compares against
        /// it.
        /// </summary>
        public MidiTime oNextTimeKeyChangeAt;

        /// <summary>
        /// The default signature at bar 0 and the tempo at tick 0 supply the index-0 entries that
        /// the conversions read without checking the count, so at least one of each must stay. A
        /// tempo of 500000 microseconds per quarter is 120 beats per minute.
        /// </summary>
        public Song()
        {  //put in default time at top of song
            oTimeAndKeySigs.Add(new TimeAndKeySignature(0,      //at 0 ticks
                TimeAndKeySignature.Flats.KEY_C,                //key of cee
                TimeAndKeySignature.MajorMinor.MAJOR,           //major key
                4,                                              //4 quarter
                4));                                            //beats a meassure

            oTempos.Add(new SongTempo(new MidiTime(0),          //start at 0 ticks
                500000));                                       //500,000 microseconds per beat

            // Assigning this field directly does not rescale anything; only SetTicksPerQuarter
            // converts the existing deltas, durations and tempo times.
            iTicksPerQuarter = 384;                             //set a default value here

            bICtoTrackMappingInit = false;                      //just to start off somewhere
        }

        //***********************************************************
        //Access Functions
        //***********************************************************
        public void SetFileName(string s)
        {
            sFileName = s;
        }

        public string GetFileName()
        {
            return (sFileName);
        }

        public void SetTitle(string s)
        {
            oTitle = s;
        }

        public string GetTitle()
        {
            return oTitle;
        }

        public void SetAuthor(string s)
        {
            oAuthor = s;
        }

        public string GetAuthor()
        {
            return (oAuthor);
        }

        public void SetCopyright(string s)
        {
            oCopyright = s;
        }

        public string GetCopyright()
        {
            return (oCopyright);
        }

        public void SetInstructions(string s)
        {
            oInstructions = s;
        }
        public string GetInstructions()
        {
            return (oInstructions);
        }

        //converts epd to new ticks per quarter
        public void SetTicksPerQuarter(int iNewTicksPerQuarter)
        {
            // Each point's delta and every message's duration are scaled by new/old through float
            // and truncated. oTimeSong is rebuilt as the sum of the scaled deltas, so it stays the
            // tick of the last point. Going from 384 to 480, a delta of 96 becomes 96 * 480 / 384
            // = 120 ticks. Signatures are positioned in bars, so they need no scaling.
            int iOldTicksPerQuarter = iTicksPerQuarter;
            LinkedListNode<SongTimePoint> pSongPointIter;
            int iMsgIndex;
            MidiTime oEpDTime = new MidiTime();
            MidiTime oDuration = new MidiTime();

            iTicksPerQuarter = iNewTicksPerQuarter;
            oTimeSong = 0;
            for (pSongPointIter = oTimePoints.First;
                 pSongPointIter != null;
                 pSongPointIter = pSongPointIter.Next)
            {
                oDuration = 0;
                SongTimePoint pSongPoint = pSongPointIter.Value;
                // Truncation happens per delta: going from 384 to 100, a delta of 5 becomes
                // (int)(5 * 100 / 384.0) = 1.
                oEpDTime = (int)(
                    (float)((int)pSongPoint.GetDeltaTime()) * iTicksPerQuarter / iOldTicksPerQuarter);
                pSongPoint.SetDeltaTime(oEpDTime);
                oTimeSong.ticks += oEpDTime.ticks;//don't like this, need to fix MidiTimes
                for (iMsgIndex = 0; iMsgIndex < pSongPoint.GetNumMessages(); iMsgIndex++)
                {
                    oDuration = pSongPoint.GetMessage(iMsgIndex).GetDuration();
                    oDuration = (int)((float)((int)oDuration) * iTicksPerQuarter / iOldTicksPerQuarter);

                    pSongPoint.GetMessage(iMsgIndex).ChangeDuration(oDuration);
                }
            }
            // Each tempo's time is scaled the same way, so it stays at its place in the music.
            foreach (SongTempo oTempo in oTempos)
                oTempo.SetAtTime((int)((float)((int)oTempo.GetAtTime()) * iTicksPerQuarter / iOldTicksPerQuarter));
        }

        public int GetTicksPerQuarter()
        {
            return iTicksPerQuarter;
        }

        public void AddTrackZeroMessage(MidiMsg pMidiMsg)
        {
            oTrackZeroMessages.Add(pMidiMsg);
        }

        //***********************************************************
        //Tempo functions
        //***********************************************************

        //int from 0 to lenth of tempo vector
        public void FirstTempo(ref uint ulTempo)
        {
            // Restarts the shared tempo cursor at index 0 and returns only the tempo, not its
            // tick. GetTempoAt and TicksToSeconds treat it as in force from tick 0.
            iTempoIter = 0;
            ulTempo = oTempos[iTempoIter].GetTempo();
            return;
        }

        //int from 0 to lenth of tempo vector
        public bool NextTempo(ref MidiTime oAtTime, ref uint ulTempo)
        {
            // The cursor advances before it is read, so the first call after FirstTempo yields
            // entry 1. Past the end it returns false, leaving the cursor there and both ref values
            // unchanged.
            iTempoIter++;

            if (iTempoIter < oTempos.Count)
            {
                SongTempo pTempo = oTempos[iTempoIter];
                oAtTime = pTempo.GetAtTime().ticks;
                ulTempo = pTempo.GetTempo();
                return true;
            }

            return false;
        }

        //This is different then the above FirstTempo, NextTempo architechture
        //gets the tempo at an exact epoch.  But does not advance the iteratiors,
        public uint GetTempoAt(MidiTime oAtTime)
        {
            // Walks the list with FirstTempo and NextTempo. ulCurrentTempo holds the tempo in
            // force so far, and each next entry is read into ulPreviousTempo; the walk stops at
            // the first entry that starts after oAtTime. With tempos 500000 at tick 0 and 400000
            // at tick 768, tick 500 returns 500000 and tick 768 returns 400000, because an entry
            // starting exactly at oAtTime is already in force.
            uint  ulPreviousTempo = 0;
            uint  ulCurrentTempo = 0;
            MidiTime oCurrentTime = new MidiTime();

            FirstTempo(ref ulCurrentTempo);
            while (NextTempo(ref oCurrentTime, ref ulPreviousTempo))
            {
                if (oAtTime < oCurrentTime)
                {
                    // Stepping back leaves the shared cursor on the index of the returned tempo.
                    // When the loop runs out instead, the cursor is left one past the last entry.
                    --iTempoIter;
                    return ulCurrentTempo;
                }
                ulCurrentTempo = ulPreviousTempo;
            }

            return ulCurrentTempo;
        }

        public List<SongTempo> GetTempoArray()
        {
            return oTempos;
        }

        //This is different then the above FirstTempo, NextTempo architechture
        public double TicksToMilliseconds(MidiTime oAtTime, int ticks)
        {
            // Tempo is in microseconds per quarter, so 60000000 / tempo gives beats per minute. At
            // 500000 with 384 ticks per quarter that is 120 bpm, 46080 ticks per minute and about
            // 1.302 ms per tick, so 384 ticks come to 500 ms. The whole span uses the one tempo in
            // force at oAtTime, not any tempo changes inside it.
            uint ulTempo = GetTempoAt(oAtTime);
            double dBeatsPerMinute = (double)60000000 / ulTempo;
            double dTicksPerMinute = GetTicksPerQuarter() * dBeatsPerMinute;
            double dMillisecondsPerTick = 1 / (dTicksPerMinute / 60000);

            return ticks * dMillisecondsPerTick;
        }
        //This is different then the above FirstTempo, NextTempo architechture
        public double TicksToMilliseconds(uint ulTempo, int ticks)
        {
            // Same computation with the tempo given directly. A tempo of 0 gives infinite beats
            // per minute in double arithmetic, and so a result of 0 ms.
            double dBeatsPerMinute = (double)60000000 / ulTempo;
            double dTicksPerMinute = GetTicksPerQuarter() * dBeatsPerMinute;
            double dMillisecondsPerTick = 1 / (dTicksPerMinute / 60000);

            return ticks * dMillisecondsPerTick;
        }

        //make sure you're allowed to make this change in the tempo map
        public void SetTempo(MidiTime oAtTime,
            uint ulTempo,
            bool bChangeExistingTempo,
            ref int iTempoIndex)
        {
            // With bChangeExistingTempo, the entry at iTempoIndex is overwritten in place, time
            // included, and the list is not re-sorted. The caller must keep the new time between
            // the times of its neighbours.
            if (bChangeExistingTempo)
            {
                oTempos[iTempoIndex].SetAtTime(oAtTime);
                oTempos[iTempoIndex].SetTempo(ulTempo);
                return;
            }

            //must test for pointer efficiency
            iTempoIter = 0;
            // Otherwise a linear scan from index 0 keeps the list ordered by tick. An entry at the
            // same tick gets the new tempo, a time before some entry is inserted in front of the
            // first later one, and a time after all entries is appended; iTempoIndex reports where
            // it landed. The scan reuses iTempoIter, which ends any FirstTempo/NextTempo walk in
            // progress.
            while (iTempoIter < oTempos.Count)
            {
                if (oTempos[iTempoIter].GetAtTime() == oAtTime)
                {
                    oTempos[iTempoIter].SetTempo(ulTempo);
                    iTempoIndex = iTempoIter;
                    return;
                }
                else if (oAtTime < oTempos[iTempoIter].GetAtTime())
                {
                    oTempos.Insert(iTempoIter, new SongTempo(oAtTime, ulTempo));
                    iTempoIndex = iTempoIter;
                    return;
                }

                ++iTempoIter;
            }

            oTempos.Add(new SongTempo(oAtTime, ulTempo));
            iTempoIndex = oTempos.Count - 1;
        }
        
        //must test for pointer efficiency
        public void DeleteTempo(int iIndexNum)
        {
            // Removes by index and leaves the tempo cursor alone. Index 0 must stay occupied,
            // since FirstTempo reads it unconditionally.
            oTempos.RemoveAt(iIndexNum);
        }

        /// <summary>
        /// Reads the tick and tempo of one entry by index; the index must be within oTempos.
        /// </summary>
        public void GetTempoInfo(int iIndexNum, ref MidiTime oAtTime, ref uint ulTempo)
        {
            var oCurrentTempo = oTempos[iIndexNum];
            oAtTime = oCurrentTempo.GetAtTime().ticks;
            ulTempo = oCurrentTempo.GetTempo();
        }

        /////////////////////////////////////////////////////////////////////////////
        //Bar / Beat / Tick Conversions
        ///////////////////////////////////////////////////////////////////////////
        public bool BarTimeToTicks(int lBars,
            int iBeats,
            int iRemainTicks,
            ref MidiTime oTickTime)
        {
            // Walks signature segments from bar 0. Each whole segment adds its ticks and has its
            // bars subtracted from iBarIter, until the remaining bars fall inside a segment or the
            // last segment is reached; the rest is then converted with that segment's meter. With
            // 4/4 at bar 0 and 3/4 at bar 2, bar 3 beat 1 adds two 4/4 bars and then converts one
            // bar and one beat in 3/4. If iBeats is not below the numerator, or iRemainTicks is
            // not below one beat's ticks, it returns false with only the whole segments so far in
            // oTickTime.
            int iTicksPerBar = 0;
            int iTicksPerBeat = 0;
            int iCurrBar = 0;
            int iNextBar = 0;
            int iBarDifference = 0;
            int iBarIter = lBars;

            oTickTime = 0;

            //find the tick value by iterating store by store
            for (int iStoreIter = 0; ; )
            {
                //ticks it takes for this store
                iTicksPerBar = UtilFunc.ticksperqiTOticksperbarl(iTicksPerQuarter,
                    oTimeAndKeySigs[iStoreIter].GetFraction());

                //what store can the bars pointer see from beat 0?
                iCurrBar = oTimeAndKeySigs[iStoreIter].GetAtBar();

                //bars for the next store
                iStoreIter++;
                // iBarDifference is refreshed only when a next signature exists. On the last
                // segment its old value is never read, because the count test comes first in the
                // condition below.
                if (iStoreIter < oTimeAndKeySigs.Count)
                {
                    iNextBar = oTimeAndKeySigs[iStoreIter].GetAtBar();
                    iBarDifference = iNextBar - iCurrBar;
                }

                //ticks will be in the last store until we go otimeandkeysigs+1
                if (iStoreIter >= oTimeAndKeySigs.Count ||
                    iBarDifference > iBarIter)
                {
                    // The remaining bars fit this segment only when they are strictly fewer than
                    // its length, so a bar equal to the next signature's start is resolved in that
                    // next segment with zero bars left over. The index steps back because it was
                    // advanced to peek at the next signature.
                    iStoreIter--;
                    int iNumerator = oTimeAndKeySigs[iStoreIter].GetNumerator();

                    // Beats must lie in 0 to numerator - 1 and remaining ticks inside one beat of
                    // this segment's meter; otherwise the position does not exist.
                    if ((iBeats >= iNumerator) ||
                        (iRemainTicks >= UtilFunc.ticksperbarlTOticksperbeatl(iTicksPerBar,
                            iNumerator)))
                    {
                        return false;
                    }

                    MidiTime oRemainingTime = new MidiTime();
                    UtilFunc.BarsBeatsTicksTOMidiTime(iBarIter,
                        iBeats,
                        iRemainTicks,
                        iTicksPerQuarter,
                        iNumerator,
                        oTimeAndKeySigs[iStoreIter].GetDenominator(),
                        ref oRemainingTime);
                    oTickTime += oRemainingTime;

                    return true;
                }

                //add in the ticks for this current store
                oTickTime.ticks += UtilFunc.barsiTOticks((iNextBar - iCurrBar),
                    iTicksPerBar);

                // From here on, iBarIter counts bars from the next segment's start.
                iBarIter -= (iNextBar - iCurrBar);
            }
        }

        public void TicksToBarTime(MidiTime oTickTime,
            ref int lBars,
            ref int iBeats,
            ref int iRemainTicks,
            ref MidiTime pTicksIntoBar)
        {
            // Mirror of BarTimeToTicks. iTicks is reduced by each whole segment's ticks until it
            // lies inside one segment. The bar is then that segment's starting bar plus the whole
            // bars in the remaining ticks, and the leftover splits into beats and ticks by the
            // segment's numerator. pTicksIntoBar is the offset from the start of the bar, beats
            // times ticks per beat plus the leftover, which GoBackToBarStart subtracts. A tick
            // exactly at a segment's end belongs to the next segment.
            int iStoreIter = 0;
            int iTicksPerBar = 0;
            int iTicksPerBeat = 0;
            int iCurrBar = 0;
            int iNextBar = 0;
            int iTicksDiff = 0;
            int iTicks = oTickTime.ticks;

            lBars = 0;
            for (iStoreIter = 0; ; )
            {
                //ticks it takes for this store
                iTicksPerBar = UtilFunc.ticksperqiTOticksperbarl(iTicksPerQuarter,
                    oTimeAndKeySigs[iStoreIter].GetFraction());

                int iCurrNumerator = oTimeAndKeySigs[iStoreIter].GetNumerator();

                //what store can the bars pointer see from beat 0?
                iCurrBar = oTimeAndKeySigs[iStoreIter].GetAtBar();

                //how many ticks we'll need to subtract to get into this store
                iStoreIter++;
                if (iStoreIter < oTimeAndKeySigs.Count)
                {
                    iTicksDiff = UtilFunc.barsiTOticks((oTimeAndKeySigs[iStoreIter].GetAtBar()
                                            - iCurrBar),
                                            iTicksPerBar);
                }

                //ticks will be in the last store until we go over
                if (iStoreIter >= oTimeAndKeySigs.Count ||
                    iTicksDiff > iTicks)
                {
                    // lBars is absolute because iCurrBar is the segment's starting bar, while
                    // iTicks by now counts from that segment's start.
                    lBars = iCurrBar;
                    lBars += UtilFunc.ticksDIVticksperbarl(iTicks, iTicksPerBar);
                    iRemainTicks = UtilFunc.ticksMODticksperbarl(iTicks, iTicksPerBar);

                    //secondly, convert bars to beats
                    iTicksPerBeat = UtilFunc.ticksperbarlTOticksperbeatl(iTicksPerBar, iCurrNumerator);
                    iBeats = UtilFunc.ticksDIVticksperbeatl(iRemainTicks, iTicksPerBeat);
                    iRemainTicks = UtilFunc.ticksMODticksperbeatl(iRemainTicks, iTicksPerBeat);

                    //return mod ticks, since when going from bar to beat
                    //data is lost
                    pTicksIntoBar = (UtilFunc.beatsiTIMESticksperbeatl(iBeats, iTicksPerBeat))
                                        + iRemainTicks;

                    return;
                }

                //subtract ticks for this current store
                iTicks -= iTicksDiff;
            }
        }

        public void AmountBarTimeToTicks(MidiTime oAtTime,
            int lBars,
            int iBeats,
            int iRemainTicks,
            ref MidiTime oTicksResult) 
        {
            // Converts a length, not a position. The meter used is the signature in force at the
            // bar containing oAtTime, and the whole amount is converted with it even if it crosses
            // a later signature change. For example, 2 bars starting inside a 3/4 section are
            // converted as 2 bars of 3/4.
            int lAtBars = 0;
            int iAtBeats = 0;
            int iAtRemainTicks = 0;
            TimeAndKeySignature pTimeSig = null;    //Doesn't matter, just some temp

            MidiTime oTemporaryResult = new MidiTime();

            //Time to convert any amount (60 beats, for example) to ticks?
            TicksToBarTime(oAtTime, ref lAtBars, ref iAtBeats, ref iAtRemainTicks, ref oTemporaryResult);
            // GetTimeKeyAtBars always assigns pTimeSig, so the null start is replaced; it also
            // moves the shared signature cursor.
            GetTimeKeyAtBars(lAtBars, out pTimeSig);

            //Convert with specifically the upabeat timekeysig that would take
            //effect at that time
            UtilFunc.BarsBeatsTicksTOMidiTime(lBars,
                iBeats,
                iRemainTicks,
                iTicksPerQuarter,
                pTimeSig.GetNumerator(),
                pTimeSig.GetDenominator(),
                ref oTicksResult);
        }

        public void AmountTicksToBarTime(MidiTime oAtTime,
            MidiTime oAmountTime,
            ref int lBars,
            ref int iBeats,
            ref int iRemainTicks) 
        {
            // Reverse of AmountBarTimeToTicks: a length in ticks is split into bars, beats and
            // ticks using only the meter in force at oAtTime's bar.
            int lAtBars = 0;
            int iAtBeats = 0;
            int iAtRemainTicks = 0;
            TimeAndKeySignature pTimeSig = null;    //Doesn't matter, just some temp

            MidiTime oTemporaryResult = new MidiTime();

            TicksToBarTime(oAtTime, ref lAtBars, ref iAtBeats, ref iAtRemainTicks, ref oTemporaryResult);
            GetTimeKeyAtBars(lAtBars, out pTimeSig);

            UtilFunc.AmountTimeTOBarsBeatsTicks(oAmountTime,
                ref lBars,
                ref iBeats,
                ref iRemainTicks,
                iTicksPerQuarter,
                pTimeSig.GetNumerator(),
                pTimeSig.GetDenominator());
        }

        public void GoBackToBarStart(ref MidiTime oAtTime)
        {
            // Moves oAtTime back by its ticks into the current bar. A time 200 ticks past a bar
            // line lands on that bar line, and a time already on a bar line is unchanged.
            MidiTime oTick = new MidiTime();
            int lBars = 0;
            int iBeats = 0;
            int iRemainTicks = 0;

            TicksToBarTime(oAtTime,
                ref lBars,
                ref iBeats,
                ref iRemainTicks,
                ref oTick);

            //0 remaining ticks, we're back at the start of the bar
            oAtTime -= oTick;
        }

        //accurately takes the time across changing tempo and meter to this
        //this function should be designed to reduce latency.  It is a function
        //that is used often.
        public void TicksToSeconds(MidiTime oTickTime, ref double dSeconds)
        {
            // Sums seconds tempo segment by segment from tick 0. Each full segment before
            // oTickTime adds its length in ticks divided by the ticks per second at its tempo, and
            // the segment containing oTickTime adds only the part up to it. With tempo changes at
            // 0 and 768, tick 1000 adds 768 ticks at the first tempo and 232 at the second. Each
            // call restarts the shared tempo cursor.
            MidiTime oPreviousTime = new MidiTime();
            uint ulTempo = 0;
            MidiTime oAtTime = new MidiTime();
            uint ulPreviousTempo = 0;
            bool bNotDone;
            
            dSeconds = 0;

            //first tempo section
            FirstTempo(ref ulTempo);

            do
            {
                // oAtTime receives the next entry's start tick, which is where the current segment
                // ends, and ulPreviousTempo receives that entry's tempo.
                bNotDone = NextTempo(ref oAtTime, ref ulPreviousTempo);

                double dTicksPerSecond = GetTicksPerQuarter() * SongTempo.
                    TempoToBeatsPerMinute(ulTempo) / 60;

                //are we done yet?
                bNotDone = (!bNotDone) ||
                    (oTickTime < oAtTime);
                // bNotDone is reused here to mean finished. It is true when no later tempo exists
                // or oTickTime lies before the next entry's start; a tick exactly at that start
                // moves on to the next segment.
                if (bNotDone)
                {
                    int iTicksIntoTempo = oTickTime.ticks -
                        oPreviousTime.ticks;
                    dSeconds += iTicksIntoTempo / dTicksPerSecond;
                    break;  //done
                }
                else
                {
                    //end of tempo range, add the tempo!
                    int iTicksIntoTempo = oAtTime.ticks -
                        oPreviousTime.ticks;
                    dSeconds += iTicksIntoTempo / dTicksPerSecond;

                    //now move to next tempo.
                    ulTempo = ulPreviousTempo;
                    // The next segment starts where this one ended.
                    oPreviousTime = oAtTime;
                }
            } while (!bNotDone);
        }

        public int GetNumBarsInSong(out bool bHasExtraBeats)
        {
            // Adds the bar spans of every signature segment except the last, tracking their total
            // ticks. It then counts beats from the last segment's start up to
            // GetSongLengthWithLastNote, using the last denominator. The whole bars in those beats
            // are added, and bHasExtraBeats reports a partial bar: 7 beats in a final 3/4 segment
            // add 2 bars with extra beats set true.
            int iStoreIter;
            int iBarCount = 0;
            int iCurrNumerator, iCurrDenominator, iNextStoreBar;
            int iCurrStoreBars = 0;
            MidiTime oTickTime = new MidiTime();

            iStoreIter = 0;
            iCurrNumerator = oTimeAndKeySigs[iStoreIter].GetNumerator();
            iCurrDenominator = oTimeAndKeySigs[iStoreIter].GetDenominator();
            ++iStoreIter;

            //For every time & key change (beside 1st)
            for (; iStoreIter < oTimeAndKeySigs.Count; ++iStoreIter)
            {
                //Find out how long last store was
                iNextStoreBar = oTimeAndKeySigs[iStoreIter].GetAtBar();
                iBarCount += iNextStoreBar - iCurrStoreBars;
                oTickTime += UtilFunc.barsiTOticks(iNextStoreBar - iCurrStoreBars,
                    iTicksPerQuarter,
                    iCurrNumerator,
                    iCurrDenominator);
                iCurrStoreBars = iNextStoreBar;

                //Go onto next time & key signature
                iCurrNumerator = oTimeAndKeySigs[iStoreIter].GetNumerator();
                iCurrDenominator = oTimeAndKeySigs[iStoreIter].GetDenominator();
            }

            //Count the current ending store.
            --iStoreIter;
            // The loop leaves iStoreIter equal to the count, so the decrement above points it at
            // the last signature.
            int iExtraBeats = (UtilFunc.ticksDIVticksperbeatl(GetSongLengthWithLastNote().ticks
                - oTickTime.ticks,
                UtilFunc.ticksperqiTOticksperbeatl(iTicksPerQuarter,
                                oTimeAndKeySigs[iStoreIter].GetDenominator())));

            iBarCount += iExtraBeats / oTimeAndKeySigs[iStoreIter].GetNumerator();
            bHasExtraBeats = (iExtraBeats % oTimeAndKeySigs[iStoreIter].GetNumerator()) > 0;

            //NOTE: This is just precautionaty, to know if the song length
            //has full remaining bars or not.

            return iBarCount;
        }

        public int GetNumBeatsInSong()
        {
            // Same walk as GetNumBarsInSong, but it counts beats, and the final segment runs only
            // to oTimeSong, the last point's tick, so notes sounding past that point are not
            // counted.
            int iStoreIter;
            int iBeatCount = 0;
            int iCurrNumerator, iCurrDenominator, iNextStoreBar;
            int iCurrStoreBars = 0;
            MidiTime oTickTime = new MidiTime();

            iStoreIter = 0;
            iCurrNumerator = oTimeAndKeySigs[iStoreIter].GetNumerator();
            iCurrDenominator = oTimeAndKeySigs[iStoreIter].GetDenominator();
            ++iStoreIter;

            //For every time & key change (beside 1st)
            for (; iStoreIter < oTimeAndKeySigs.Count; ++iStoreIter)
            {
                //Find out how long last store was
                iNextStoreBar = oTimeAndKeySigs[iStoreIter].GetAtBar();
                iBeatCount += UtilFunc.barsiTObeatsi(iNextStoreBar - iCurrStoreBars,
                    iCurrNumerator);
                oTickTime += UtilFunc.barsiTOticks(iNextStoreBar - iCurrStoreBars,
                    iTicksPerQuarter,
                    iCurrNumerator,
                    iCurrDenominator);
                iCurrStoreBars = iNextStoreBar;

                //Go onto next time & key signature
                iCurrNumerator = oTimeAndKeySigs[iStoreIter].GetNumerator();
                iCurrDenominator = oTimeAndKeySigs[iStoreIter].GetDenominator();
            }

            //Count the current ending store.
            --iStoreIter;
            iBeatCount += UtilFunc.ticksDIVticksperbeatl(oTimeSong.ticks - oTickTime.ticks,
                UtilFunc.ticksperqiTOticksperbeatl(iTicksPerQuarter,
                                oTimeAndKeySigs[iStoreIter].GetDenominator()));

            return iBeatCount;
        }

        public int GetNumBeatsToBar(int lToBar)
        {
            // Counts beats from bar 0 to the start of lToBar, converting each segment's bars with
            // its numerator through barsiTObeatsi until reaching the segment that contains lToBar.
            // With 4/4 at bar 0 and 3/4 at bar 2, bar 5 gives two bars at numerator 4 plus three
            // bars at numerator 3. A target on a signature's own bar is finished in the earlier
            // segment. After the loop, iNextStoreBar holds the last signature's bar, or 0 when
            // there is only one signature, and the final segment starts there.
            int iStoreIter;
            int iBeatCount = 0;
            int iCurrNumerator, iNextStoreBar = 0;
            int iCurrStoreBars = 0;

            iStoreIter = 0;
            iCurrNumerator = oTimeAndKeySigs[iStoreIter].GetNumerator();
            ++iStoreIter;

            //For every time & key change (beside 1st)
            for (; iStoreIter < oTimeAndKeySigs.Count; ++iStoreIter)
            {
                //Find out how long last store was
                iNextStoreBar = oTimeAndKeySigs[iStoreIter].GetAtBar();

                if (lToBar <= iNextStoreBar)
                {
                    iBeatCount += UtilFunc.barsiTObeatsi(lToBar - iCurrStoreBars,
                        iCurrNumerator);
                    return (iBeatCount);
                }

                iBeatCount += UtilFunc.barsiTObeatsi(iNextStoreBar - iCurrStoreBars,
                    iCurrNumerator);
                iCurrStoreBars = iNextStoreBar;

                //Go onto next time & key signature
                iCurrNumerator = oTimeAndKeySigs[iStoreIter].GetNumerator();
            }

            //Count the current ending store.
            iBeatCount += UtilFunc.barsiTObeatsi(lToBar - iNextStoreBar,
                iCurrNumerator);

            return iBeatCount;
        }

        public void BeatsToBarAndBeats(int lInputBeats,
            ref int lBars,
            ref int iBeats)
        {
            // Reverse of GetNumBeatsToBar. It subtracts each segment's beats from lInputBeats
            // until the remainder fits one segment, then splits the remainder by that segment's
            // numerator. Six beats in an opening 4/4 segment give 1 bar and 2 beats. A remainder
            // equal to a whole segment's beat count stays in that segment.
            lBars = 0;
            iBeats = 0;

            int iStoreIter;
            int iCurrNumerator;

            iStoreIter = 0;
            iCurrNumerator = oTimeAndKeySigs[iStoreIter].GetNumerator();
            ++iStoreIter;

            //For every time & key change (beside 1st)
            for (; iStoreIter < oTimeAndKeySigs.Count; ++iStoreIter)
            {
                // A segment's length in bars is the gap between this signature's bar and the
                // previous one's.
                int iStoreBars = oTimeAndKeySigs[iStoreIter].GetAtBar() - oTimeAndKeySigs[iStoreIter - 1].GetAtBar();
                int iNextStoreBeats = UtilFunc.barsiTObeatsi(iStoreBars,
                    iCurrNumerator);

                if (lInputBeats <= iNextStoreBeats)
                {
                    lBars += lInputBeats / iCurrNumerator;
                    iBeats = lInputBeats % iCurrNumerator;
                    return;
                }

                lBars += iStoreBars;
                lInputBeats -= iNextStoreBeats;
                iCurrNumerator = oTimeAndKeySigs[iStoreIter].GetNumerator();
            }

            //Do the last storage part
            lBars += lInputBeats / iCurrNumerator;
            iBeats = lInputBeats % iCurrNumerator;
        }

        //default represents a key signature of C meaning zero flats and zero sharps
        //and a 4/4 time signature for 1 bar.
        public bool HasDefaultKeySig()
        {
            // True only when exactly one signature exists and it matches the one the constructor
            // adds; its bar is not checked.
            return(oTimeAndKeySigs.Count == 1 &&
                oTimeAndKeySigs[0].eFlats == TimeAndKeySignature.Flats.KEY_C && //no flats
                oTimeAndKeySigs[0].eMajorMinor == TimeAndKeySignature.MajorMinor.MAJOR &&//major
                oTimeAndKeySigs[0].iDenominator == 4 &&
                oTimeAndKeySigs[0].iNumerator == 4);

        }

        //***********************************************************
        //Time and Key Signatures
        //***********************************************************
        public void FirstTimeAndKeySig(out TimeAndKeySignature pTimeAndKeySig)
        {
            // FirstTimeAndKeySig and NextTimeAndKeySig walk the list through the shared cursor;
            // past the end, NextTimeAndKeySig gives null and false.
            iTimeKeyIter = 0;
            pTimeAndKeySig = oTimeAndKeySigs[iTimeKeyIter];
        }

        public bool NextTimeAndKeySig(out TimeAndKeySignature pTimeAndKeySig)
        {
            iTimeKeyIter++;

            if (iTimeKeyIter < oTimeAndKeySigs.Count)
            {
                pTimeAndKeySig = oTimeAndKeySigs[iTimeKeyIter];
                return true;
            }
            else
            {
                pTimeAndKeySig = null;
                return false;
            }
        }

        public void GetTimeKeyAtBars(int lBars, out TimeAndKeySignature pTimeAndKeySig)
        {
            // Returns the last signature whose bar is at or before lBars and leaves iTimeKeyIter
            // on it. The search starts at index 1 because index 0 is the fallback whenever the
            // next signature starts later. With signatures at bars 0 and 4, bar 3 gives index 0
            // and bar 4 gives index 1.
            iTimeKeyIter = 0;
            iTimeKeyIter++; // there needs to be at least 1 TimekSignature

            //Iterate through till we goover our number of bars
            while (iTimeKeyIter < oTimeAndKeySigs.Count)
            {
                if(oTimeAndKeySigs[iTimeKeyIter].GetAtBar() > lBars)
                {
                    iTimeKeyIter--;
                    pTimeAndKeySig = oTimeAndKeySigs[iTimeKeyIter];
                    return;
                }
                iTimeKeyIter++;
            }

            iTimeKeyIter--; //If it makes it to the end, it's the last one.
            pTimeAndKeySig = oTimeAndKeySigs[iTimeKeyIter];
        }

        public void TimeKeyAt(MidiTime oTickTime, out TimeAndKeySignature pTimeAndKeySig)
        {
            // Finds the bar holding oTickTime, then advances the cursor past every signature
            // starting at or before that bar and steps back one, leaving it on the signature in
            // force. It also stores in oNextTimeKeyChangeAt the tick where the following signature
            // begins, or int.MaxValue. With signatures at bars 0 and 4 and a tick in bar 2, it
            // returns index 0 and sets the change tick to the tick of bar 4. Call it before a run
            // of NextTimeKeyAt calls.
            int lAtBar = 0;
            int iAtBeat = 0;
            int iAtTick = 0;
            MidiTime poRemainderTick = new MidiTime();

            TicksToBarTime(oTickTime, ref lAtBar, ref iAtBeat, ref iAtTick, ref poRemainderTick);

            int lBarNum = 0;

            iTimeKeyIter = 0;
            while (lBarNum <= lAtBar)
            {
                iTimeKeyIter++;
                if (iTimeKeyIter < oTimeAndKeySigs.Count)
                {
                    lBarNum = oTimeAndKeySigs[iTimeKeyIter].GetAtBar();
                }
                else
                {//no more key changes
                    oNextTimeKeyChangeAt = int.MaxValue;
                    break;
                }
            }

            if (iTimeKeyIter != 0)
            {
                iTimeKeyIter--;
            }

            // The cursor moves one ahead only to read the next signature's bar and moves back at
            // the end. BarTimeToTicks uses its own index, so the shared cursor survives that call.
            iTimeKeyIter += 1;
            if (iTimeKeyIter < oTimeAndKeySigs.Count)
            {
                lBarNum = oTimeAndKeySigs[iTimeKeyIter].GetAtBar();
                BarTimeToTicks(lBarNum, 0, 0, ref oNextTimeKeyChangeAt);
            }
            else
            {//no more key changes
                oNextTimeKeyChangeAt = int.MaxValue;
            }

            iTimeKeyIter -= 1;
            pTimeAndKeySig = oTimeAndKeySigs[iTimeKeyIter];
        }

        public void NextTimeKeyAt(MidiTime oTickTime,
            out TimeAndKeySignature pTimeAndKeySig,
            out bool bNewTime)
        {
            // Meant for times that keep rising. While oTickTime is before the stored change tick,
            // it returns the current signature with bNewTime false. Once that tick is reached, it
            // advances one signature, sets bNewTime, and computes the following change tick the
            // same way TimeKeyAt does. It advances one signature per call, so passing several
            // changes at once takes several calls.
            if (oNextTimeKeyChangeAt.ticks == int.MaxValue ||
                oTickTime < oNextTimeKeyChangeAt)
            {
                bNewTime = false;
                pTimeAndKeySig = oTimeAndKeySigs[iTimeKeyIter];
                return;
            }

            bNewTime = true;
            iTimeKeyIter += 1;
            pTimeAndKeySig = oTimeAndKeySigs[iTimeKeyIter];

            int lBarNum;
            iTimeKeyIter += 1;
            if (iTimeKeyIter < oTimeAndKeySigs.Count)
            {
                lBarNum = oTimeAndKeySigs[iTimeKeyIter].GetAtBar();
                BarTimeToTicks(lBarNum, 0, 0, ref oNextTimeKeyChangeAt);
            }
            else
            {//no more key changes
                oNextTimeKeyChangeAt = int.MaxValue;
            }

            iTimeKeyIter -= 1;//move back to original or new pointer
        }

        public void GetTimeKeyInfo(int iIndexPos, out int lAtBar, out byte ucNumerator, out byte ucDenominator,
            out TimeAndKeySignature.Flats eFlats,
            out TimeAndKeySignature.MajorMinor eMajorMinor)
        {
            TimeAndKeySignature pTimeAndKeySig;

            // The numerator and denominator are cast to byte on the way out.
            pTimeAndKeySig = oTimeAndKeySigs[iIndexPos];

            lAtBar = pTimeAndKeySig.GetAtBar();
            ucNumerator = (byte)(pTimeAndKeySig.GetNumerator());
            ucDenominator = (byte)(pTimeAndKeySig.GetDenominator());
            eFlats = pTimeAndKeySig.GetFlats();
            eMajorMinor = pTimeAndKeySig.GetMajorMinor();
        }

        public void SetTimeSig(int lAtBar,
            byte ucNumerator,
            byte ucDenominator)
        {
            // Passes KEY_UNDEFINED, so an existing signature at lAtBar keeps its key and a new one
            // takes the key of the signature before it.
            int ipPos = 0;

            SetTimeAndKeySig(lAtBar,
                ucNumerator,
                ucDenominator,
                TimeAndKeySignature.Flats.KEY_UNDEFINED,
                TimeAndKeySignature.MajorMinor.MAJOR_MINOR_UNDEFINED,
                ref ipPos);
        }

        public void SetKeySig(int lAtBar, TimeAndKeySignature.Flats eFlats, TimeAndKeySignature.MajorMinor eMajorMinor)
        {
            // Passes 255 as numerator and denominator, the marker SetTimeAndKeySig reads as
            // leaving the meter alone. An existing entry keeps its meter, and a new one takes the
            // previous entry's meter.
            int ipPos = 0;

            SetTimeAndKeySig(lAtBar,
                255,
                255,
                eFlats,
                eMajorMinor,
                ref ipPos);
        }

        public void SetTimeAndKeySig(int lAtBar,
            byte ucNumerator, byte ucDenominator,
            TimeAndKeySignature.Flats eFlats,
            TimeAndKeySignature.MajorMinor eMajorMinor,
            ref int ipPos)
        {
            // Keeps the list ordered by bar with one entry per bar. An entry at the same bar is
            // updated only in the parts given: numerator not 255, flats not KEY_UNDEFINED.
            // Otherwise a new entry is inserted before the first later bar, or appended, with the
            // missing parts copied from the entry before it, or C major 4/4 when there is none;
            // ipPos receives its index. With C 4/4 at bar 0 and 3/4 at bar 8, SetKeySig at bar 4
            // inserts index 1 as 4/4 with the given key.
            byte ucPrevNumerator = 4;
            byte ucPrevDenominator = 4;
            TimeAndKeySignature.Flats ePrevFlats = TimeAndKeySignature.Flats.KEY_C;
            TimeAndKeySignature.MajorMinor ePrevMajorMinor = TimeAndKeySignature.MajorMinor.MAJOR;


            for (int iIterator = 0; iIterator < oTimeAndKeySigs.Count; iIterator++)
            {
                if (oTimeAndKeySigs[iIterator].GetAtBar() == lAtBar)
                {
                    // Only the numerator is tested for the marker, and the denominator is written
                    // along with it, so a caller giving a numerator must give a real denominator
                    // too. Likewise, eMajorMinor is written whenever eFlats is set.
                    if (ucNumerator != 255)
                    {
                        oTimeAndKeySigs[iIterator].SetNumerator(ucNumerator);
                        oTimeAndKeySigs[iIterator].SetDenominator(ucDenominator);
                    }
                    if (eFlats != TimeAndKeySignature.Flats.KEY_UNDEFINED)
                    {
                        oTimeAndKeySigs[iIterator].SetFlats(eFlats);
                        oTimeAndKeySigs[iIterator].SetMajorMinor(eMajorMinor);
                    }

                    ipPos = iIterator;
                    return;
                }
                else if (oTimeAndKeySigs[iIterator].GetAtBar() > lAtBar)
                {
                    if (ucNumerator == 255)
                    {
                        ucNumerator = ucPrevNumerator;
                        ucDenominator = ucPrevDenominator;
                    }
                    if (eFlats == TimeAndKeySignature.Flats.KEY_UNDEFINED)
                    {
                        eFlats = ePrevFlats;
                        eMajorMinor = ePrevMajorMinor;
                    }

                    oTimeAndKeySigs.Insert(iIterator,
                        new TimeAndKeySignature(lAtBar,
                        eFlats,
                        eMajorMinor,
                        ucNumerator,
                        ucDenominator));
                    ipPos = iIterator;
                    return;
                }

                //hold these for browsing
                ucPrevNumerator = (byte)(oTimeAndKeySigs[iIterator].GetNumerator());
                // When the scan reaches the insertion point, these hold the values of the last
                // entry before lAtBar.
                ucPrevDenominator = (byte)(oTimeAndKeySigs[iIterator].GetDenominator());

                ePrevFlats = oTimeAndKeySigs[iIterator].GetFlats();
                ePrevMajorMinor = oTimeAndKeySigs[iIterator].GetMajorMinor();
            }

            //the point goes at the end of the list of time and key signature
            if (ucNumerator == 255)
            {
                ucNumerator = ucPrevNumerator;
                ucDenominator = ucPrevDenominator;
            }
            if (eFlats == TimeAndKeySignature.Flats.KEY_UNDEFINED)
            {
                eFlats = ePrevFlats;
                eMajorMinor = ePrevMajorMinor;
            }

            oTimeAndKeySigs.Add(new TimeAndKeySignature(lAtBar,
                        eFlats,
                        eMajorMinor,
                        ucNumerator,
                        ucDenominator));
            ipPos = (oTimeAndKeySigs.Count - 1);
        }

        //find time sig that was changed
        public void DeleteTimeKey(int iIndexPos)
        {
            // Removes by index without touching the signature cursor. Index 0 must stay occupied,
            // because the conversions read it unconditionally.
            oTimeAndKeySigs.RemoveAt(iIndexPos);
            return;
        }

        //returns how long the song is
        public MidiTime GetSongLength()
        {   //only functions because iTimeSong serves as our running length!
            // Equals the tick of the last time point, since oTimeSong is kept as the sum of all
            // deltas; notes sounding past that point are not included.
            return (oTimeSong);
        }

        //for the record, this function is ridiculously designed.
        public MidiTime GetSongLengthWithLastNote()
        {
            // Adds whatever GetLongestMessage gives for the last point to oTimeSong. With no
            // points, it returns oTimeSong alone.
            LinkedListNode<SongTimePoint> pSongPointIter;
            MidiTime oLastMsgTime = new MidiTime();

            pSongPointIter = oTimePoints.Last;
            if (pSongPointIter != null)
            {
                oLastMsgTime = pSongPointIter.Value.GetLongestMessage();
                return (oTimeSong + oLastMsgTime);
            }
            
            return (oTimeSong);
        }

        public ushort NumActiveTracks()
        { //actually returns the amount of tracks, not the last active track
            return (ushort)(oTracks.Count);
        }

        public void PutTrack(byte ucDefaultChannel, Instrument oDefaultInstrument)
        {
            // The new track's index is the track count before the call.
            Track pTrack = new Track();
            pTrack.SetDefaultChannel(ucDefaultChannel);
            pTrack.SetDefaultInstrument(oDefaultInstrument);
            oTracks.Add(pTrack);
        }

        public bool TrackHasOnlyCuePoints(ushort uTrack)
        {
            // Scans every message of every point. Any message on uTrack that is not a cue-point
            // text message returns false at once, and a true result needs at least one cue point,
            // so a track with no messages gives false.
            LinkedListNode<SongTimePoint> pSongPointIter;
            SongMsgIter oSongMsgIter = new SongMsgIter();
            bool bFoundCuePoint;

            bFoundCuePoint = false;
            pSongPointIter = oTimePoints.First;
            while (pSongPointIter != null)
            {
                oSongMsgIter.ChangeTimePoint(pSongPointIter.Value);
                oSongMsgIter.ToTop();

                while (oSongMsgIter.NotEnd())
                {
                    if (oSongMsgIter.MsgX().GetTrack() == uTrack)
                    {
                        if (oSongMsgIter.MsgX().GetMIDIType() !=
                            MidiMsg.MidiMsgType.MIDIMSG_TEXT)
                        {
                            return false;
                        }

                        if (((MidiMsgText)(oSongMsgIter.MsgX())).
                            GetTextType() != MidiMsgText.TextType.TT_CUE_POINT)
                        {
                            return false;
                        }

                        bFoundCuePoint = true;
                    }
                    oSongMsgIter.Next();
                }

                pSongPointIter = (pSongPointIter == null) ? null : pSongPointIter.Next;
            }
            return bFoundCuePoint;
        }

        public void DeleteTrack(ushort uTrackToDelete)
        {
            // Removes every message of uTrack and renumbers messages on higher tracks down by one,
            // to match the shortened oTracks. A point left empty is removed and its delta is added
            // to the next point's, so later absolute times stay the same: deltas of 100 then 50
            // with the first point emptied leave one point with delta 150. oTimeSong is then
            // rebuilt as the sum of the remaining deltas.
            LinkedListNode<SongTimePoint> pSongPointIter;
            SongMsgIter oSongMsgIter = new SongMsgIter();
            MidiTime oTotalDT;

            pSongPointIter = oTimePoints.First;
            while (pSongPointIter != null)
            {
                oSongMsgIter.ChangeTimePoint(pSongPointIter.Value);
                oSongMsgIter.ToTop();
                while (oSongMsgIter.NotEnd())
                {
                    if (oSongMsgIter.MsgX().GetTrack() == uTrackToDelete)
                    {
                        oSongMsgIter.DeleteCurrentMsg();
                    }
                    else if (oSongMsgIter.MsgX().GetTrack() > uTrackToDelete)
                    {
                        oSongMsgIter.MsgX().SetTrack((ushort)(oSongMsgIter.MsgX().GetTrack() - 1));
                    }
                    oSongMsgIter.Next();
                }

                // Asked of the message iterator after the deletions, so it reports whether the
                // current point has any messages left.
                if (oSongMsgIter.IsEmpty())
                {
                    //Change delta times
                    LinkedListNode<SongTimePoint> pCheckPoint = pSongPointIter.Next;
                    oTotalDT = pSongPointIter.Value.GetDeltaTime();
                    oTimePoints.Remove(pSongPointIter);
                    pSongPointIter = pCheckPoint;
                    // The step back to Previous makes the Next at the bottom of the loop land on
                    // the merged point so it gets examined. When the merged point is now first,
                    // there is nothing to step back to, so continue re-examines it directly. When
                    // no next point exists, the removed point was the last and the loop ends.
                    if(pSongPointIter != null)
                    {
                        pSongPointIter.Value.SetDeltaTime(pSongPointIter.Value.GetDeltaTime().ticks + oTotalDT.ticks);
                        if (pSongPointIter != oTimePoints.First)
                        {
                            pSongPointIter = pSongPointIter.Previous;
                        }
                        else
                        {
                            continue;
                        }
                    }
                }

                pSongPointIter = (pSongPointIter == null) ? null : pSongPointIter.Next;
            }
            oTracks.RemoveAt(uTrackToDelete);

            /******Redo Track Length*******/
            MidiTime oNewLength = new MidiTime(0);
            // Rebuilt from scratch because removing a trailing empty point drops its delta from
            // the song's end.
            pSongPointIter = oTimePoints.First;
            while (pSongPointIter != null)
            {
                oNewLength.ticks = oNewLength.ticks + pSongPointIter.Value.GetDeltaTime().ticks;
                pSongPointIter = pSongPointIter.Next;
            }
            oTimeSong = oNewLength;
        }

        public void NotifyTrackActivity(ushort uTrack, byte ucOnChannel, Instrument oWithInstrument)
        {
            Track pTrack;
            var oInvalidInstrument = new Instrument(-1, 255);
            

            // Tracks missing below uTrack are added with unset defaults. For the index one past
            // the last track it appends a track and fills its defaults. 255 marks an unset
            // default. A different channel sets the default back to 255, and a different valid
            // instrument sets oInvalidInstrument.
            while (uTrack > oTracks.Count)
                oTracks.Add(new Track());
            // For an index already inside oTracks nothing changes, because after the padding above
            // this branch is taken only for the index one past the end.
            if (uTrack == oTracks.Count)
            {
                pTrack = new Track();
                oTracks.Add(pTrack);

                //Track default channel stuff
                if (oTracks[uTrack].GetDefaultChannel() == 255)
                {
                    //The track is being started now
                    oTracks[uTrack].SetDefaultChannel(ucOnChannel);
                }
                else
                {
                    if (oTracks[uTrack].GetDefaultChannel() != ucOnChannel)
                    {
                        oTracks[uTrack].SetDefaultChannel(255);
                    }
                }

                //Track default instrument stuff
                if (oTracks[uTrack].GetDefaultInstrument().instrument == 255)
                {
                    //The track is being started now
                    oTracks[uTrack].SetDefaultInstrument(oWithInstrument);
                }
                else
                {
                    //change instrument to inavlid only if a valid instrument doesn't equal another
                    //one
                    if ((oTracks[uTrack].GetDefaultInstrument() != oWithInstrument) && ((byte)oWithInstrument != 255))
                    {
                        oTracks[uTrack].SetDefaultInstrument(oInvalidInstrument);
                    }
                }
            }
        }

        public void GetTrackDefaults(int iTrack, ref byte ucChannel, ref Instrument oInstrument)
        {
            // For the index one past the last track, it reports the unset markers: channel 255,
            // and instrument 255 with bank -1 set on oInstrument. Otherwise it hands back the
            // track's stored defaults.
            if (iTrack == oTracks.Count)//the track being created right now
            {
                ucChannel = 255;
                oInstrument.SetInstrument(255);
                oInstrument.SetBank(-1);
                return;
            }
            ucChannel = oTracks[iTrack].GetDefaultChannel();
            oInstrument = oTracks[iTrack].GetDefaultInstrument();
        }

        public void SetTrackDefaults(int uTrack, byte ucChannel, Instrument oInstrument)
        {
            // Stores the given defaults, skipping any at 255, then rewrites every message on the
            // track. All non-text messages get the channel, and note messages also get the
            // instrument and bank. Channel 3 with instrument 255, for example, changes channels
            // only.
            if (ucChannel != 255)
            {
                oTracks[uTrack].SetDefaultChannel(ucChannel);
            }
            if (oInstrument.instrument != 255)
            {
                oTracks[uTrack].SetDefaultInstrument(oInstrument);
            }

            LinkedListNode<SongTimePoint> pSongPointIter = null;
            SongTimePoint pSongPoint;
            MidiMsg pMidiMsg;
            int iMessageIter;
            MidiMsgNote pNote;

            pSongPointIter = oTimePoints.First;//The very first song point
            while (pSongPointIter != null && pSongPointIter.Value != null)//for all song points
            {
                pSongPoint = pSongPointIter.Value;
                for (iMessageIter = 0; iMessageIter < pSongPoint.GetNumMessages(); iMessageIter++)//for all message points
                {
                    pMidiMsg = pSongPoint.GetMessage(iMessageIter);
                    if (pMidiMsg.GetTrack() == uTrack)
                    {
                        if ((ucChannel != 255) && (pMidiMsg.GetMIDIType() != MidiMsg.MidiMsgType.MIDIMSG_TEXT))
                        {
                            pMidiMsg.SetChannel(ucChannel);
                        }
                        if ((oInstrument.instrument != 255) && (pMidiMsg.GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE))
                        {
                            pNote = (MidiMsgNote)pMidiMsg;
                            pNote.ChangeInstrument(oInstrument.instrument);
                            pNote.ChangeBankSelect(oInstrument.GetBank());
                        }
                    }
                }
                pSongPointIter = pSongPointIter.Next;
            }
        }

        public void SetInstrumentDefault(int iTrack, Instrument oInstrument)
        {
            // The first instrument becomes the default; a different one later replaces it with new
            // Instrument(-1, 0). A message without an instrument (255) leaves it.
            if (oTracks[iTrack].GetDefaultInstrument().instrument == 255)//default option
            {
                oTracks[iTrack].SetDefaultInstrument(oInstrument);
            }
            else if (oTracks[iTrack].GetDefaultInstrument() != oInstrument && oInstrument.instrument != 255)
            {
                oTracks[iTrack].SetDefaultInstrument(new Instrument(-1, 0));
            }
        }

        public byte GetNextAvailableChannel()
        {
            // Returns the lowest channel from 0 to 15 that no track has as its default, ignoring
            // tracks whose default is 255. When all 16 are taken it returns 0, the same result as
            // when channel 0 is free.
            byte ucChannel = 0;
            Instrument oInstrument = new Instrument();
            bool[] baChannelTaken = new bool[NUM_TOTAL_CHANNELS];

            for (int i = 0; i < oTracks.Count; ++i)
            {
                GetTrackDefaults(i, ref ucChannel, ref oInstrument);
                if (ucChannel < NUM_TOTAL_CHANNELS)
                    baChannelTaken[ucChannel] = true;
            }

            //return first avaliable channel
            for(ucChannel = 0; ucChannel < NUM_TOTAL_CHANNELS; ++ucChannel)
            {
                if (!baChannelTaken[ucChannel])
                    return ucChannel;
            }

            return 0;
        }

        public ViewOptions GetTrackViewOptions(int iTrack)
        {
            return(oTracks[iTrack].oViewOptions);
        }

        public void SetTrackViewOptions(int iTrack, ViewOptions oOptions)
        {
            oTracks[iTrack].oViewOptions = oOptions;
        }

        public void SetAllTrackViewOptions(ViewOptions o)
        {
            // Each track takes only the values flagged as changed in o. The flags on o are cleared
            // once every track has them.
            for (int iIter = 0; iIter < oTracks.Count; iIter++)
            {
                oTracks[iIter].oViewOptions.SetChangedValues(ref o);
            }
            o.ResetChangedFlags();
        }

        public bool IsOneChannelInstrumentPerTrack()
        {
            return(true);
        }

        public void PutMessage(MidiTime oAtTime, MidiMsg pMsg)
        {
            // Adds pMsg at absolute tick oAtTime using the insertion cursor. Past the song's end,
            // or with no points, a new last point gets a delta of oAtTime minus the old end, and
            // oTimeSong moves to oAtTime. Otherwise the cursor walks forward: a point at the same
            // time takes the message, and a time before the cursor's point gets a new point in
            // front of it with the delta split. With points at 0 and 100 and the cursor on 100, a
            // put at 60 makes a point with delta 60 and leaves 40 on the point at 100.
            if (pPutIter == null)
            {
                pPutIter = oTimePoints.First;
            }

            if (oTimeSong < oAtTime ||
                pPutIter == null)
            {
                oLastPutIterTime = new MidiTime(oTimeSong.ticks);
                oTimeSong = new MidiTime(oAtTime.ticks);
                SongTimePoint pSongPoint = new SongTimePoint(oAtTime.ticks -
                    oLastPutIterTime.ticks);
                oTimePoints.AddLast(pSongPoint);
                pSongPoint.AddMessage(pMsg);
                pPutIter = oTimePoints.Last;
                oPutTime = new MidiTime(oTimeSong.ticks);
            }
            else
            {
                // Invariant of the walk: oPutTime is the tick of pPutIter and oLastPutIterTime
                // that of the point before it. A new point's delta is measured from the latter.
                while (pPutIter != null)
                {
                    if (oAtTime < oPutTime)
                    {
                        MidiTime oDt = new MidiTime();
                        oDt.ticks = oAtTime.ticks - oLastPutIterTime.ticks;
                        // Shrinking the following point's delta by the new point's delta keeps
                        // every later absolute time unchanged.
                        pPutIter.Value.SetDeltaTime(pPutIter.Value.GetDeltaTime().ticks - oDt.ticks);
                        SongTimePoint pSongPoint = new SongTimePoint(oDt);
                        pPutIter = oTimePoints.AddBefore(pPutIter, pSongPoint);
                        pSongPoint.AddMessage(pMsg);
                        oPutTime = new MidiTime(oAtTime.ticks);
                        break;
                    }
                    else if (oAtTime == oPutTime)
                    {
                        pPutIter.Value.AddMessage(pMsg);
                        break;
                    }
                    else
                    {
                        oLastPutIterTime = new MidiTime(oPutTime.ticks);
                        pPutIter = pPutIter.Next;
                        if (pPutIter != null)
                        {
                            oPutTime.ticks += pPutIter.Value.GetDeltaTime().ticks;
                        }
                    }
                }
            }
        }

        public void PutToTop()
        {
            // The first point's absolute tick equals its own delta, and nothing comes before it,
            // so oLastPutIterTime is 0. This is the reset that lets PutMessage insert at any time
            // again.
            pPutIter = oTimePoints.First;
            if (pPutIter != null)
            {
                oPutTime = pPutIter.Value.GetDeltaTime().ticks;
            }
            else
            {
                oPutTime = 0;
            }
            oLastPutIterTime = 0;
            return;
        }

        public int GetNumTrackZeroMessages()
        {
            return (oTrackZeroMessages.Count);
        }

        public MidiMsg GetTrackZeroMessage(int iIndex)
        {
            return (oTrackZeroMessages[iIndex]);
        }

        Instrument GetFirstInstrumentUsed()
        {
            return (new Instrument());
        }

        byte GetMostUsedChannel()
        {
            return (0);
        }

        void LimitInstrument()
        {
        }

        public int GetClosestTrack(byte paramChannel, byte paramInstrument)
        {
            byte  uChannel;
            byte  uInstIter;
            ushort  uTrackIter;
            uint  uInstrNum;
            ushort  uAttemptedTrack;
            byte  ucTempChannel=0;
            Instrument oTempInstrument=new Instrument();

            // Channel 255 returns track 0. The table is built once per refresh in three passes,
            // and their order sets priority. First, tracks with both a default channel and a
            // default instrument claim their own cell, with a later such track overwriting an
            // earlier one. Next, tracks with only an instrument fill that instrument's still-empty
            // cells on every channel. Last, tracks with only a channel fill that channel's
            // still-empty cells for every instrument.
            if (paramChannel == 255)
                return 0;

            if (!bICtoTrackMappingInit)
            {
                bICtoTrackMappingInit = true;

                for (uInstrNum = 0; uInstrNum < NUM_TOTAL_INSTRUMENTS; uInstrNum++)
                {
                    for (uChannel = 0; uChannel < NUM_TOTAL_CHANNELS; uChannel++)
                    {
                        // 0xFFFF marks a cell that has no track.
                        uaaInstrumentChannelToTrackMapping[uInstrNum * NUM_TOTAL_CHANNELS + uChannel] = 0xFFFF;
                    }
                }
                for (uTrackIter = 0; uTrackIter < NumActiveTracks(); uTrackIter++)
                {
                    GetTrackDefaults(uTrackIter, ref ucTempChannel, ref oTempInstrument);
                    if (ucTempChannel != 255 && oTempInstrument.instrument != 255)
                    {
                        uInstrNum = oTempInstrument.instrument;
                        uaaInstrumentChannelToTrackMapping[uInstrNum * NUM_TOTAL_CHANNELS + ucTempChannel] = uTrackIter;
                    }
                }
                for (uTrackIter = 0; uTrackIter < NumActiveTracks(); uTrackIter++)
                {
                    GetTrackDefaults(uTrackIter, ref ucTempChannel, ref oTempInstrument);
                    if (oTempInstrument.instrument != 255 && ucTempChannel == 255)
                    {
                        uInstrNum = oTempInstrument.instrument;
                        for (uChannel = 0; uChannel < NUM_TOTAL_CHANNELS; uChannel++)
                        {
                            if (uaaInstrumentChannelToTrackMapping[uInstrNum * NUM_TOTAL_CHANNELS + uChannel] == 0xFFFF)
                            {
                                uaaInstrumentChannelToTrackMapping[uInstrNum * NUM_TOTAL_CHANNELS + uChannel] = uTrackIter;
                            }
                        }
                    }
                }
                for (uTrackIter = 0; uTrackIter < NumActiveTracks(); uTrackIter++)
                {
                    GetTrackDefaults(uTrackIter, ref ucTempChannel, ref oTempInstrument);
                    if (ucTempChannel != 255 && oTempInstrument.instrument == 255)
                    {
                        uChannel = ucTempChannel;
                        for (uInstrNum = 0; uInstrNum < NUM_TOTAL_INSTRUMENTS; uInstrNum++)
                        {
                            if (uaaInstrumentChannelToTrackMapping[uInstrNum * NUM_TOTAL_CHANNELS + uChannel] == 0xFFFF)
                            {
                                uaaInstrumentChannelToTrackMapping[uInstrNum * NUM_TOTAL_CHANNELS + uChannel] = uTrackIter;
                            }
                        }
                    }
                }
            }

            uAttemptedTrack = 0xFFFF;
            // With instrument 255, the first instrument row from 0 upward that has a track on the
            // channel is taken. Otherwise the single cell is read; instrument 2 on channel 9, for
            // example, is cell 2 * 16 + 9 = 41.
            if (paramInstrument == 255)
            {
                for (uInstIter = 0; uInstIter < NUM_TOTAL_INSTRUMENTS; uInstIter++)
                {
                    if (uaaInstrumentChannelToTrackMapping[uInstIter * NUM_TOTAL_CHANNELS + paramChannel] != 0xFFFF)
                    {
                        uAttemptedTrack = uaaInstrumentChannelToTrackMapping[uInstIter * NUM_TOTAL_CHANNELS + paramChannel];
                        break;
                    }
                }
            }
            else
            {
                uAttemptedTrack = uaaInstrumentChannelToTrackMapping[paramInstrument * NUM_TOTAL_CHANNELS + paramChannel];
            }

            // No track matched, so instrument 255 becomes 0. A blank song reuses track 0, which
            // must already exist in oTracks, and sets its defaults; otherwise NotifyTrackActivity
            // appends a new track at index oTracks.Count. The result is written into the table so
            // the same pair finds it next time without a rebuild.
            if (uAttemptedTrack == 0xFFFF)//no track found
            {
                if (paramInstrument == 255)
                {
                    paramInstrument = 0;
                }

                Instrument oDefaultInstrument = new Instrument(paramInstrument);

                if (IsEmpty())
                {
                    //this song is completely blank
                    uAttemptedTrack = 0;
                    oTracks[uAttemptedTrack].SetDefaultChannel(paramChannel);
                    oTracks[uAttemptedTrack].SetDefaultInstrument(oDefaultInstrument);
                }
                else
                {
                    uAttemptedTrack = (ushort)(oTracks.Count);
                    //a new track needs to be created
                    NotifyTrackActivity(uAttemptedTrack, paramChannel, oDefaultInstrument);
                }

                uaaInstrumentChannelToTrackMapping[paramInstrument * NUM_TOTAL_CHANNELS + paramChannel] = uAttemptedTrack;
            }
            return uAttemptedTrack;
        }

        public bool IsEmpty()
        {
            // True with no points, or with a single point holding no messages. A song with several
            // points counts as not empty even if none of them holds a message.
            return((oTimePoints.Count == 0)
                   || (oTimePoints.Count == 1
                        && oTimePoints.First.Value.GetNumMessages() == 0));
        }

        public void RefreshClosestTrackInfo()
        {
            // The table reflects track defaults only as they were at its last build, so this makes
            // the next GetClosestTrack rebuild it.
            bICtoTrackMappingInit = false;
            System.Array.Clear(uaaInstrumentChannelToTrackMapping, 0, uaaInstrumentChannelToTrackMapping.Length);
        }

        public int GetLowestNoteDuration(bool useChannel10)
        {
            LinkedListNode<SongTimePoint> pSongPointIter = null;
            SongTimePoint pSongPoint;
            // Starts from four quarters' worth of ticks, 1536 at 384 per quarter, and that value
            // is returned when no note is shorter or there are no notes. Channel 9, the zero-based
            // drum channel that MIDI numbers as channel 10, is skipped unless useChannel10 is
            // true.
            int iTempDur, iLowestRes_SoFar = GetTicksPerQuarter() * 4;
            int iMessageIter;
            MidiMsg pMidiMsg;
            MidiMsgNote pNote;

            pSongPointIter = oTimePoints.First;//start from top of song
            while (pSongPointIter != null && pSongPointIter.Value != null)//for all song points
            {
                pSongPoint = pSongPointIter.Value;
                for (iMessageIter = 0; iMessageIter < pSongPoint.GetNumMessages(); iMessageIter++)//for all message points
                {
                    pMidiMsg = pSongPoint.GetMessage(iMessageIter);

                    if (pMidiMsg.GetMIDIType() == MidiMsg.MidiMsgType.MIDIMSG_NOTE)
                    {
                        pNote = (MidiMsgNote)pMidiMsg;

                        if (useChannel10 || pNote.GetChannel() != 9)
                        {
                            iLowestRes_SoFar = Math.Min(pNote.oDuration.ticks, iLowestRes_SoFar);
                        }
                    }
                }
                pSongPointIter = pSongPointIter.Next;
            }

            return iLowestRes_SoFar;
        }

        public void InsertTemposAndTimeKeySigsFromSong(Song pOtherSong, MidiTime oAtTime)
        {
            // The other song's tempos go in at oAtTime plus their own tick, and its time and key
            // signatures at the bar holding oAtTime plus their own bar.
            int iIndex = 0;
            // SetTempo is called without bChangeExistingTempo, so a tempo landing on a tick that
            // already has one replaces that tempo.
            for (int i = 0; i < pOtherSong.oTempos.Count; i++)
            {
                SetTempo(oAtTime + pOtherSong.oTempos[i].GetAtTime(), pOtherSong.oTempos[i].GetTempo(), false, ref iIndex);
            }

            int lAtBar = 0;
            int iBeat = 0;
            int iTick = 0;
            MidiTime oTicksIntoBar = new MidiTime();
            // lAtBar is computed once, before any signature is added. TicksToBarTime depends only
            // on signatures, so the tempos added above do not affect it, and the signatures added
            // below do not shift one another's target bars.
            TicksToBarTime(oAtTime, ref lAtBar, ref iBeat, ref iTick, ref oTicksIntoBar);
            for (int i = 0; i < pOtherSong.oTimeAndKeySigs.Count; i++)
            {
                TimeAndKeySignature pSig = pOtherSong.oTimeAndKeySigs[i];
                SetTimeAndKeySig(lAtBar + pSig.GetAtBar(), (byte)pSig.GetNumerator(), (byte)pSig.GetDenominator(),
                    pSig.GetFlats(), pSig.GetMajorMinor(), ref iIndex);
            }
        }
    }
}
