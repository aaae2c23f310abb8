using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Mono.Cecil;

namespace SolvoZa
{
	internal class AssemblyDescription
	{
		private static Dictionary<string, string> _embeddedAssembliesCopyright = new Dictionary<string, string>
		{
			{ "Mono.Cecil, Version=0.9.6.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756", "Copyright © 2008 - 2015 Jb Evain" },
			{ "ICSharpCode.SharpZipLib, Version=1.3.2.10, Culture=neutral, PublicKeyToken=1b03e6acf1164f73", "Copyright © 2000-2021 SharpZipLib Contributors" }
		};

		public string FullName { get; set; }

		public string Name { get; set; }

		public string Location { get; set; }

		public string Version { get; set; }

		public string LegalCopyright { get; set; }

		public AssemblyDescription(Assembly assembly)
		{
			var name = assembly.GetName();
			Name = name.Name;
			Version = name.Version.ToString();
			FullName = assembly.FullName;
			Location = assembly.Location;
			// Must run after Location and FullName are assigned.
			SetLegalCopyright();
		}

		public AssemblyDescription(AssemblyDefinition assembly)
		{
			FullName = assembly.FullName;
			Name = assembly.Name.Name;
			Version = assembly.Name.Version.ToString();
			Location = assembly.MainModule.FullyQualifiedName;
			SetLegalCopyright();
		}

		/// <summary>
		///   Получить информацию об авторских правах указанной сборки
		/// </summary>
		private void SetLegalCopyright()
		{
			// File version metadata takes priority over the table. If neither source applies,
			// LegalCopyright stays null.
			if (File.Exists(Location))
			{
				LegalCopyright = FileVersionInfo.GetVersionInfo(Location).LegalCopyright;
			}
			else if (_embeddedAssembliesCopyright.ContainsKey(FullName))
			{
				LegalCopyright = _embeddedAssembliesCopyright[FullName];
			}
		}

		public override string ToString()
		{
			if (LegalCopyright == null
				|| LegalCopyright.Contains("Allatro") || LegalCopyright.Contains("Bramenia"))
			{
				return $"{Name} ({Version})";
			}

			return $"{Name} ({Version}, {LegalCopyright})";
		}
	}
}
