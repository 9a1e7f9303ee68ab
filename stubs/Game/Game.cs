// Stand-in for the game (a Unity program): prints its working folder and its arguments, one a
// line, and writes the same lines to args.txt in its working folder so that a run can be checked.
using System;
using System.Collections.Generic;
using System.IO;

static class Game
{
    static void Main(string[] args)
    {
        var lines = new List<string> { Environment.CurrentDirectory };
        lines.AddRange(args);
        foreach (var l in lines) Console.WriteLine(l);
        File.WriteAllLines("args.txt", lines);
    }
}
