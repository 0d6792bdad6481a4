/*
 * The volume travels as text, such as "0.5", not as a number.
 */
namespace MovieMaker.Models.JsonModels
{
    public class VolumeContent
    {
        public string Volume { get; set; }
    }
}
