using System;
using System.Windows;

namespace MovieMaker.DependencyInjection
{
    /// <summary>
    /// Hands out the services that the program puts into ServiceProvider at its start.
    /// </summary>
    public static class ApplicationExtensions
    {
        public static IServiceProvider ServiceProvider { get; set; }

        public static T GetService<T>(this Application application)
        {
            return (T)ServiceProvider.GetService(typeof(T));
        }
    }
}
