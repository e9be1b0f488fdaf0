// The game's part: the stand-in game loads the plugin and makes its world, then each typed line is
// one action of the player or the game (see README.md for the lines).
using System;
using System.Globalization;
using System.Linq;

// Numbers are read with the invariant culture, so "1.5" is one and a half on any machine; the
// Items helper below turns each "name:count" word into a pair, with count 1 when there is no
// colon, so "Wood:10 Stone" gives (Wood, 10) and (Stone, 1).
float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
(string, int)[] Items(string[] specs) => specs.Select(s => s.Split(':')).Select(p => (p[0], p.Length > 1 ? int.Parse(p[1]) : 1)).ToArray();

// The first argument, if given, is the game folder, else the current one; the plugin's assembly is
// handed over so that its plugin classes get loaded.
Game.Launch(args.Length > 0 ? args[0] : ".", typeof(DvergrSorter.DvergrSorterPlugin).Assembly);
string line;
while ((line = Console.ReadLine()) != null)
{
    string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Blank lines and lines that start with # are skipped without being echoed.
    if (w.Length == 0 || w[0].StartsWith("#")) continue;
    Console.WriteLine("> " + line.Trim());
    try
    {
        switch (w[0])
        {
            // The third number is optional and is 0 when left out.
            case "spawn": Game.Spawn(w[1], F(w[2]), F(w[3]), w.Length > 4 ? F(w[4]) : 0f); break;
            case "build": Game.Build(w[1], F(w[2]), F(w[3]), w.Length > 4 ? F(w[4]) : 0f); break;
            case "fill": Game.Fill(F(w[1]), F(w[2]), Items(w[3..])); break;
            case "give": Game.Give(Items(w[1..])); break;
            // The sign text is joined again with single spaces, so a run of spaces in it becomes
            // one.
            case "sign": Game.PlaceSign(F(w[1]), F(w[2]), string.Join(" ", w[3..])); break;
            case "goto": Game.Goto(F(w[1]), F(w[2])); break;
            case "hover": Game.Hover(F(w[1]), F(w[2])); break;
            case "interact": Game.Interact(F(w[1]), F(w[2])); break;
            case "use": Game.Use(w[1], F(w[2]), F(w[3])); break;
            case "open": Game.Open(F(w[1]), F(w[2])); break;
            case "close": Game.Close(); break;
            case "click": Game.Click(w[1]); break;
            case "hit": Game.Hit(F(w[1]), F(w[2]), F(w[3])); break;
            case "remove": Game.Remove(F(w[1]), F(w[2])); break;
            case "console": Game.Console(string.Join(" ", w[1..])); break;
            case "run": Game.Run(F(w[1])); break;
            case "show": if (w[1] == "player") Game.ShowPlayer(); else Game.Show(F(w[1]), F(w[2])); break;
            case "list": Game.List(); break;
            default: Console.WriteLine("Unknown line: " + w[0]); break;
        }
    }
    catch (Exception e) when (e is IndexOutOfRangeException or FormatException)
    {
        // Only missing words and unreadable numbers are reported here; any other exception passes
        // on out of the loop.
        Console.WriteLine("Can't read that line: " + e.Message);
    }
}
