/*
 * The path of the project file to save or load.
 */
namespace MovieMaker.Models.JsonModels
{
    public class ProjectContent
    {
        public string FileName { get; set; }
    }
}
