/*
 * Code-behind for the wizard view; the constructor only loads the layout defined in its XAML.
 */
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Common;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public partial class AddOutlookCalendarSourceTimelineView : ViewControl
    {
        public AddOutlookCalendarSourceTimelineView()
        {
            InitializeComponent();
        }
    }
}
