using System;
using System.IO;

namespace MovieMaker.Common.Utls
{
    public static class PathUtils
    {
        /// <summary>
        /// The cache folder under the application's folder, created when missing.
        /// </summary>
        public static string CachePath => Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Cache")).FullName;
    }
}
