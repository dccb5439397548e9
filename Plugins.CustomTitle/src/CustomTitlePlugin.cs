/*
 * Keeps the jump-list retriever's enabled flag in step with global settings and prepares an
 * IntelliJ titles rules file for the custom-title retriever. On construction the plugin applies
 * the current settings snapshot, subscribes for later changes, moves a customised rules file from
 * the data directory to the retriever's local rules path, then writes Resource.DefaultString there
 * if no file exists. The configurator registers single shared retriever instances.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.CustomTitle;

[Plugin]
public class CustomTitlePlugin : IDisposable
{
    private readonly CustomTitleRetreiver _customTitleRetreiver;
    private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;

    private readonly IDisposable _settingsSubscription;

    public CustomTitlePlugin(
        GlobalAppSettings appSettings,
        JumpListRecentFileRetriever jumpListRecentFileRetriever,
        CustomTitleRetreiver customTitleRetreiver)
    {
        _jumpListRecentFileRetriever = jumpListRecentFileRetriever;

        var settingsSnapshot = appSettings.GetSnapshot();
        _customTitleRetreiver = customTitleRetreiver;

        // The subscription is kept so Dispose can detach the handler.
        _settingsSubscription = appSettings.SafeSubscribe(UpdateSettings);

        UpdateSettings(settingsSnapshot);
        // Migration runs first, so the default text is written only if no file ended up at the
        // local path.
        InitializeIntelijSettings(System.IO.Path.Combine(settingsSnapshot.DataDir(), "intellij-titles.ini"), _customTitleRetreiver.GetLocalRulesFilePath());
        SafeInitializeIntellijRules(_customTitleRetreiver.GetLocalRulesFilePath());
    }

    private void UpdateSettings(IGlobalAppSettingsSnapshot appSettingsSnapshot)
    {
        // A null value is treated as false, leaving the jump-list retriever disabled.
        var isJumplistEnabled = appSettingsSnapshot.Get<bool?>("is_jumplist_titles_retriever_enabled");
        _jumpListRecentFileRetriever.SetIsEnabled(isJumplistEnabled.GetValueOrDefault());
    }

    private void InitializeIntelijSettings(string originalFile, string newFilePath)
    {
        try
        {
            if (!File.Exists(originalFile))
                return;

            // A data-directory file matching the default text holds nothing custom, so it is
            // deleted rather than moved.
            var wasEmpty = File.ReadAllText(originalFile) == Resource.DefaultString;
            if (wasEmpty)
            {
                File.Delete(originalFile);
            }
            else
            {
                // A destination holding only the default text gives way to the older customised
                // file; a customised destination is kept and the old file stays where it is.
                if (File.Exists(newFilePath) && File.ReadAllText(newFilePath) == Resource.DefaultString)
                    File.Delete(newFilePath);

                if (!File.Exists(newFilePath))
                {
                    CreateFileDirIfDoesNotExist(newFilePath);
                    // File.Move needs the target to be absent, which the checks above ensure.
                    File.Move(originalFile, newFilePath);
                }
            }
        }
        catch (Exception exception)
        {
            // Errors are logged and swallowed so plugin construction still completes.
            ApplicationLog.WriteError(exception);
        }
    }

    private void SafeInitializeIntellijRules(string customPath)
    {
        try
        {
            if (File.Exists(customPath))
                return;

            CreateFileDirIfDoesNotExist(customPath);
            File.WriteAllText(customPath, Resource.DefaultString);
            ApplicationLog.WriteInfo("intellij_titles.ini: {0}", customPath);
        }
        catch (Exception exception)
        {
            ApplicationLog.WriteError(exception);
        }
    }

    private static void CreateFileDirIfDoesNotExist(string filePath)
    {
        string directory = Path.GetDirectoryName(filePath);
        if (directory != null)
        {
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }
    }

    public void Dispose()
    {
        _settingsSubscription.Dispose();
        _customTitleRetreiver.Dispose();
    }
}

public class CustomTitlePluginServiceConfigurator : IServiceConfigurator
{
    private readonly PluginContext pluginContext;

    public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
    {
        this.pluginContext = pluginContext;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        var jumpListRecentFileRetriever = new JumpListRecentFileRetriever();
        // The same jump-list instance goes to the title retriever and into the container, so the
        // plugin's SetIsEnabled reaches the object the title retriever holds.
        var documentRetreiver = new CustomTitleRetreiver(pluginContext.AssemblyDir, pluginContext.ContentDir, jumpListRecentFileRetriever);

        services.AddSingleton(jumpListRecentFileRetriever);
        // One object is registered under both the interface and its concrete type.
        services.AddSingleton<IDocumentRetreiver>(documentRetreiver);
        services.AddSingleton(documentRetreiver);
    }
}
