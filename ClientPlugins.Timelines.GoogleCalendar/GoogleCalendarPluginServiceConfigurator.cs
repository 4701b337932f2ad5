/*
 * Registers the plugin's services with dependency injection: shared singletons for the calendar
 * service, loader, importer and fetcher, and a transient wizard view model.
 */
using Microsoft.Extensions.DependencyInjection;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext) : IServiceConfigurator
{
	private readonly PluginContext context = pluginContext;

	public void ConfigureServices(IServiceCollection services)
	{
		// Built eagerly here because it needs the plugin's content directory.
		services.AddSingleton<GoogleCalendarService>(new GoogleCalendarService(context.ContentDir));
		services.AddSingleton<GoogleCalendarDayViewLoader>();
		services.AddSingleton<GoogleCalendarImporter>();
		services.AddSingleton<GoogleCalendarActivityFetcher>();
		// Transient, so each resolve yields a fresh view model.
		services.AddTransient<Wizard.AddGoogleCalendarTimelineViewModel>();
	}
}
