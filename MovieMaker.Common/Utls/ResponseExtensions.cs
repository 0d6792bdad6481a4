namespace MovieMaker.Common.Utls
{
    /// <summary>
    /// Reads the engine's reply: true/false, or a number for the GET_ commands.
    /// </summary>
    public static class ResponseExtensions
    {
        public static bool ToBoolean(this string response)
        {
            return bool.TryParse(response, out bool result) && result;
        }

        public static int ToInt(this string response)
        {
            return int.TryParse(response, out int result) ? result : 0;
        }
    }
}
