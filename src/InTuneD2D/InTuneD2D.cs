using System;
using System.Collections.Generic;
using JalreLin;
using RenroRel.GenericDraw;
using WaveToNoteOptions;
using WaveToNoteResult;

namespace InTuneD2D
{
    /// <summary>
    /// The live pitch display of the voice-to-note window: one horizontal line per note of the
    /// shown range, the detected pitches as a trace scrolling from right to left, and a volume
    /// bar. Pitches are MIDI numbers, 60 being middle C.
    /// </summary>
    public class InTuneD2D
    {
        public delegate void SelectStringFunc(int iString);
        public delegate void ChangePitchRangeFunc(int lowMIDIPitch, int highMIDIPitch, int targetPitch);

        /// <summary>
        /// The trace moves this many pixels per second of sound, so a 722 pixel graph shows about
        /// 7 seconds.
        /// </summary>
        private const double PixelsPerSecond = 100.0;

        private static readonly string[] saNoteNames = { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };

        /// <summary>
        /// Width of the selected note's line.
        /// </summary>
        public float stringLineWidth = 2.0f;
        public float traceLineWidth = 1.0f;
        /// <summary>
        /// Width of the other note lines.
        /// </summary>
        public float graphHorizontalLineWidth = 1.0f;
        public int lowNoteDisplayed = 48;
        public int highNoteDisplayed = 72;

        private SelectStringFunc selectString;
        private ChangePitchRangeFunc changePitchRange;
        private WaveToNotesOptions options = null;
        // Where the graph was last drawn, for HandleClick.
        private DrawRect lastGraphRect = new DrawRect(0, 0, 0, 0);

        public InTuneD2D(SelectStringFunc selectStringFunc, ChangePitchRangeFunc changePitchRangeFunc)
        {
            selectString = selectStringFunc;
            changePitchRange = changePitchRangeFunc;
        }

        /// <summary>
        /// The options give the volume threshold marked on the volume bar.
        /// </summary>
        public void SetOptions(WaveToNotesOptions wtnOptions, int lowNote, int highNote)
        {
            options = wtnOptions;
            ChangePitchRange(lowNote, highNote);
        }

        public void ChangePitchRange(int lowNote, int highNote)
        {
            lowNoteDisplayed = lowNote;
            highNoteDisplayed = highNote;
        }

        /// <summary>
        /// A click on the graph selects the note line nearest to it and centres the shown range,
        /// halfRange notes each way, on that note. The last argument is not used.
        /// </summary>
        public void HandleClick(double x, double y, int halfRange, int unused)
        {
            if (!lastGraphRect.Contains((float)x, (float)y))
                return;
            int pitch = (int)Math.Round(YToPitch(lastGraphRect, y));
            selectString(pitch);
            changePitchRange(pitch - halfRange, pitch + halfRange, pitch);
        }

        private double RowHeight(DrawRect graph)
        {
            return graph.Height / (highNoteDisplayed - lowNoteDisplayed + 1);
        }

        // Each note owns a row of equal height, and its line runs through the row's middle.
        private float PitchToY(DrawRect graph, double pitch)
        {
            return (float)(graph.Bottom - (pitch - lowNoteDisplayed + 0.5) * RowHeight(graph));
        }

        private double YToPitch(DrawRect graph, double y)
        {
            return (graph.Bottom - y) / RowHeight(graph) + lowNoteDisplayed - 0.5;
        }

        // A horizontal or vertical line of the given width, drawn as a filled rectangle.
        private static void DrawBar(DeviceDraw dd, float x1, float y1, float x2, float y2, float width, byte r, byte g, byte b)
        {
            dd.DrawFilledRectangle(new DrawRect(Math.Min(x1, x2) - width / 2, Math.Min(y1, y2) - width / 2,
                Math.Abs(x2 - x1) + width, Math.Abs(y2 - y1) + width), r, g, b, 255);
        }

