using System.IO;
using System.IO.Compression;

namespace SolvoZa
{
	internal static class EmbeddedResource
	{
		/// <summary>
		/// Inflates a resource that the build embedded with DeflateStream.
		/// </summary>
		public static byte[] GetBytesDeflated(string name)
		{
			using (var stream = typeof(EmbeddedResource).Assembly.GetManifestResourceStream(name))
			using (var inflated = new DeflateStream(stream, CompressionMode.Decompress))
			using (var result = new MemoryStream())
			{
				inflated.CopyTo(result);
				return result.ToArray();
			}
		}
	}
}
