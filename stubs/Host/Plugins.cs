// Stand-in for the host: how it finds and starts plug-ins (configurators, plug-in classes, their folders).
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    /// <summary>Each plug-in assembly's configurators add its services before the host builds its provider.</summary>
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    /// <summary>Marks a class the host creates once its services are built.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    /// <summary>Which plug-in this is (its assembly's name), where its assembly lies and where it may keep its own files.</summary>
    public class PluginContext
    {
        public string Spec { get; init; }
        public string AssemblyDir { get; init; }
        public string ContentDir { get; init; }
    }
}
