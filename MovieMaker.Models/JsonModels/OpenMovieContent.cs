/*
 * What opening a movie needs: profile, window ID, view size and cache folder.
 */
namespace MovieMaker.Models.JsonModels
{
    public class OpenMovieContent
    {
        public string Profile { get; set; }

        public int WindowID { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public string CachePath { get; set; }
    }
}
