// Stand-in for the game client, which is not ours: the launcher installs it as Game/ContraCity.exe and
// starts it from Play. It reads the ccserver.cfg that Play writes into its working folder, prints
// base_url and entry_url, and waits for Enter.
using System;
using System.IO;

internal static class Program
{
    private static int Main()
    {
        string configPath = Path.Combine(Environment.CurrentDirectory, "ccserver.cfg");
        if (!File.Exists(configPath))
        {
            Console.Error.WriteLine("ccserver.cfg not found in " + Environment.CurrentDirectory);
            return 1;
        }
        foreach (string line in File.ReadAllLines(configPath))
        {
            string[] parts = line.Split(new[] { '=' }, 2);
            if (parts.Length == 2 && (parts[0] == "base_url" || parts[0] == "entry_url"))
            {
                Console.WriteLine(parts[0] + " = " + parts[1]);
            }
        }
        Console.WriteLine("Press Enter to quit.");
        Console.ReadLine();
        return 0;
    }
}
