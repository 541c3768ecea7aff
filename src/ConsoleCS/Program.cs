/*
 * Console entry point whose empty Main ignores its arguments, so the program exits at once.
 */
namespace ConsoleCS
{
    class Program
    {
        static void Main(string[] args)
        {
        }
    }
}
