using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Mono.Cecil;

namespace SolvoZa
{
	/// <summary>
	/// Предоставляет доступ к информации о файле сборки,
	/// из которой запускается программа.
	/// </summary>
	public static class AssemblyInfo
	{
		private static AssemblyDefinition[] _assemblyDefinitions;

		/// <summary>
		/// Возвращает название сборки.
		/// </summary>
		public static string Title
		{
			get
			{
				// attributes
				AssemblyTitleAttribute at = GetAttribute<AssemblyTitleAttribute>();

				return at?.Title ?? "";
			}
		}

		/// <summary>
		/// Возвращает название продукта.
		/// </summary>
		public static string Product
		{
			get
			{
				// attributes
				AssemblyProductAttribute at = GetAttribute<AssemblyProductAttribute>();

				return at?.Product ?? "";
			}
		}

		/// <summary>
		/// Возвращает информацию об авторских правах.
		/// </summary>
		public static string Copyright
		{
			get
			{
				// attributes
				AssemblyCopyrightAttribute at = GetAttribute<AssemblyCopyrightAttribute>();

				return at?.Copyright ?? "";
			}
		}

		/// <summary>
		/// Возвращает название компании - разработчика.
		/// </summary>
		public static string Company
		{
			get
			{
				// attributes
				AssemblyCompanyAttribute at = GetAttribute<AssemblyCompanyAttribute>();

				return at?.Company ?? "";
			}
		}

		/// <summary>
		/// Возвращает информацию о версии сборки.
		/// </summary>
		public static Version Version
		{
			get
			{
				// get assembly name and use it to get the version info.
				return Assembly.GetEntryAssembly().GetName()?.Version;
			}
		}

		/// <summary>
		/// Возвращает имя сборки.
		/// </summary>
		public static string Name
		{
			get
			{
				// get assembly name
				return Assembly.GetEntryAssembly().GetName()?.Name;
			}
		}

		/// <summary>
		/// Возвращает дату компоновки файла сборки из 
		/// исходного кода с учетом временной зоны.
		/// </summary>
		public static DateTime DateTime
		{
			get
			{
				string path = Assembly.GetEntryAssembly().Location;

				if (!File.Exists(path))
				{
					return default(DateTime);
				}

				// header
				_IMAGE_FILE_HEADER header;
				byte[] bytes = new byte[Marshal.SizeOf(typeof(_IMAGE_FILE_HEADER))];

				// reading the specific metadata
				using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read))
				{
					f.Position = 60;
					f.Read(bytes, 0, 4);

					f.Position = BitConverter.ToUInt32(bytes, 0);
					f.Read(bytes, 0, 4);

					f.Read(bytes, 0, bytes.Length);
				}

				// unpack
				GCHandle h = GCHandle.Alloc(bytes, GCHandleType.Pinned);

				try
				{
					// getting metadata
					header = (_IMAGE_FILE_HEADER)Marshal.PtrToStructure(h.AddrOfPinnedObject(), typeof(_IMAGE_FILE_HEADER));
				}

				finally
				{
					h.Free();
				}

				DateTime result = new DateTime(1970, 1, 1);
				result = result.AddTicks(header.TimeDateStamp * TimeSpan.TicksPerSecond);

				return result.ToLocalTime();
			}
		}

		public static string AssembliesList => string.Join("\r\n", AssemblyDescriptions
				.Where(x => !string.IsNullOrEmpty(x.Name))
				.Select(x => x.ToString())
				.ToArray());

		internal static AssemblyDescription[] AssemblyDescriptions
		{
			get
			{
				if (_assemblyDefinitions == null)
					_assemblyDefinitions = GetAssemblyDefinitions();

				var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies()
					.Where(x => !x.GlobalAssemblyCache && !IsDynamic(x))
					.Select(x => new AssemblyDescription(x))
					.ToArray();

				var referencedAssemblies = loadedAssemblies
					.Where(x => !string.IsNullOrEmpty(x.Location))
					.Select(x => GetAssemblyDefinition(x.Location))
					.Where(x => x != null)
					.SelectMany(x => x.MainModule.AssemblyReferences)
					.Where(x => x != null)
					.Select(x => _assemblyDefinitions.FirstOrDefault(y => y.FullName == x.FullName))
					.Where(x => x != null)
					.Select(x => new AssemblyDescription(x))
					.ToArray();

				return loadedAssemblies
					.Concat(referencedAssemblies)
					.Distinct(new AssemblyDescriptionEqualityComparer())
					.ToArray();
			}
		}

		private static bool IsDynamic(Assembly assembly)
		{
			string location = "";

			try
			{
				location = assembly.Location;
			}
			catch (NotSupportedException)
			{
				return true;
			}

			return string.IsNullOrEmpty(location) && Regex.IsMatch(assembly.GetName().Name, "^[a-z0-9\\-_]{8}$");
		}

		private static AssemblyDefinition[] GetAssemblyDefinitions()
		{
			var entryAssembly = Assembly.GetEntryAssembly();
			var path = Path.GetDirectoryName(entryAssembly.Location);

			return Directory.GetFiles(path, "*.dll", SearchOption.AllDirectories)
					.Concat(Directory.GetFiles(path, "*.exe", SearchOption.AllDirectories))
					.Select(GetAssemblyDefinition)
					.Where(x => x != null)
					.ToArray();
		}

		private static AssemblyDefinition GetAssemblyDefinition(string location)
		{
			try
			{
				return AssemblyDefinition.ReadAssembly(location);
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Извлекает атрибуты с определением AttributeUsage
		/// и именем Attribute из сборки.
		/// </summary>
		/// <typeparam name="T">Тип атрибута</typeparam>
		/// <returns>Атрибут или null, если он не существует.</returns>
		public static T GetAttribute<T>() where T : Attribute
		{
			return Assembly.GetEntryAssembly().GetCustomAttributes(typeof(T), false)
				.Cast<T>().FirstOrDefault();
		}

		// описание заголовка сборки, необходимое для извлечения даты компоновки
		[StructLayout(LayoutKind.Sequential)]
		private struct _IMAGE_FILE_HEADER
		{
			public ushort Machine;
			public ushort NumberOfSections;
			public uint TimeDateStamp;
			public uint PointerToSymbolTable;
			public uint NumberOfSymbols;
			public ushort SizeOfOptionalHeader;
			public ushort Characteristics;
		}
	}
}
