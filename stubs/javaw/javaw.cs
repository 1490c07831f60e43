// Stand-in for the Java runtime's bin/javaw.exe: prints the arguments it was started with, one a line,
// and exits 0.
static class Javaw
{
    static int Main(string[] args)
    {
        foreach (var arg in args) System.Console.WriteLine(arg);
        return 0;
    }
}
