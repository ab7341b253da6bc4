// Stand-in for the game Čerwars, which can't be had here: names the folder it was started in, then exits.
public static class Cerwars {
    public static void Main() { System.Console.WriteLine("Čerwars started in " + System.Environment.CurrentDirectory); }
}
