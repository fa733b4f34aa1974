using System.Collections.Generic;
using System.Linq;
using Skipper.Controls;
using Skipper.Core.Configuration;
using Skipper.Core.Interfaces;
using Splat;

namespace Skipper.Views;

/// <summary>
/// Lists the groups of every configuration section; Save stores all sections.
/// </summary>
public partial class SettingsView : ModalWithHeader
{
    public IReadOnlyList<SettingsGroup> Groups { get; }

    public SettingsView()
    {
        Title = "Settings";
        StartupLocation = ModalStartupLocation.Fill;
        // Groups are collected once, when the view is built; sections added later appear only in a
        // newly opened view.
        Groups = Locator.Current.GetService<IConfiguration>()!.Sections.SelectMany(s => s.GetSettingsGroups()).ToList();
        SetDoneCommand("Save", async () =>
        {
            // Sections save one after another. If a Save throws, the loop stops and Close is not
            // reached, so the view stays open.
            foreach (var section in Locator.Current.GetService<IConfiguration>()!.Sections)
                await section.Save();
            Close(true);
        });
        InitializeComponent();
        DataContext = this;
    }
}
