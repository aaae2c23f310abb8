using System;
using System.IO;

namespace SolvoZa
{
	internal static class PathManager
	{
		private static string _detailsAndLogFileName;

		public static string DetailsAndLogFileName
		{
			get
			{
				// A null or empty value, even one assigned through the setter, is replaced by the
				// entry assembly's name and cached.
				if (string.IsNullOrEmpty(_detailsAndLogFileName))
					_detailsAndLogFileName = AssemblyInfo.Name;

				return _detailsAndLogFileName;
			}

			set { _detailsAndLogFileName = value; }
		}

		public static string GetUpdateResultPath(string applicationExecutablePath)
		{
			// For "Tool.exe" this yields "Tool.UpdateResult.xml" in the temp folder.
			return Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(applicationExecutablePath) + ".UpdateResult.xml");
		}

		public static string GetRandomTempPath()
		{
			// The "B" format puts braces around the GUID, so each call gives a new name.
			return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("B"));
		}
	}
}
