// Stand-in for the maker's WPF SDK (Plugin.Sdk.Wpf). WPF windows are not rebuilt: the dialog service writes out
// which dialog (view-model type) it would show, and the notification.
using System;
using Plugin.Sdk.Wpf.Enums;
using Plugin.Sdk.Wpf.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.UI;

namespace Plugin.Sdk.Wpf.Enums
{
    public enum ProcessAttachingType
    {
        NewThread
    }
}

namespace Plugin.Sdk.Wpf.Interfaces
{
    public interface IDialogService
    {
        void ShowDialog<TViewModel>(ProcessAttachingType attachingType);

        void ShowNotification(string title, string message, string button);
    }
}

namespace Plugin.Sdk.Wpf.Services
{
    public sealed class DialogService : IDialogService
    {
        public void ShowDialog<TViewModel>(ProcessAttachingType attachingType)
        {
            Console.WriteLine($"[dialog] {typeof(TViewModel).Name} ({attachingType})");
        }

        public void ShowNotification(string title, string message, string button)
        {
            Console.WriteLine($"[dialog] notification \"{title}\": {message} [{button}]");
        }
    }
}

namespace Plugin.Sdk.Wpf.Extensions
{
    public static class ViewManagerExtensions
    {
        /// <summary>Asks the host whether the user at the terminal has admin rights.</summary>
        public static bool CheckAdminPermission(this IViewManager viewManager)
            => viewManager is HostViewManager { Host.UserIsAdmin: true };
    }
}
