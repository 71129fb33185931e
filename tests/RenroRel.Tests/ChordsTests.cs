/*
 * Checks that reading in the chord patterns leaves at least one pattern, and that the first one
 * holds relative notes 0, 4 and 7.
 */
using RenroRel.MSong;
using Xunit;

namespace RenroRel.Tests
{
    public class ChordsTests
    {
        [Fact]
        public void ReadInChords_LoadsShippedPatterns()
        {
            Chords oChords = new Chords();
            oChords.ReadInChords();

            Assert.True(oChords.GetNumChordPatterns() > 0);
            Assert.Equal(new[] { 0, 4, 7 }, oChords.chords[0].relativeNotes);
        }
    }
}
