namespace MovieMaker.Communication
{
    /// <summary>
    /// An engine by the TCP port it listens on.
    /// </summary>
    public enum EPort
    {
        Preview = 17301
    }
}