        /// <summary>
        /// Draws the note lines and the trace in graph and the volume (0 to 1) in volumeRect. The
        /// instrument rectangle and the tuning are not used. selString is the selected note,
        /// drawn in its own colour. timeXOffset is the pixel of the recording at the graph's left
        /// edge; currentTimeOffset is set to the offset that shows the newest sound, and when
        /// followLatest is set timeXOffset follows it.
        /// </summary>
        public void Draw(DeviceDraw dd, List<FrequencyAnalysisSegment> segments, double volume,
            DrawRect instrumentRect, DrawRect graph, DrawRect volumeRect, object tuning, int selString,
            ref int timeXOffset, ref int currentTimeOffset, ref bool followLatest, uint samplesPerSec)
        {
            lastGraphRect = graph;
            dd.DrawFilledRectangle(graph, 24, 24, 32, 255);
            dd.SetClippingRegion(graph);

            // Natural notes get brighter lines than sharps. The names go at the left, all of them
            // when the rows are tall enough, else on the Cs only.
            float fRow = (float)RowHeight(graph);
            for (int pitch = lowNoteDisplayed; pitch <= highNoteDisplayed; pitch++)
            {
                float y = PitchToY(graph, pitch);
                string name = saNoteNames[pitch % 12];
                if (pitch == selString)
                    DrawBar(dd, graph.Left, y, graph.Right, y, stringLineWidth, 230, 190, 60);
                else if (name.Length == 1)
                    DrawBar(dd, graph.Left, y, graph.Right, y, graphHorizontalLineWidth, 110, 110, 130);
                else
                    DrawBar(dd, graph.Left, y, graph.Right, y, graphHorizontalLineWidth, 60, 60, 75);
                if (fRow >= 10 || pitch % 12 == 0)
                    dd.DrawText("Arial", Math.Min(fRow, 11), graph.Left + 2, y - Math.Min(fRow, 11), 40, fRow + 2,
                        name + (pitch / 12 - 1), 170, 170, 190);
            }

            if (segments != null && segments.Count > 0)
            {
                double dPixelsPerSample = PixelsPerSecond / samplesPerSec;
                long totalSamples = 0;
                foreach (FrequencyAnalysisSegment segment in segments)
                    totalSamples += segment.uSampledSize;
                currentTimeOffset = Math.Max(0, (int)(totalSamples * dPixelsPerSample) - (int)graph.Width);
                if (followLatest)
                    timeXOffset = currentTimeOffset;

                // Each pitched segment is a step at its pitch, joined to the one before when that
                // is pitched too. Within a quarter of a semitone of a note it is green, else red.
                long atSample = 0;
                float lastY = -1;
                foreach (FrequencyAnalysisSegment segment in segments)
                {
                    float x1 = (float)(graph.Left + atSample * dPixelsPerSample - timeXOffset);
                    atSample += segment.uSampledSize;
                    float x2 = (float)(graph.Left + atSample * dPixelsPerSample - timeXOffset);
                    if (segment.dMIDIPitch <= 0 || x2 < graph.Left || x1 > graph.Right)
                    {
                        lastY = -1;
                        continue;
                    }
                    float y = PitchToY(graph, segment.dMIDIPitch);
                    bool bInTune = Math.Abs(segment.dMIDIPitch - Math.Round(segment.dMIDIPitch)) < 0.25;
                    byte r = (byte)(bInTune ? 60 : 240), g = (byte)(bInTune ? 220 : 80);
                    if (lastY >= 0)
                        DrawBar(dd, x1, lastY, x1, y, traceLineWidth, r, g, 60);
                    DrawBar(dd, x1, y, x2, y, traceLineWidth, r, g, 60);
                    lastY = y;
                }
            }
            dd.UnsetClippingRegion();

            // The bar fills from the bottom; the yellow mark is the volume below which sound is
            // taken as silence, on the same scale as volume.
            dd.DrawFilledRectangle(volumeRect, 24, 24, 32, 255);
            float fFilled = (float)(Math.Min(1.0, volume) * volumeRect.Height);
            dd.DrawFilledRectangle(new DrawRect(volumeRect.Left, volumeRect.Bottom - fFilled, volumeRect.Width, fFilled), 60, 200, 60, 255);
            if (options != null)
            {
                float y = volumeRect.Bottom - (float)Math.Min(1.0, options.uMinimumVolumeLevel / 32768.0) * volumeRect.Height;
                dd.DrawLine(volumeRect.Left, y, volumeRect.Right, y, 230, 190, 60);
            }
            dd.DrawRectangle(volumeRect, 110, 110, 130);
        }
    }
}
