using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Markup;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard;

public class AddExchangeCalendarSourceTimelineView : Finkit.ManicTime.Client.Main.Views.ViewControl, IComponentConnector
{
    private bool contentLoaded;

    public AddExchangeCalendarSourceTimelineView()
    {
        InitializeComponent();
    }

    [DebuggerNonUserCode]
    [GeneratedCode("PresentationBuildTasks", "9.0.5.0")]
    public void InitializeComponent()
    {
        if (!contentLoaded)
        {
            contentLoaded = ConstantTable.GetInt32(2) != 0;
            Application.LoadComponent(this, new Uri(StringTable.Lookup(11258), (UriKind)ConstantTable.GetInt32(8)));
        }
    }

    [DebuggerNonUserCode]
    [GeneratedCode("PresentationBuildTasks", "9.0.5.0")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    void IComponentConnector.Connect(int connectionId, object target)
    {
        this.contentLoaded = ConstantTable.GetInt32(2) != 0;
    }
}
