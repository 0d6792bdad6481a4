/*
 * A width and height pair bounding the full-screen window.
 */
namespace MovieMaker.Models.Model.FullScreen
{
    public class FullScreenBound
    {
        public int Width { get; set; }

        public int Height { get; set; }
    }
}
