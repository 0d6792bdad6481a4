/*
 * Names the file an image of the player view is written to.
 */
namespace MovieMaker.Models.Model
{
    public class PalyerViewScreenshot
    {
        public string FilePath { get; set; }
    }
}
