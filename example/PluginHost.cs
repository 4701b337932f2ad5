using System.Reflection;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Example;

/// <summary>Does the host's part: loads plug-in assemblies, runs their configurators, builds the services and creates the plug-in classes.</summary>
public sealed class PluginHost : IDisposable
{
    public IServiceProvider Services { get; }
    public IReadOnlyList<object> Plugins { get; }
    public GlobalAppSettings Settings => Services.GetRequiredService<GlobalAppSettings>();

    private PluginHost(IServiceProvider services, IReadOnlyList<object> plugins)
    {
        Services = services;
        Plugins = plugins;
    }

    /// <summary>Loads the named plug-in assemblies that lie beside this program, or all of them when none is named.</summary>
    public static PluginHost Load(string dataDir, params string[] assemblyNames)
    {
        var assemblies = Directory.GetFiles(AppContext.BaseDirectory, "*Plugins.*.dll")
            .Where(f => assemblyNames.Length == 0 || assemblyNames.Contains(Path.GetFileNameWithoutExtension(f)))
            .Select(Assembly.LoadFrom)
            .ToArray();
        var services = new ServiceCollection();
        services.AddSingleton(new GlobalAppSettings(dataDir));
        services.AddLogging();
        foreach (var assembly in assemblies)
        {
            var context = new PluginContext
            {
                AssemblyDir = Path.GetDirectoryName(assembly.Location),
                ContentDir = Path.Combine(dataDir, "Plugins", assembly.GetName().Name!),
            };
            foreach (var type in PublicClasses(assembly).Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t)))
            {
                var parameters = type.GetConstructors()[0].GetParameters();
                var configurator = (IServiceConfigurator)Activator.CreateInstance(type, parameters.Length == 0 ? [] : [context])!;
                configurator.ConfigureServices(services);
            }
        }
        var provider = services.BuildServiceProvider();
        var plugins = assemblies.SelectMany(PublicClasses)
            .Where(t => t.GetCustomAttribute<PluginAttribute>() != null)
            .Select(t => ActivatorUtilities.CreateInstance(provider, t))
            .ToArray();
        return new PluginHost(provider, plugins);
    }

    /// <summary>Asks the document retrievers in their call order; the first answer wins.</summary>
    public (DocumentInfo Document, string Retriever) GetDocument(ApplicationInfo application)
    {
        var retrievers = Services.GetServices<IDocumentRetreiver>()
            .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0);
        foreach (var retriever in retrievers)
        {
            var document = retriever.GetDocument(application);
            if (document != null)
                return (document, retriever.GetType().Name);
        }
        return (null, null);
    }

    /// <summary>Asks every status provider; the answers that are not null.</summary>
    public IEnumerable<(ApplicationStatus Status, string Provider)> GetStatuses(ActiveProcess process, nint windowHandle) =>
        Services.GetServices<IApplicationStatusProvider>()
            .Select(p => (Status: p.GetApplicationStatus(process, windowHandle), Provider: p.GetType().Name))
            .Where(a => a.Status != null)
            .Select(a => (a.Status.Value, a.Provider))
            .ToArray();

    private static IEnumerable<Type> PublicClasses(Assembly assembly) =>
        assembly.GetExportedTypes().Where(t => t.IsClass && !t.IsAbstract);

    public void Dispose()
    {
        foreach (var plugin in Plugins.OfType<IDisposable>())
            plugin.Dispose();
        (Services as IDisposable)?.Dispose();
    }
}
