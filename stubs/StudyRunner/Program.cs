// Stand-in for the host's start: runs one study over a CSV of bars and prints, per bar, each
// curve's value and the primitives drawn.
//   dotnet run --project stubs/StudyRunner -- <abbreviation> <bars.csv> [Name=Value ...]
using System;
using System.Linq;

namespace StudyRunner
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: StudyRunner <abbreviation> <bars.csv> [Name=Value ...]");
                return 2;
            }
            var bars = Runner.ReadBars(args[1]);
            var overrides = args.Skip(2).Select(a => a.Split(new[] { '=' }, 2)).ToDictionary(a => a[0], a => a.Length > 1 ? a[1] : "");
            // A setting that does not parse makes Initialize throw: one line, exit code 1.
            try
            {
                var results = Runner.Run(args[0], bars, overrides);
                for (int t = 0; t < results.Count; t++)
                {
                    Console.WriteLine(Runner.Format(bars[t].Date) + " " + string.Join(" ", results[t].Curves.Select(c => c.Key + "=" + Runner.Format(c.Value))));
                    foreach (var primitive in results[t].Primitives)
                        Console.WriteLine("  " + Runner.Describe(primitive, bars, t));
                }
                return 0;
            }
            catch (Exception e) when (e is ArgumentException || e.TargetSite?.Name == "Initialize")
            {
                Console.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
