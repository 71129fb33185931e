using System;
using System.Collections.Generic;
using System.IO;

namespace RenroRel.MSong
{
	//
	// One chord pattern: semitone offsets from the basis note, which is offset 0.
	// 99 is a slot where we don't care if a note is there or not.
	//
	public class ChordPattern
	{
		public List<int> relativeNotes = new List<int>();
	}

	//
	// The chord patterns that chord cycling steps through, read from Chords.txt in the program's folder
	//
	public class Chords
	{
		public List<ChordPattern> chords = new List<ChordPattern>();

		// One pattern per line, offsets separated by spaces; lines starting with '#' and blank lines are skipped
		public void ReadInChords()
		{
			string sFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Chords.txt");
			foreach (string sLine in File.ReadAllLines(sFile))
			{
				string sTrimmed = sLine.Trim();
				if (sTrimmed.Length == 0 || sTrimmed[0] == '#')
					continue;
				ChordPattern oPattern = new ChordPattern();
				foreach (string sNum in sTrimmed.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
					oPattern.relativeNotes.Add(int.Parse(sNum));
				chords.Add(oPattern);
			}
		}

		public int GetNumChordPatterns()
		{
			return chords.Count;
		}
	}
}
