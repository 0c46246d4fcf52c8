using System;

namespace Dranelix
{
    public struct TextRange
    {
        /// <summary>
        /// Creates a valid string range
        /// </summary>
        /// <param name="start">Index of 1st character</param>
        /// <param name="end">index of character right after the last character</param>
        public TextRange(int start, int end)
        {
            startIdx = start;
            endIdx = end;
        }
        /// <summary>
        /// Range is valid if endIdx > startIdx
        /// </summary>
        public bool Valid
        {
            get { return (startIdx < endIdx);}
            set
            {
                // Setting true changes nothing; a range only becomes valid through its indexes.
                if (!value)
                {
                    // Clearing to 0..0 makes startIdx equal endIdx, so Valid reads false.
                    startIdx = 0;
                    endIdx = 0;
                }
            }// valid
        }//Valid
        /// <summary>
        /// Public fields, so Valid is recomputed on every read.
        /// </summary>
        public int startIdx;
        public int endIdx;
    }
}
