using System.Reflection;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace Example;

/// <summary>Does the host's part: loads plug-in assemblies, runs their configurators, builds the services and creates the plug-in classes.</summary>
public sealed class PluginHost : IDisposable
{
    public IServiceProvider Services { get; }
    public IReadOnlyList<object> Plugins { get; }
    public GlobalAppSettings Settings => Services.GetRequiredService<GlobalAppSettings>();
    public TimelineRegistry Registry => Services.GetRequiredService<TimelineRegistry>();

    private PluginHost(IServiceProvider services, IReadOnlyList<object> plugins)
    {
        Services = services;
        Plugins = plugins;
    }

    /// <summary>Loads the named plug-in assemblies that lie beside this program, or all of them when none is named.</summary>
    public static PluginHost Load(string dataDir, params string[] assemblyNames)
    {
        // Names are matched against the file name without ".dll", case-sensitively. A name with no
        // matching file is silently skipped.
        var contexts = Directory.GetFiles(AppContext.BaseDirectory, "*Plugins.*.dll")
            .Where(f => assemblyNames.Length == 0 || assemblyNames.Contains(Path.GetFileNameWithoutExtension(f)))
            .Select(Assembly.LoadFrom)
            .ToDictionary(a => a, a => new PluginContext
            {
                Spec = a.GetName().Name,
                AssemblyDir = Path.GetDirectoryName(a.Location),
                ContentDir = Path.Combine(dataDir, "Plugins", a.GetName().Name!),
            });
        // The host's own services are registered before the configurators run. A plug-in that
        // registers the same service type later wins when a single instance is resolved.
        var services = new ServiceCollection();
        var registry = new TimelineRegistry();
        services.AddSingleton(new GlobalAppSettings(dataDir));
        services.AddLogging();
        services.AddSingleton(registry);
        // The registry is one instance under every interface, so timeline types and factories
        // registered through any of them are shared.
        services.AddSingleton<ITimelineTypeRegistry>(registry);
        services.AddSingleton<ISourceTypeRegistry>(registry);
        services.AddSingleton<ITimelineFactory>(registry);
        services.AddSingleton<ITimelineEntityFactory>(registry);
        services.AddSingleton<ITranslator, Translator>();
        services.AddSingleton<TimelinesMessageClient>();
        foreach (var (assembly, context) in contexts)
        {
            foreach (var type in PublicClasses(assembly).Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t)))
            {
                // Only the first constructor is looked at. A configurator with parameters receives
                // just the context.
                var parameters = type.GetConstructors()[0].GetParameters();
                var configurator = (IServiceConfigurator)Activator.CreateInstance(type, parameters.Length == 0 ? [] : [context])!;
                configurator.ConfigureServices(services);
            }
        }
        // The provider is built once, after every configurator has run. Registrations made later
        // are not seen.
        var provider = services.BuildServiceProvider();
        // Plug-in classes are created now, at load, and not on first use.
        var plugins = contexts.SelectMany(c => PublicClasses(c.Key)
                .Where(t => t.GetCustomAttribute<PluginAttribute>() != null)
                .Select(t => CreatePlugin(provider, t, c.Value)))
            .ToArray();
        return new PluginHost(provider, plugins);
    }

    // A plug-in class gets its services, its own context, and a Func<T> for each factory it asks for.
    private static object CreatePlugin(IServiceProvider provider, Type type, PluginContext context)
    {
        // Only the context and Func<T> arguments are supplied here. ActivatorUtilities resolves
        // the other parameters from the provider.
        var arguments = type.GetConstructors()[0].GetParameters().Select(p => p.ParameterType)
            .Select(t => t == typeof(PluginContext) ? context
                : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Func<>)
                    ? typeof(PluginHost).GetMethod(nameof(Factory), BindingFlags.NonPublic | BindingFlags.Static)!.MakeGenericMethod(t.GetGenericArguments()).Invoke(null, [provider])
                    : null)
            .Where(a => a != null)
            .ToArray();
        return ActivatorUtilities.CreateInstance(provider, type, arguments!);
    }

    /// <summary>
    /// The service is resolved on each call, not when the plug-in is built.
    /// </summary>
    private static Func<T> Factory<T>(IServiceProvider provider) => () => provider.GetRequiredService<T>();

    /// <summary>A new timeline from the factory registered under the key, its typed properties set from the JSON (others go to Properties).</summary>
    public Timeline CreateTimeline(string key, string json)
    {
        var timeline = Registry.Create(key, key);
        foreach (var property in JObject.Parse(json).Properties())
        {
            // Property lookup is case-sensitive. Unknown or read-only names end up in Properties.
            var typed = timeline.GetType().GetProperty(property.Name);
            if (typed is { CanWrite: true })
                typed.SetValue(timeline, property.Value.ToObject(typed.PropertyType));
            else
                timeline.Properties[property.Name] = property.Value.ToObject<object>()!;
        }
        return timeline;
    }

    /// <summary>Asks the timeline's day-view loader for from..to and waits for its answer.</summary>
    public (DayViewLoadResult Result, Exception Error) LoadDay(Timeline timeline, DateTime from, DateTime to)
    {
        // TrySetResult keeps a second callback from throwing.
        var done = new TaskCompletionSource<(DayViewLoadResult, Exception)>();
        Registry.GetDayViewLoader(timeline).BeginLoad(new Dictionary<Timeline, object> { [timeline] = timeline.Timestamp }, from, to,
            (results, error) => done.TrySetResult((results?.GetValueOrDefault(timeline), error)));
        // This blocks the calling thread for up to a minute.
        return done.Task.Wait(TimeSpan.FromMinutes(1)) ? done.Task.Result : throw new TimeoutException("The day-view loader did not answer.");
    }

    /// <summary>Asks the document retrievers in their call order; the first answer wins.</summary>
    public (DocumentInfo Document, string Retriever) GetDocument(ApplicationInfo application)
    {
        // Retrievers without the attribute count as CallOrder 0. OrderBy is stable, so ties keep
        // registration order.
        var retrievers = Services.GetServices<IDocumentRetreiver>()
            .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0);
        foreach (var retriever in retrievers)
        {
            var document = retriever.GetDocument(application);
            if (document != null)
                return (document, retriever.GetType().Name);
        }
        // Both parts are null when no retriever answers.
        return (null, null);
    }

    /// <summary>Asks every status provider; the answers that are not null.</summary>
    public IEnumerable<(ApplicationStatus Status, string Provider)> GetStatuses(ActiveProcess process, nint windowHandle) =>
        Services.GetServices<IApplicationStatusProvider>()
            .Select(p => (Status: p.GetApplicationStatus(process, windowHandle), Provider: p.GetType().Name))
            .Where(a => a.Status != null)
            .Select(a => (a.Status.Value, a.Provider))
            .ToArray();

    private static IEnumerable<Type> PublicClasses(Assembly assembly)
    {
        Type[] types;
        try
        {
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            // Views need WPF, which doesn't load here; the types the host starts do.
            types = e.Types.OfType<Type>().ToArray();
        }
        // Only public, concrete classes can be configurators or plug-ins.
        return types.Where(t => t.IsPublic && t.IsClass && !t.IsAbstract);
    }

    public void Dispose()
    {
        // Plug-ins are disposed before the provider, because they may still hold its services.
        foreach (var plugin in Plugins.OfType<IDisposable>())
            plugin.Dispose();
        (Services as IDisposable)?.Dispose();
    }
}
