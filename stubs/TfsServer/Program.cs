// Stand-in server: entry point (to be written).
namespace TfsServer
{
    public static class Program
    {
        public static int Main(string[] args) => 0;
    }
}
