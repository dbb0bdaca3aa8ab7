/*
 * Opens the guest-screen connection window and the guest-screen configurator window.
 */
namespace Plugin.App.Interfaces;

public interface IViewService
{
    void ShowGuestScreenConnection();

    void ShowGuestScreenConfigurator();
}
