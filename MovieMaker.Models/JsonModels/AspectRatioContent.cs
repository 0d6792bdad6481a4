/*
 * A width and height with the profile name they belong to.
 */
namespace MovieMaker.Models.JsonModels
{
    public class AspectRatioContent
    {
        public int Width { get; set; }

        public int Height { get; set; }

        public string Profile { get; set; }
    }
}
