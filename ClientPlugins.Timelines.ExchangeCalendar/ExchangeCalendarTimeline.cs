/*
 * Timeline subclass that keeps each setting in the base class's Properties collection, keyed by
 * the property's own name and read back through GetPropertyValueOrDefault. It stores display
 * color, calendar selection and persisted authentication state.
 */
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public class ExchangeCalendarTimeline : Timeline
	{
		/// <summary>The key the plug-in registers its timeline type and source type under.</summary>
		public const string SourceType = "ExchangeCalendar/0";

		public int Color
		{
			get => GetPropertyValueOrDefault<int>( nameof( Color ) );
			// Keys come from nameof, so renaming a property changes its key and values stored
			// under the old name no longer match.
			set => Properties[ nameof( Color ) ] = value;
		}

		public string AccessToken
		{
			get => GetPropertyValueOrDefault<string>( nameof( AccessToken ) );
			set => Properties[ nameof( AccessToken ) ] = value;
		}

		/// <summary>
		/// Paired with SerializedTokenCacheFormat, which records the serialization this cache blob
		/// uses.
		/// </summary>
		public int[] SerializedTokenCache
		{
			get => GetPropertyValueOrDefault<int[]>( nameof( SerializedTokenCache ) );
			set => Properties[ nameof( SerializedTokenCache ) ] = value;
		}

		/// <summary>
		/// Kept as a string, so callers parse and format the time themselves.
		/// </summary>
		public string ValidUntilUtc
		{
			get => GetPropertyValueOrDefault<string>( nameof( ValidUntilUtc ) );
			set => Properties[ nameof( ValidUntilUtc ) ] = value;
		}

		public string SerializedTokenCacheFormat
		{
			get => GetPropertyValueOrDefault<string>( nameof( SerializedTokenCacheFormat ) );
			set => Properties[ nameof( SerializedTokenCacheFormat ) ] = value;
		}

		public string ExchangeCalendarId
		{
			get => GetPropertyValueOrDefault<string>( nameof( ExchangeCalendarId ) );
			set => Properties[ nameof( ExchangeCalendarId ) ] = value;
		}


		public string[] SelectedCalendars
		{
			get => GetPropertyValueOrDefault<string[]>( nameof( SelectedCalendars ) );
			set => Properties[ nameof( SelectedCalendars ) ] = value;
		}

		public ExchangeCalendarTimeline( TimelineType timelineType, string typeName, string genericTypeName, System.Func<Timeline, string> getDefaultDisplayName ) : base( timelineType, typeName, genericTypeName, getDefaultDisplayName )
		{

		}
	}
}
