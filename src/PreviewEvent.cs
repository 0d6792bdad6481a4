/*
 * Groups a source identifier with the callbacks a caller supplies for play status changes,
 * progress updates and command completion.
 */
using MovieMaker.Models.Model.EnumType;
using MovieMaker.Models.Model;
using System;

namespace MovieMaker.PreviewService
{
    class PreviewEvent
    {
        public string Source { get; set; }

        public Action<PlayStatus> PlayStatusChange { get; set; }

        public Action<PlayProgressInfo> PlayProgressChanged { get; set; }

        public Action CommandCompleted { get; set; }
    }
}
