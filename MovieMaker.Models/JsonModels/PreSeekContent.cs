/*
 * One frame index, the target of a seek.
 */
namespace MovieMaker.Models.JsonModels
{
    public class PreSeekContent
    {
        public int Position { get; set; }
    }
}
