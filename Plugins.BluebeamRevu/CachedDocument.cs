/*
 * Immutable record of one entry from the recent-sessions file, built by DocumentReader in the
 * order its fields are read; the retriever uses the folder, file name and write time to key,
 * choose and describe sessions.
 */
using System;

internal class CachedDocument
{
	private readonly string _directoryPath;
	private readonly string _fileName;
	private readonly DateTime _lastWriteTimeUtc;
	private readonly int _number;
	private readonly string _subject;
	private readonly string _comments;
	public string DirectoryPath => _directoryPath;

	public string FileName => _fileName;

	public DateTime LastWriteTimeUtc => _lastWriteTimeUtc;

	public int Number => _number;

	public string Subject => _subject;

	public string Comments => _comments;

	public CachedDocument(string directoryPath, string fileName, DateTime lastWriteTimeUtc, int number, string subject, string comments)
	{
		_directoryPath = directoryPath;
		_fileName = fileName;
		_lastWriteTimeUtc = lastWriteTimeUtc;
		_number = number;
		_comments = comments;
		_subject = subject;
	}
}
