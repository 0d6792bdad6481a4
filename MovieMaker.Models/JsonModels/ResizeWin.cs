/*
 * The new size of the playback window, as two integers.
 */
namespace MovieMaker.Models.JsonModels
{
    public class ResizeWin
    {
        public int Width { get; set; }

        public int Height { get; set; }
    }
}
