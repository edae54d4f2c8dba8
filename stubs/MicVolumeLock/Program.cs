// Stand-in for the MicVolumeLock app, which is another program: it only says that it started.
class Program
{
    static void Main()
    {
        System.Console.WriteLine("MicVolumeLock started");
    }
}
