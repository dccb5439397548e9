/*
 * A wizard row that pairs an Outlook folder with a checked flag. Only IsChecked raises
 * PropertyChanged; replacing OutlookCalendarFolder notifies no bound view.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    /// <summary>
    /// An Outlook calendar folder that the wizard offers for checking.
    /// </summary>
    public class OutlookCalendarModelItem : INotifyPropertyChanged
    {
        private bool _isChecked;

        public event PropertyChangedEventHandler PropertyChanged;

        public OutlookCalendarFolder OutlookCalendarFolder { get; set; }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // Setting the same value again returns without raising an event.
                if (_isChecked == value)
                    return;
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }
    }
}
