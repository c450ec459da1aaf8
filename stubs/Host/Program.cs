// The start: loads the part DLLs named on the command line (default: all built parts) through
// the loader stand-in, lands on a moon with players, spawns the registered enemies by their
// weights and runs the frame loop, printing the plug-ins' log and one state line a second.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Host
{
    public static class Program
    {
        private const string Usage = "usage: Host [part ...] [--moon NAME] [--interior facility|mansion|mineshaft] [--seconds N] [--players N] [--seed N] [--outside-first] [--in-room] [--approach] [--config DIR]";

        public static int Main(string[] args)
        {
            string root = GameSession.FindRoot();
            string moon = "Experimentation", interior = "facility", config = Path.Combine(root, ".run", "config");
            float seconds = 30f;
            int players = 2, seed = 1234;
            bool outsideFirst = false, inRoom = false, approach = false;
            var names = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException(Usage);
                switch (a)
                {
                    case "--moon": moon = Next(); break;
                    case "--interior": interior = Next(); break;
                    case "--seconds": seconds = float.Parse(Next(), CultureInfo.InvariantCulture); break;
                    case "--players": players = int.Parse(Next(), CultureInfo.InvariantCulture); break;
                    case "--seed": seed = int.Parse(Next(), CultureInfo.InvariantCulture); break;
                    case "--outside-first": outsideFirst = true; break;
                    case "--in-room": inRoom = true; break;
                    case "--approach": approach = true; break;
                    case "--config": config = Next(); break;
                    case "-h": case "--help": Console.WriteLine(Usage); return 0;
                    default: names.Add(a); break;
                }
            }

            Dictionary<string, string> built = GameSession.FindBuiltParts(root);
            var dlls = new List<string>();
            foreach (string n in names)
            {
                string key = built.Keys.FirstOrDefault(k => k.Equals(n, StringComparison.OrdinalIgnoreCase) || k.EndsWith("_" + n, StringComparison.OrdinalIgnoreCase) || Path.GetFileNameWithoutExtension(built[k]).Equals(n, StringComparison.OrdinalIgnoreCase));
                if (key == null) { Console.Error.WriteLine($"No built part named '{n}'. Built: {string.Join(", ", built.Keys)}"); return 2; }
                dlls.Add(built[key]);
            }
            if (names.Count == 0) dlls.AddRange(built.Values);

            Console.WriteLine($"[Host] Loading {dlls.Count} part(s) with config folder {Path.GetFullPath(config)}");
            GameSession session = GameSession.Load(dlls, config);
            Console.WriteLine($"[Host] Landing on {moon} ({interior}) with {players} player(s) for {seconds:F0} s");
            session.StartRound(moon, interior, players, seed, outsideFirst, inRoom);
            session.PlayersApproach = approach;
            Console.WriteLine(session.StateLine());
            session.Run(seconds, _ => Console.WriteLine(session.StateLine()));
            session.EndRound();
            return 0;
        }
    }
}
