/*
 * Derives a document group name and document name from a window's process name and title, using
 * tab-separated regex rules read from a local and a common rules file. GetDocument runs under a
 * lock: it first consults the recent-file cache, then tries each rule for the process in turn and
 * returns the first result with a non-empty group name. Rules load lazily, and the first read of
 * the local path starts a watcher whose Changed event clears the loaded rules so that the next
 * call rereads both files. When the jump-list retriever is enabled, a recent file path may replace
 * the document name, and results are cached per application.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.DisableCaching, CallOrder = 11)]
    public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
    {
        private readonly string _commonRulesDir;
        private readonly string _localRulesDir;
        /// <summary>
        /// Guards _rules, the cache and the watcher, which GetDocument, FileChanged and Dispose all
        /// touch.
        /// </summary>
        private readonly object _thisLock = new object();
        private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
        private readonly RecentFileCache _recentFileCache;
        
        private CustomTitleFileWatcher _fileWatcher;
        private string _localRulesFilePath;
        private string _commonRulesFilePath;
        /// <summary>
        /// A null value means the rules must be reread on the next access to Rules.
        /// </summary>
        private CustomTitleRule[] _rules;

        /// <summary>
        /// Initializes a new instance of the <see cref="CustomTitleRetreiver"/> class.
        /// </summary>
        public CustomTitleRetreiver(string commonRulesDir, string localRulesDir, JumpListRecentFileRetriever jumpListRecentFileRetriever)
        {
            _commonRulesDir = commonRulesDir;
            _localRulesDir = localRulesDir;
            _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            _recentFileCache = new RecentFileCache();
        }

        /// <summary>
        /// Gets the path to the common rules file.
        /// </summary>
        /// <returns></returns>
        public string GetCommonRulesFilePath()
        {
            return Path.Combine(_commonRulesDir, "DocumentIdentifiers-Common.txt");
        }

        /// <summary>
        /// Gets the path to the local rules file.
        /// </summary>
        /// <returns></returns>
        public string GetLocalRulesFilePath()
        {
            return Path.Combine(_localRulesDir, "DocumentIdentifiers.txt");
        }

        private string LocalRulesFilePath
        {
            get
            {
                if (_localRulesFilePath == null)
                {
                    // The field is assigned before RegisterRules runs, so when RegisterRules reads
                    // LocalRulesFilePath it gets this value instead of registering again. Because
                    // the field stays set, a watcher stopped by Dispose is not restarted later.
                    _localRulesFilePath = GetLocalRulesFilePath();
                    RegisterRules();
                }

                return _localRulesFilePath;
            }
        }

        private string CommonRulesFilePath
        {
            get
            {
                return _commonRulesFilePath ?? (_commonRulesFilePath = GetCommonRulesFilePath());
            }
        }

        private CustomTitleRule[] Rules
        {
            get
            {
                // Union yields the local rules first, so a local rule for a process is tried
                // before any common rule.
                return _rules ?? (_rules = ReadRules(LocalRulesFilePath).Union(ReadRules(CommonRulesFilePath)).ToArray());
            }
        }

        /// <summary>Gets the document information.</summary>
        /// <param name="application">The application information.</param>
        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            lock (_thisLock)
            {
                if (Rules == null) return null;

                // Search for potential candidates in cache
                DocumentInfo cached = _recentFileCache.GetOrClearFromCache(application);
                if (cached != null) return cached;

                // Search for match from rules
                foreach (var rule in Rules.Where(x => string.Equals(application.ProcessName, x.ProcessName, StringComparison.OrdinalIgnoreCase)))
                {
                    string docGroupName = "";
                    string docName = "";
                    // A rule with both a match and a rename pattern must match the title, or the
                    // rule is skipped. Otherwise the first non-empty trimmed capture group is
                    // taken. For example, the pattern "^(.*) - Notepad$" on the title "a.txt -
                    // Notepad" gives "a.txt".
                    if (rule.MatchDocGroupName != null && rule.RenameDocGroupName != null)
                    {
                        string renameValue;
                        if (!TryRename(application.WindowTitle, rule.MatchDocGroupName, rule.RenameDocGroupName, out renameValue)) continue;
                        docGroupName = renameValue;
                    }
                    else
                    {
                        Match doDocGroupName = Regex.Match(application.WindowTitle, rule.MatchDocGroupName);
                        if (doDocGroupName.Success && doDocGroupName.Groups.Count >= 2)
                        {
                            for (int curGroup = 1; curGroup < doDocGroupName.Groups.Count; curGroup++)
                            {
                                docGroupName = doDocGroupName.Groups[curGroup].ToString().Trim();
                                if (!String.IsNullOrEmpty(docGroupName))
                                {
                                    break;
                                }
                            }
                        }
                    }
                    // Without a document-name pattern, the document name repeats the group name.
                    if (rule.MatchDocName != null)
                    {
                        if (rule.RenameDocName != null)
                        {
                            string renameValue;
                            if (!TryRename(application.WindowTitle, rule.MatchDocName, rule.RenameDocName, out renameValue)) continue;
                            docName = renameValue;
                        }
                        else
                        {
                            Match doDocName = Regex.Match(application.WindowTitle, rule.MatchDocName);
                            if (doDocName.Success && doDocName.Groups.Count >= 2)
                            {
                                for (int curGroup = 1; curGroup < doDocName.Groups.Count; curGroup++)
                                {
                                    docName = doDocName.Groups[curGroup].ToString().Trim();
                                    if (!String.IsNullOrEmpty(docName))
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        docName = docGroupName;
                    }

                    // A rule that leaves the group name empty falls through to the next rule, and
                    // null is returned if none succeeds.
                    if (!String.IsNullOrEmpty(docGroupName))
                    {
                        string fallbackValue = null;
                        if (_jumpListRecentFileRetriever.IsEnabled)
                        {
                            // Retrieve "initial value" for certain applications
                            (fallbackValue, bool hasJumpListFileEntry) = _jumpListRecentFileRetriever.GetRecentFilePathDocument(docGroupName, application.ProcessId.Value);
                            var jdoc = new DocumentInfo
                            {
                                DocumentGroupName = docGroupName,
                                DocumentName = fallbackValue ?? docName,
                                DocumentType = "document-path-full"
                            };

                            // Without a jump-list entry, the result is returned uncached, so the
                            // next call evaluates it again.
                            if (hasJumpListFileEntry)
                            {
                                // If the jump list has an entry for the document but it is not accessible on disk,
                                // the document is only cached once the retry limit has been exceeded
                                if (fallbackValue == null && !_recentFileCache.CheckJumpListFileRetryExceeded(true))
                                    return jdoc;

                                _recentFileCache.Cache(application, jdoc);
                            }
                            return jdoc;
                        }

                        // Otherwise just fallback on what we know from the title
                        var doc = new DocumentInfo
                        {
                            DocumentGroupName = docGroupName,
                            DocumentName = docName,
                            DocumentType = "document-path-full"
                        };

                        // The title-only result is cached for this application, and
                        // GetOrClearFromCache may return it on later calls.
                        _recentFileCache.Cache(application, doc);
                        return doc;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Regex.Replace calls the evaluator once per match, so matchCount shows whether the
        /// pattern matched at all. match.Result expands substitutions such as $1 in renameFormat.
        /// For example, the title "r.docx - Word", the pattern "^(.*) - Word$" and the format "Doc:
        /// $1" give "Doc: r.docx" and true. Text outside the matches is kept unchanged.
        /// </summary>
        private bool TryRename(string matchValue, string renameRegex, string renameFormat, out string renameResult)
        {
            int matchCount = 0;
            renameResult = Regex.Replace(
                input: matchValue,
                pattern: renameRegex,
                evaluator: match =>
                {
                    matchCount++;
                    return match.Result(renameFormat);
                });
            return matchCount > 0;
        }

        public void Dispose()
        {
            // This takes the same lock as GetDocument, so the watcher is not stopped partway
            // through a lookup.
            lock (_thisLock)
            {
                UnregisterRules();
            }
        }

        private void RegisterRules()
        {
            try
            {
                // Detaching any earlier watcher first leaves at most one FileChanged subscription.
                UnregisterRules();

                _fileWatcher = new CustomTitleFileWatcher(LocalRulesFilePath);
                _fileWatcher.Changed += this.FileChanged;
                _fileWatcher.Start();
            }
            catch (Exception x)
            {
                // If the watcher cannot start, the error is logged and the rules still load, but
                // edits to the file are not picked up.
                ApplicationLog.WriteError(x);
            }
        }

        /// <summary>
        /// Stop runs before the handler is detached, and the field is set to null, so a repeated
        /// call returns at once.
        /// </summary>
        private void UnregisterRules()
        {
            if (_fileWatcher == null) return;
            _fileWatcher.Stop();
            _fileWatcher.Changed -= this.FileChanged;
            _fileWatcher = null;
        }

        private void FileChanged(object sender, EventArgs e)
        {
            // Only the local file is watched, so changes to the common file take effect after a
            // local change clears the rules.
            lock (_thisLock)
            {
                _rules = null;
            }
        }

        /// <summary>
        /// A missing file leaves result empty and yields no rules. A line becomes a rule only if it
        /// does not start with "#" and has a tab after its first character. Columns are 0 process
        /// name, 1 group pattern, 2 document-name pattern, 4 group rename format and 6
        /// document-name rename format. Columns 3 and 5 are not read.
        /// </summary>
        private static CustomTitleRule[] ReadRules(string filePath)
        {
            try
            {
                string result = "";
                IOHelper.PerformIOActionWithRetry(() =>
                {
                    if (File.Exists(filePath))
                    {
                        result = File.ReadAllText(filePath, Encoding.UTF8);
                    }
                });
                // For example, "notepad\t(.*) - Notepad" yields process "notepad" and a group
                // pattern, with every other field null.
                return result.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(x => !x.StartsWith("#"))
                    .Where(x => x.IndexOfAny(new[] {'\t'}) > 0)
                    .Select(x =>
                    {
                        var values = x.Split('\t');
                        return new CustomTitleRule
                        {
                            ProcessName = values[0].Trim(),
                            MatchDocGroupName = values[1].Trim(),
                            RenameDocGroupName = GetRuleField(values, 4),
                            MatchDocName = GetRuleField(values, 2),
                            RenameDocName = GetRuleField(values, 6),
                        };
                    }).ToArray();
            }
            catch (Exception x)
            {
                // Any failure while reading or parsing drops every rule from this file, instead of
                // keeping only the rules that parsed.
                ApplicationLog.WriteError(x);
                return new CustomTitleRule[0];
            }
        }

        /// <summary>
        /// Returns null for a column beyond the end of the line or one that is blank after
        /// trimming, so empty optional columns count as absent. For example, three columns and
        /// index 4 give null.
        /// </summary>
        internal static string GetRuleField(string[] values, int index)
        {
            if (values.Length <= index) return null;
            string result = values[index]?.Trim();
            if (result == null || string.IsNullOrEmpty(result)) return null;
            return result;
        }

        /// <summary>
        /// Each instance holds one parsed line of a rules file. The match properties are regex
        /// patterns, and the rename properties are Result substitution formats.
        /// </summary>
        private class CustomTitleRule
        {
            public string ProcessName { get; set; }

            public string MatchDocGroupName { get; set; }

            public string MatchDocName { get; set; }

            public string RenameDocGroupName { get; set; }

            public string RenameDocName { get; set; }
        }
    }
}
