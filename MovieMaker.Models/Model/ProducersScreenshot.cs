/*
 * Names the file a SCREENSHOT request is written to.
 */
namespace MovieMaker.Models.Model
{
    public class ProducersScreenshot
    {
        public string FilePath { get; set; }
    }
}
