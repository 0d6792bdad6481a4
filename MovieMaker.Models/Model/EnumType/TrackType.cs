/*
 * Track kinds; the test layouts show Video and VideoOnly by name.
 */
namespace MovieMaker.Models.Model.EnumType
{
    public enum TrackType
    {
        Video,
        VideoOnly,
        Audio
    }
}
