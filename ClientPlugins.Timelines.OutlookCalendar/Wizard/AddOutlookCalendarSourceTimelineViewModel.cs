using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using JetBrains.Annotations;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    /// <summary>The add-timeline page: lists Outlook's calendar folders and saves the checked ones on the timeline.</summary>
    [UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private string title;
        private bool useCategories;
        /// <summary>
        /// Starts as an empty array so the selection check in TryCreateAndAddTimeline still works
        /// when listing the folders failed.
        /// </summary>
        private OutlookCalendarModelItem[] calendarList = [];
        private Exception error;
        private bool noCalendarsSelectedMessageVisible;

        public string Title
        {
            get => title;
            set
            {
                // The setters raise PropertyChanged only when the value actually changes.
                if (title == value)
                    return;
                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public bool UseCategories
        {
            get => useCategories;
            set
            {
                if (useCategories == value)
                    return;
                useCategories = value;
                OnPropertyChanged(nameof(UseCategories));
            }
        }

        public OutlookCalendarModelItem[] CalendarList
        {
            get => calendarList;
            set
            {
                // Arrays compare by reference, so assigning a new array always notifies, even with
                // the same contents.
                if (calendarList == value)
                    return;
                calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        public Exception Error
        {
            get => error;
            set
            {
                if (error == value)
                    return;
                error = value;
                OnPropertyChanged(nameof(Error));
            }
        }

        public bool NoCalendarsSelectedMessageVisible
        {
            get => noCalendarsSelectedMessageVisible;
            set
            {
                if (noCalendarsSelectedMessageVisible == value)
                    return;
                noCalendarsSelectedMessageVisible = value;
                OnPropertyChanged(nameof(NoCalendarsSelectedMessageVisible));
            }
        }

        public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory)
        {
            this.timelineFactory = timelineFactory;
            // Both start with the translated default. When a timeline is being edited,
            // OnViewLoaded replaces Title with its name.
            Name = Translation.Current["OutlookCalendar_New"];
            Title = Translation.Current["OutlookCalendar_New"];
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            // A null EditedTimeline means a new timeline is being added. Any other timeline type
            // makes this cast throw.
            var editedTimeline = (OutlookCalendarTimeline)State.EditedTimeline;
            if (editedTimeline != null)
            {
                Title = editedTimeline.DisplayName;
                UseCategories = editedTimeline.UseCategories;
            }

            try
            {
                // Folders already stored on the edited timeline are pre-checked, matched by folder
                // Id. If Outlook cannot be read, the error is logged and exposed through Error,
                // and CalendarList keeps its previous value.
                CalendarList = OutlookCalendarImporter.GetAllCalendarFolders().Select(folder => new OutlookCalendarModelItem
                {
                    OutlookCalendarFolder = folder,
                    IsChecked = editedTimeline != null && editedTimeline.OutlookCalendars.Any(c => c.OutlookCalendarId == folder.Id),
                }).ToArray();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                Error = ex;
            }
        }

        /// <summary>
        /// Saving happens when the user moves on. Returning false keeps the wizard on this page.
        /// </summary>
        public override Task<bool> CanMoveToNextPage() => Task.FromResult(TryCreateAndAddTimeline());

        private bool TryCreateAndAddTimeline()
        {
            var selectedCalendars = CalendarList.Where(c => c.IsChecked).ToArray();
            // An empty selection shows the message and blocks the save.
            if (!selectedCalendars.Any())
            {
                NoCalendarsSelectedMessageVisible = true;
                return false;
            }
            NoCalendarsSelectedMessageVisible = false;

            var timeline = State.EditedTimeline == null
                ? (OutlookCalendarTimeline)timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.SourceTypeName)
                : (OutlookCalendarTimeline)State.EditedTimeline;
            // Only a new timeline gets an empty source address and this plugin's source type name.
            // Edited timelines keep theirs.
            if (State.EditedTimeline == null)
            {
                timeline.SourceAddress = "";
                timeline.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;
            }

            // An empty title falls back to the translated default name.
            timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["OutlookCalendar_New"] : Title;
            timeline.UseCategories = UseCategories;
            // The checked folders replace the stored list as a whole; nothing is merged with it.
            timeline.OutlookCalendars = selectedCalendars.Select(c => new OutlookCalendar
            {
                Name = c.OutlookCalendarFolder.Name,
                OutlookCalendarId = c.OutlookCalendarFolder.Id,
                Color = RandomColorGenerator.GetRandomColor(c.OutlookCalendarFolder.Name),
            }).ToList();

            // State.AddTimeline registers a new timeline; State.UpdateTimeline writes back the one
            // being edited.
            if (State.EditedTimeline == null)
                State.AddTimeline(timeline);
            else
                State.UpdateTimeline(timeline);
            return true;
        }

        /// <summary>
        /// This is a single-page wizard, so there is no next page.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;

        public override bool IsLastPage => true;
    }
}
