/*
 * Timeline subclass whose settings live in the base Properties dictionary; each getter writes a
 * default back when the stored value is missing.
 */
using Finkit.ManicTime.Plugins.Timelines;
using System;
using System.Collections.Generic;

namespace ClientPlugins.Timelines.OutlookCalendar;

	public class OutlookCalendarTimeline : Timeline
	{
		public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
		{

		}

		public List<OutlookCalendar> OutlookCalendars
		{
			get
			{
				// This literal key must match nameof(OutlookCalendars), which the setter uses.
				var value = GetPropertyValueOrDefault<List<OutlookCalendar>>("OutlookCalendars");
				if (value == null)
				{
					// Stores the new list through the setter, so items added to the returned list
					// sit in the stored instance.
					value = OutlookCalendars = new List<OutlookCalendar>();
				}

				return value;
			}

			set
			{
				Properties[nameof(OutlookCalendars)] = value;
			}
		}

		public bool UseCategories
		{
			get
			{
				var value = GetPropertyValueOrDefault<bool?>("UseCategories");
				if (value == null)
				{
					const bool defaultValue = false;
					UseCategories = defaultValue;
					return defaultValue;
				}

				return value.Value;
			}

			set
			{
				Properties[nameof(UseCategories)] = value;
			}
		}
	}
