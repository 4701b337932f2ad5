/*
 * Adds two settings to the plugin Timeline base, a group color and the calendars to show, each
 * stored in the inherited Properties under a string key.
 */
using System;
using ClientPlugins.Timelines.GoogleCalendar.Properties;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar {
    public class GoogleCalendarTimeline : Timeline {
        public int GroupColor {
            // The getter and setter share the key "GroupColor"; if the two strings differ, a
            // written value is never read back.
            get { return GetPropertyValueOrDefault<int>("GroupColor"); }
            set { Properties["GroupColor"] = value; }
        }

        public string[] CalendarsToShow {
            get {
                return GetPropertyValueOrDefault<string[]>("CalendarsToShow");
            }
            set { Properties["CalendarsToShow"] = value; }
        }

        /// <summary>
        /// Passes all four arguments straight to the base and sets neither setting.
        /// </summary>
        public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : 
            base(timelineType, typeName, genericTypeName, getDefaultDisplayName) {
        }
    }
}
