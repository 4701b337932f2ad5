/*
 * Resolves which document an open Bluebeam Revu window shows. GetDocumentInfo takes a session name
 * from the window title, loads the recent-sessions file for the running major version into a
 * per-version lookup, and turns the matching entry into a DocumentInfo. Each version's parsed
 * lookup and its file's last write time are kept, and the file is reparsed only when that time
 * changes. Failures are logged and give null instead of an exception.
 */
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
namespace Plugins.BluebeamRevu;

public class BluebeamRevuPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // Registered as a singleton, so the per-version caches below live as long as the
        // container.
        services.AddSingleton<IDocumentRetreiver, BluebeamRevuRetriever>();
    }
}

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Cached)]
public class BluebeamRevuRetriever : DocumentRetreiverBase
{
	/// <summary>
	/// Last write time of each version's recent-sessions file when it was parsed; CacheSessions
	/// compares against it to decide whether to reparse.
	/// </summary>
	private readonly Dictionary<int, DateTime> _sessionFilesLastModifiedDates = new Dictionary<int, DateTime>();

	/// <summary>
	/// Per major version, sessions keyed by file name without extension; an empty map marks a
	/// version whose file was missing.
	/// </summary>
	private readonly Dictionary<int, IReadOnlyDictionary<string, CachedDocument>> _sessionsByFileNameCache = new Dictionary<int, IReadOnlyDictionary<string, CachedDocument>>();

	protected override bool CheckForProcess(ApplicationInfo application)
	{
		string processName = application.ProcessName;
		if (processName == null)
		{
			return false;
		}
		return processName.IsAnyOfIgnoringCase("Revu", "Bluebeam");
	}

	protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
	{
		if (!application.ProductMajorPart.HasValue)
		{
			return null;
		}
		try
		{
			string sessionName = TryExtractWindowTitle(application.WindowTitle);
			if (sessionName == null)
			{
				return null;
			}
			CacheSessions(application.ProductMajorPart.Value);
			IReadOnlyDictionary<string, CachedDocument> dictionary = _sessionsByFileNameCache.GetValueOrDefault(application.ProductMajorPart.Value);
			// Lookup uses the default case-sensitive string comparer; a trailing '*' in the title
			// is dropped, so 'Plan*' finds key 'Plan'.
			CachedDocument bluebeamSession = ((dictionary != null) ? dictionary.GetValueOrDefault(sessionName.TrimEnd('*')) : null);
			if (bluebeamSession == null)
			{
				ApplicationLog.WriteInfo("Session with name '" + sessionName + "' not found");
				return null;
			}
			return CreateInfo(bluebeamSession);
		}
		catch (Exception ex)
		{
			ApplicationLog.WriteError(ex);
			return null;
		}
	}

	private string TryExtractWindowTitle(string windowTitle)
	{
		if (string.IsNullOrEmpty(windowTitle))
		{
			return null;
		}
		// The x64 form is tried first. Example: 'Revu 20 - Plan*' fails it, then matches the
		// second pattern with group 1 capturing 'Plan*'.
		return TryMatch("^Bluebeam Revu\\s+x64[^-]+-\\s+(.*?)(\\s+)?$", windowTitle) ?? TryMatch("^Revu\\s+[^-]+-\\s+(.*?)(\\s+)?$", windowTitle);
	}

	private void CacheSessions(int majorVersion)
	{
		FileInfo fileInfo = new FileInfo(RecentSessionsFilePath(majorVersion));
		if (!fileInfo.Exists)
		{
			// The error is logged and the empty map stored only once; when the file appears later,
			// its time differs from the default stored date and the else branch loads it.
			if (!_sessionsByFileNameCache.ContainsKey(majorVersion))
			{
				ApplicationLog.WriteError("File " + fileInfo.FullName + " with recent sessions not found, no recent sessions will be recorded.");
				_sessionsByFileNameCache.Add(majorVersion, ReadOnlyDictionary<string, CachedDocument>.Empty);
			}
		}
		else if (_sessionsByFileNameCache.GetValueOrDefault(majorVersion) == null || fileInfo.LastWriteTimeUtc != _sessionFilesLastModifiedDates.GetValueOrDefault(majorVersion))
		{
			// Entries that share a name without extension collapse to the newest; two 'Plan.pdf'
			// files in different folders keep the one with the later LastWriteTimeUtc.
			_sessionsByFileNameCache[majorVersion] = (from s in ReadSessions(fileInfo)
				select new
				{
					Key = Path.GetFileNameWithoutExtension(s.FileName),
					Value = s
				} into s
				group s by s.Key).Select(g => g.OrderByDescending(s => s.Value.LastWriteTimeUtc).First()).ToDictionary(s => s.Key, s => s.Value);
			_sessionFilesLastModifiedDates[majorVersion] = fileInfo.LastWriteTimeUtc;
		}
	}

	private CachedDocument[] ReadSessions(FileInfo sessionsFile)
	{
		try
		{
			using FileStream input = sessionsFile.OpenRead();
			using BinaryReader reader = new BinaryReader(input, Encoding.UTF8);
			return DocumentReader.ReadDocumentArray(reader);
		}
		catch (Exception ex)
		{
			ApplicationLog.WriteError("Error reading recent sessions file '" + sessionsFile.FullName + "'", ex);
			// The empty result is cached with the file's time, so a bad file is not reread until
			// it changes.
			return new CachedDocument[0];
		}
	}

	private DocumentInfo CreateInfo(CachedDocument session)
	{
		return new DocumentInfo
		{
			DocumentGroupName = session.FileName,
			DocumentName = Path.Combine(session.DirectoryPath, session.FileName),
			DocumentType = "Bluebeam"
		};
	}

	private string RecentSessionsFilePath(int versionMajorPart)
	{
		string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
		return Path.Combine(Path.Combine(folder, $"{versionMajorPart}"), "XML\\MRUFiles.dat");
	}

	private static string TryMatch(string pattern, string str)
	{
		Match match;
		try
		{
			match = Regex.Match(str, pattern);
		}
		catch (Exception ex)
		{
			ApplicationLog.WriteError(ex);
			return null;
		}
		// Group 0 is the whole match, so the first capture group is returned trimmed; an invalid
		// pattern or no match gives null.
		if (!match.Success || match.Groups.Count < 2)
		{
			return null;
		}
		return (from @group in match.Groups.Cast<Group>().Skip(1)
			select @group.ToString().Trim()).FirstOrDefault();
	}
}
