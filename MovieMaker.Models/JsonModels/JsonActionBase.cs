using MovieMaker.Models.Interfaces;

namespace MovieMaker.Models.JsonModels
{
    /// <summary>
    /// An action with its content, serialised as it is.
    /// </summary>
    public class JsonActionBase : IAction
    {
        public JsonActionBase(MovieCommand command, object content = null)
        {
            Command = command;
            Content = content;
        }

        public MovieCommand Command { get; set; }

        public object Content { get; set; }
    }
}
