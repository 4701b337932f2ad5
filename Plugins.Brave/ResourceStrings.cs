/*
 * Loads a table of strings from an embedded resource once and serves them by integer id. GetString
 * goes through the lazily built singleton map. The resource's name comes from the StringLookup
 * delegate, which wraps ApplyXorMask.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal sealed class ResourceStrings
{
	public static string GetString(int id)
	{
		return ResourceStrings.ResourceStringMap.Instance.GetEntry(id);
	}

	public static string ApplyXorMask(int key)
	{
		char[] chars = "".ToCharArray();
		int index = chars.Length;
		while (--index >= 0)
		{
			// Each character is XORed with 119 and the key, working from the last index down to
			// the first.
			chars[index] = (char)(chars[index] ^ 119 ^ key);
		}
		return new string(chars);
	}

	private sealed class ResourceStringMap
	{
		private static readonly ResourceStrings.StringLookup Decoder;

		public static readonly ResourceStrings.ResourceStringMap Instance;

		private Dictionary<int, string> entries;

		static ResourceStringMap()
		{
			// Decoder must be assigned before Instance, because the instance constructor calls
			// Decoder to get the resource name.
			Decoder = new ResourceStrings.StringLookup(ResourceStrings.ApplyXorMask);
			Instance = new ResourceStrings.ResourceStringMap();
		}

		private ResourceStringMap()
		{
			Stream stream = ResourceStreams.Unwrap(Assembly.GetExecutingAssembly().GetManifestResourceStream(Decoder.Invoke(0)));
			long length = stream.Length;
			BinaryReader reader = new BinaryReader(stream);
			this.entries = new Dictionary<int, string>();
			while (stream.Position < length)
			{
				// The key comes from the stream position before each length-prefixed string is
				// read. For example, position 0 gives (0 + 97) ^ 8342 = 8439. Positions only
				// increase, so keys do not repeat and Add does not throw.
				this.entries.Add(((int)stream.Position + 97) ^ 8342, reader.ReadString());
			}
		}

		public string GetEntry(int id)
		{
			// An id that is not in the table throws KeyNotFoundException from the dictionary
			// indexer.
			return this.entries[id];
		}
	}

	private delegate string StringLookup(int key);
}
