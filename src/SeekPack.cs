/*
 * Holds a source string and a frame number, defaulting to null and zero.
 */
namespace MovieMaker.PreviewService
{
    class SeekPack
    {
        public string Source { get; set; } = null;
        public int Frame { get; set; } = 0;
    }
}
