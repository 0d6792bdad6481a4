/*
 * Turns a frame index into timecode text by integer division, each field padded to at least two
 * digits.
 */
namespace MovieMaker.Common.Utls
{
    public static class FrameUtil
    {
        private const int FramesPerSecond = 25;

        /// <summary>
        /// hh:mm:ss:ff at 25 frames a second.
        /// </summary>
        public static string ConvertToFrameString(int frame)
        {
            int seconds = frame / FramesPerSecond;
            // Frame 3727 gives 149 whole seconds, so 00:02:29, and 3727 % 25 = 2, so 00:02:29:02.
            return $"{seconds / 3600:00}:{seconds / 60 % 60:00}:{seconds % 60:00}:{frame % FramesPerSecond:00}";
        }
    }
}
