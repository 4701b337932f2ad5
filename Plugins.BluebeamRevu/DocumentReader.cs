/*
 * Parses the binary recent-sessions file: a header holding the entry count, then each entry's
 * fields after a skipped prefix.
 */
using System;
using System.IO;
using System.Linq;

internal static class DocumentReader
{
	public static CachedDocument[] ReadDocumentArray(BinaryReader reader)
	{
		uint count = reader.ReadUInt32();
		reader.ReadUInt32();
		reader.ReadInt64();
		// ToArray forces every read now, while the caller's reader is still open; a count of zero
		// gives an empty array.
		return Enumerable.Range(1, (int)count).Select(i =>
		{
			reader.ReadInt64();
			reader.ReadBoolean();
			return ReadDocument(reader);
		}).ToArray();
	}

	private static CachedDocument ReadDocument(BinaryReader reader)
	{
		string directoryPath = reader.ReadString();
		string fileName = reader.ReadString();
		DateTime lastWriteTimeUtc = new DateTime(reader.ReadInt64());
		int number = reader.ReadInt32();
		string subject = reader.ReadString();
		string comments = reader.ReadString().Trim();
		return new CachedDocument(directoryPath, fileName, lastWriteTimeUtc, number, subject, comments);
	}
}
