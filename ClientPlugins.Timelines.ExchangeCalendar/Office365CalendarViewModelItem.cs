using System.ComponentModel;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>A calendar of the account, as the wizard lists it to be chosen.</summary>
    public class Office365CalendarViewModelItem : INotifyPropertyChanged
    {
        private bool isChecked;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The color string built from the calendar's ARGB value. Calendars without a color get the
        /// default calendar color.
        /// </summary>
        public string CalendarColor { get; set; }

        public bool IsChecked
        {
            get => isChecked;
            set
            {
                // PropertyChanged fires only when the value actually changes.
                if (isChecked == value)
                    return;
                isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }
    }
}
