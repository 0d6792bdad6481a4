/*
 * The states that a preview's status listeners receive.
 */
namespace MovieMaker.Models.Model.EnumType
{
    public enum PlayStatus
    {
        PLAY,
        PAUSE,
        CLEAR
    }
}
