/*
 * A row of the wizard's calendar list. Each setter stores its value and raises PropertyChanged
 * only when the new value differs, so bound views refresh only on a real change.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard;

/// <summary>A calendar of the Google account as the add/edit wizard lists it, to be checked for the timeline.</summary>
public class GoogleCalendarListItem : INotifyPropertyChanged
{
    private bool isChecked;
    private string id;
    private string summary;
    private string description;
    private Brush backgroundColor;

    public bool IsChecked
    {
        get => isChecked;
        set
        {
            if (isChecked != value)
            {
                isChecked = value;
                OnPropertyChanged(nameof(IsChecked));
            }
        }
    }

    public string Id
    {
        get => id;
        set
        {
            // Strings compare by value, so setting the same text again raises no event.
            if (id != value)
            {
                id = value;
                OnPropertyChanged(nameof(Id));
            }
        }
    }

    public string Summary
    {
        get => summary;
        set
        {
            if (summary != value)
            {
                summary = value;
                OnPropertyChanged(nameof(Summary));
            }
        }
    }

    public string Description
    {
        get => description;
        set
        {
            if (description != value)
            {
                description = value;
                OnPropertyChanged(nameof(Description));
            }
        }
    }

    public Brush BackgroundColor
    {
        get => backgroundColor;
        set
        {
            // Brushes compare by reference, so a new brush of the same colour still raises the
            // event.
            if (backgroundColor != value)
            {
                backgroundColor = value;
                OnPropertyChanged(nameof(BackgroundColor));
            }
        }
    }

    /// <summary>
    /// The event starts with an empty handler, so raising it with no subscribers does nothing.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged = delegate { };

    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
