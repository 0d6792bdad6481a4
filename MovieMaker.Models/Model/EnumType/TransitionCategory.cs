/*
 * Names the two transition categories, Video and Audio.
 */
namespace MovieMaker.Models.Model.EnumType
{
    public enum TransitionCategory
    {
        Video,
        Audio
    }
}
