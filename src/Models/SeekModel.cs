/*
 * Carries one seek request: source, target frame, completion callback, refresh flag and a
 * caller-defined tag.
 */
using System;

namespace MovieMaker.PreviewService.Models
{
    public class SeekModel
    {
        public string SourceId { get; set; }

        public int Frame { get; set; }

        public Action Complete { get; set; }

        public bool ForcRefresh { get; set; } = false;

        public object Tag { get; set; }
    }
}
