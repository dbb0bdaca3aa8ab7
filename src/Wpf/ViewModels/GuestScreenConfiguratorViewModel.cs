/*
 * Edits the configuration object returned by Get; SaveCommand passes that same object back to
 * Save. Edits made through Configuration are therefore saved only when the command runs.
 */
using System.Reactive;
using Plugin.App.Models.Config;
using Plugin.Sdk.Services;
using ReactiveUI;

namespace Plugin.App.Wpf.ViewModels;

/// <summary>
/// Конфигуратор плагина гостевого экрана.
/// </summary>
public class GuestScreenConfiguratorViewModel : ReactiveObject
{
    public GuestScreenConfiguratorViewModel(RemoteConfigurationService<GuestScreenConfig> configurationService)
    {
        Configuration = configurationService.Get();
        SaveCommand = ReactiveCommand.Create(() => configurationService.Save(Configuration));
    }

    public GuestScreenConfig Configuration { get; }

    public ReactiveCommand<Unit, Unit> SaveCommand { get; }
}
