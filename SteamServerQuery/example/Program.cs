// Runs the library's DayZ examples against the server given as "<ip> [query port]" (port 27016
// when left out), or against the addresses the examples name when no argument is given.
using SteamServerQuery.Examples;

if (args.Length > 0)
    await DayZServerQueryExample.RunAllExamples((args[0], args.Length > 1 ? int.Parse(args[1]) : 27016));
else
    await DayZServerQueryExample.RunAllExamples();
