// Stand-in for WPF's System.Windows.Application, which does not run here: only Current, set by the constructor.
namespace System.Windows
{
    public class Application
    {
        public Application()
        {
            Current = this;
        }

        public static Application Current { get; private set; }
    }
}
