/*
 * Holds one selectable calendar entry for data binding: a checked flag, an id, a name and a color.
 * Each setter stores the new value and raises PropertyChanged only when it differs from the stored
 * one, passing a string from StringTable as the changed property name.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365CalendarViewModelItem : INotifyPropertyChanged
{
    private bool isChecked;

    private string id;

    private string name;

    private Color calendarColor;

    public bool IsChecked
    {
        get
        {
            return isChecked;
        }
        set
        {
            // Re-assigning the current value raises no event, so bound views are not refreshed
            // needlessly.
            if (isChecked != value)
            {
                isChecked = value;
                OnPropertyChanged(StringTable.Lookup(10953));
            }
        }
    }

    public string Id
    {
        get
        {
            return id;
        }
        set
        {
            // String inequality compares contents, so an equal but separate string instance raises
            // no event.
            if (id != value)
            {
                id = value;
                OnPropertyChanged(StringTable.Lookup(10663));
            }
        }
    }

    public string Name
    {
        get
        {
            return name;
        }
        set
        {
            if (name != value)
            {
                name = value;
                OnPropertyChanged(StringTable.Lookup(10528));
            }
        }
    }

    public Color CalendarColor
    {
        get
        {
            return calendarColor;
        }
        set
        {
            if (calendarColor != value)
            {
                calendarColor = value;
                OnPropertyChanged(StringTable.Lookup(10607));
            }
        }
    }

    /// <summary>
    /// The empty delegate means the event always has at least one handler.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged = delegate { };

    protected void OnPropertyChanged(string propertyName)
    {
        this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
