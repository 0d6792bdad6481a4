/*
 * One report to progress listeners: the frame and total as numbers and text, who sent it, play and
 * drag flags, and an optional callback and tag.
 */
using System;

namespace MovieMaker.Models.Model
{
    /// <summary>
    /// Progress handed to the listeners of a preview.
    /// </summary>
    public class PlayProgressInfo
    {
        public int CurrentFrameNo { get; set; }

        public int TotalFrameNo { get; set; }

        public string CurrentTimeStr { get; set; }

        public string TotalTimeStr { get; set; }

        public string Source { get; set; }

        public Action NotifyFinish { get; set; }

        public bool IsPlaying { get; set; }

        public bool IsDragStart { get; set; }

        public object Tag { get; set; }
    }
}
