/*
 * Holds four integers set when it is constructed and read back through getters; no member changes
 * them afterward, so each instance is a read-only record.
 */
namespace RenroRel.TrackDraw {
    public class MouseMeasure
    {
        int m_iXPos;
        int m_iAtTime;
        int m_iMeasureDuration;
        int m_uMeasureLength;

        /// <summary>
        /// Every field becomes zero, which is also an int field's default value.
        /// </summary>
        public MouseMeasure()
        {
            m_iXPos = 0;
            m_iAtTime = 0;
            m_iMeasureDuration = 0;
            m_uMeasureLength = 0;
        }

        /// <summary>
        /// Arguments are stored exactly as given, with no range or sign check.
        /// </summary>
        public MouseMeasure(int p_iXPos, int p_iAtTime, int p_iMeasureDuration, int p_uMeasureLength) {
            m_iXPos = p_iXPos;
            m_iAtTime = p_iAtTime;
            m_iMeasureDuration = p_iMeasureDuration;
            m_uMeasureLength = p_uMeasureLength;
        }

        public int GetXPos() { return m_iXPos;  }
        public int GetAtTime() { return m_iAtTime; }
        public int GetMeasureDuration() { return m_iMeasureDuration; }
        public int GetMeasureLength() { return m_uMeasureLength; }
    }
}
