/*
 * Content for adding a track: its type, ID and main flag.
 */
using MovieMaker.Models.Model.EnumType;

namespace MovieMaker.Models.JsonModels
{
    public class AddTrackContent
    {
        public AddTrackContent(TrackType trackType, string id, bool isMain)
        {
            TrackType = trackType;
            ID = id;
            IsMain = isMain;
        }

        public TrackType TrackType { get; set; }

        public string ID { get; set; }

        public bool IsMain { get; set; }

        /// <summary>
        /// Not set by the constructor, so it stays 0 unless assigned.
        /// </summary>
        public int Level { get; set; }
    }
}
