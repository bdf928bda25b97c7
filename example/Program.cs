using System;

// Calls WmiQueryObject and prints the JSON it returns:
//   query WQL [DOMAIN SERVER USER PASSWORD]
//   save FILE WQL MAXCOUNT WATCHDOGMS [DOMAIN SERVER USER PASSWORD]
namespace LscWmi.Example {
	internal static class Program {
		private static int Main(string[] args)
		{
			bool save = args.Length > 0 && args[0] == "save";
			int first = save ? 5 : 2;
			if (args.Length != first && args.Length != first + 4 || !save && args[0] != "query") {
				Console.Error.WriteLine("usage: query WQL [DOMAIN SERVER USER PASSWORD]");
				Console.Error.WriteLine("       save FILE WQL MAXCOUNT WATCHDOGMS [DOMAIN SERVER USER PASSWORD]");
				return 2;
			}

			WmiQueryObject wmi = args.Length == first ? new WmiQueryObject()
				: new WmiQueryObject(args[first], args[first + 1], args[first + 2], args[first + 3]);
			Console.WriteLine(save ? wmi.Run(args[1], args[2], int.Parse(args[3]), int.Parse(args[4])) : wmi.RunQuery(args[1]));
			return 0;
		}
	}
}
