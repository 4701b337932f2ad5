/*
 * Sets up custom-title rules when the plugin is constructed. It first migrates the rules file from
 * the data directory to the title retriever's local rules path. It then applies the jump-list
 * setting and re-applies it on each settings change, and finally creates an empty rules file if
 * none exists. Any step that throws is logged rather than rethrown.
 */
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using JetBrains.Annotations;

namespace Plugins.CustomTitle;

[Plugin]
[UsedImplicitly]
public class CustomTitlePlugin : IDisposable
{
    private readonly CustomTitleRetreiver _customTitleRetreiver;
    private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
    private readonly IDisposable _subscription;

    public CustomTitlePlugin(GlobalAppSettings appSettings, JumpListRecentFileRetriever jumpListRecentFileRetriever, CustomTitleRetreiver customTitleRetreiver)
    {
        _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        _customTitleRetreiver = customTitleRetreiver;

#pragma warning disable CA1031
        try
        {
            var settings = appSettings.GetSnapshot();

            // Move the rules file from the older location to the new location
            MoveCustomTitleRulesFileFromOlderVersion(Path.Combine(settings.DataDir(), "CustomTitle.json"), _customTitleRetreiver.GetLocalRulesFilePath());

            // Applying the current snapshot once here sets the retriever's state before any change
            // notification arrives.
            OnChange(settings);
            _subscription = appSettings.SafeSubscribe(OnChange);

            EnsureUserCanWriteIfFileExists(_customTitleRetreiver.GetLocalRulesFilePath());
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }
#pragma warning restore CA1031
    }

    private void OnChange(IGlobalAppSettingsSnapshot appSettings)
    {
        // A missing setting reads as null, which the next line treats as disabled.
        var isJumpListRetrieverEnabled = appSettings.Get<bool?>("EnableJumpListRecentlyUsableFileRetriever");

        _jumpListRecentFileRetriever.SetIsEnabled(isJumpListRetrieverEnabled ?? false);
    }

    private void MoveCustomTitleRulesFileFromOlderVersion(string olderCustomTitleRulesFilePath, string customTitleRulesFilePath)
    {
        try
        {
            // Nothing to migrate when no file exists at the old location.
            if (!File.Exists(olderCustomTitleRulesFilePath))
            {
                return;
            }

            // Only an exact text match with the empty template counts as empty; any other content,
            // even whitespace changes, is treated as user rules.
            var isEmptyFile = File.ReadAllText(olderCustomTitleRulesFilePath) == Resource.EmptyJsonFileData;

            if (isEmptyFile)
            {
                File.Delete(olderCustomTitleRulesFilePath);
                return;
            }

            // With no file at the new location, the old file is moved there as is.
            if (!File.Exists(customTitleRulesFilePath))
            {
                CreateParentFolderIfNotExists(customTitleRulesFilePath);
                File.Move(olderCustomTitleRulesFilePath, customTitleRulesFilePath);
                return;
            }

            // When both files exist, the old file replaces the new one only if the new one is
            // still the empty template; otherwise the old file stays where it is.
            if (File.ReadAllText(customTitleRulesFilePath) == Resource.EmptyJsonFileData)
            {
                File.Delete(customTitleRulesFilePath);
                File.Move(olderCustomTitleRulesFilePath, customTitleRulesFilePath);
            }
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }
    }

    /// <summary>
    /// Writes the empty template only when no file exists, so the user has a file to edit; an
    /// existing file is left unchanged.
    /// </summary>
    private void EnsureUserCanWriteIfFileExists(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                return;
            }

            CreateParentFolderIfNotExists(filePath);

            File.WriteAllText(filePath, Resource.EmptyJsonFileData);

            ApplicationLog.WriteInfo("Rules file '{0}' exists, user can edit on this location.", filePath);
        }
        catch (Exception e)
        {
            ApplicationLog.WriteError(e);
        }
    }

    private static void CreateParentFolderIfNotExists(string filePath)
    {
        var parent = Path.GetDirectoryName(filePath);
        // GetDirectoryName returns null for a root path, so no folder is created then.
        if (parent != null &&
            !Directory.Exists(parent))
        {
            Directory.CreateDirectory(parent);
        }
    }

    public void Dispose()
    {
        _subscription.Dispose();
        _customTitleRetreiver.Dispose();
    }
}
