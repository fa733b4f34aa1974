/*
 * Hosts a modal for editing InfluxDB settings. The constructor builds the view model and wires its
 * close, save and load-from-Signal K commands to handlers here, which report outcomes through the
 * IUI service from the Splat locator. Save closes with true only after validation succeeds.
 */
using System.Reactive;
using System.Threading.Tasks;
using Avalonia.Controls;
using ReactiveUI;
using Skipper.Controls;
using Skipper.Core.Models;
using Skipper.Interfaces;
using Skipper.InfluxDb.Configuration;
using Skipper.InfluxDb.ViewModel;
using Splat;

namespace Skipper.InfluxDb;

public partial class InfluxDbConfigurationModal : Modal
{
    /// <summary>
    /// Casts DataContext, so it works only after the constructor sets it, and throws if DataContext
    /// holds another type.
    /// </summary>
    public InfluxDbViewModel Model => (InfluxDbViewModel)DataContext!;

    public InfluxDbConfigurationModal()
    {
        InitializeComponent();
        DataContext = new InfluxDbViewModel
        {
            CloseCommand = ReactiveCommand.Create(() =>
            {
                Close(false);
            }),
            SaveCommand = ReactiveCommand.CreateFromTask(OnSave),
            LoadFromSKCommand = ReactiveCommand.CreateFromTask(OnLoadFromSignalK)
        };
    }

    async Task OnLoadFromSignalK()
    {
        var messageDialog = Locator.Current.GetService<IUI>();
        // ShowProgress runs the model's load method and returns its result for the success check.
        var result = await messageDialog.ShowProgress(Model.LoadInfluxFromSignalKAsync);
        if(result.IsSuccess)
        {
            await messageDialog.ShowMessageAsync("Loaded InfluxDB configuration from Signal K!");
        }
        else
        {
            await messageDialog.ShowErrorMessage("Unable to load InfluxDB configuration from SignalK! ", result.ErrorMessage, false);
        }
    }
    

    async Task OnSave()
    {
        // Model.Save runs before validation, so it happens even when validation fails and the
        // modal stays open.
        Model.Save();
        var messageDialog = Locator.Current.GetService<IUI>();
        var validation = await Model.ValidateSettings();
        if(validation.IsSuccess)
            Close(true);
        else
            await messageDialog.ShowErrorMessage("Unable to validate InfluxDB settings.", validation.ErrorMessage, true);

    }

    internal void Load(InfluxConfiguration influxConfiguration)
    {
        Model.Load(influxConfiguration);
    }
}
