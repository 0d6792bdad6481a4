/*
 * View size plus a start frame, and whether to play from it at once.
 */
namespace MovieMaker.Models.JsonModels
{
    public class RePlayContent
    {
        public int Width { get; set; }

        public int Height { get; set; }

        public int Position { get; set; }

        public bool AutoPlay { get; set; }
    }
}
