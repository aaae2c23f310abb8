using System;
using SolvoZa;

namespace ExampleHost
{
	static class Program
	{
		/// <summary>
		/// An installation GUID on the command line makes the example an installed program.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			TorteTix.UseUpdateService("ExampleHost", args.Length > 0 ? args[0] : "");
			TorteTix.LicenseInfo = "Example licence: evaluation copy";
			TorteTix.RunWithSplash<MainForm>();
		}
	}
}
