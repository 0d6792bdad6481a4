namespace MovieMaker.Models.Interfaces
{
    /// <summary>
    /// One action of a command sent to the engine.
    /// </summary>
    public interface IAction
    {
        MovieCommand Command { get; }
    }
}
