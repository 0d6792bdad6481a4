namespace MovieMaker.Models.Model.FullScreen
{
    /// <summary>
    /// Content for switching full screen on or off, with the profile, window ID, size and frame
    /// position to use.
    /// </summary>
    public class FullScreenInstruction
    {
        public bool FullScreen { get; set; }

        public string Profile { get; set; }

        public int WindowID { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public int Position { get; set; }
    }
}
