/*
 * Declares the UI contract used by core code. It covers notifications, message, confirm, error,
 * progress and modal dialogs, and loading and saving user pages, including a JObject form and
 * server variants. It also covers clipboard JSON, theme, orientation, localized text and toasts.
 * Dialog methods return tasks, and confirms yield a bool, so callers await the user's answer.
 */
using Avalonia.Controls;
using Newtonsoft.Json.Linq;
using Skipper.Controls;
using Skipper.Core.Content;
using Skipper.Core.Enums;
using Skipper.Core.Interfaces;
using Skipper.Core.Models;
using System.Threading.Tasks;

namespace Skipper.Interfaces
{
    public interface IUI
    {
        Task ShowNotificationAsync(UINotification notification);
        /// <summary>
        /// The synchronous counterpart of ShowNotificationAsync for the same UINotification.
        /// </summary>
        void ShowNotification(UINotification notification);
        void Tick();
        void NotificationUpdated(UINotification notification);
        Task LoadPages(SkipperModel model);
        Theme Theme { get; set; }

        Avalonia.Controls.Control DefaultSettingEditorFactory(PropertyDescriptor property, object settings);

        Task ShowMessageAsync(string message);
        Task SaveUserPages();

        Task ShowMessageAsync(string message, string okButton);
        Task<bool> ShowConfirmAsync(string message);
        /// <summary>
        /// Overload with explicit ok and cancel button texts; the single-argument form takes only
        /// the message.
        /// </summary>
        Task<bool> ShowConfirmAsync(string message, string okButton, string cancelButton);
        Task LoadUserPages();
        void SetClipboardJson(string json);
        string GetJsonFromClipboard();
        Task SetStartupPage(SkipperPage page);
        Task<string> GetUIJson();
        Task LoadUserPagesFromServer();
        Task SaveUserPagesToServer();
        string GetStartupPageId();
        /// <summary>
        /// Overload of LoadUserPages that takes the pages as a JObject instead of loading them
        /// itself.
        /// </summary>
        Task LoadUserPages(JObject userPages);
        string GetLocalizedText(string resourceKey);
        Task<bool> ShowModal(Modal modal, Task<bool>? modalCompletionTask);
        IControlEditor GetCurrentControlEditor();
        /// <summary>
        /// There are two ShowProgress overloads: one wraps a Func returning Task&lt;bool&gt;, the
        /// other a Func returning Task&lt;Result&gt;. message is optional in both.
        /// </summary>
        Task<bool> ShowProgress(System.Func<Task<bool>> action, string? message = null);
        Task<Result> ShowProgress(System.Func<Task<Result>> task, string? message = null);
        void ShowSettings();
        /// <summary>
        /// ShowErrorMessage takes details as a string, an Exception or an ActionResponse;
        /// expandDetails defaults to false in the first two forms.
        /// </summary>
        Task ShowErrorMessage(string message, string fullDetails, bool expandDetails = false);
        Task ShowErrorMessage(string message, System.Exception exception, bool expandDetails = false);
        Task ShowErrorMessage(string message, ActionResponse response);
        Task<ActionResponse> RestoreDefaultUI();
        Task<ActionResponse<SkipperPageTemplate>> PickPageTemplate();
        /// <summary>
        /// The return value is nullable, so callers must handle a path with no notification.
        /// </summary>
        UINotification? GetNotification(string path);
        ApplicationOrientation Orientation { get; }
        Task ShareDataViaPaste(string data, string note, string kind);
        Task<Result<SharedData>> ShowLoadDataFromPaste();
        Task<bool> ShowServerMissingFeatures(string description, string[] plugins, string[] features);
        void InvokeAction(AppAction action);
        /// <summary>
        /// icon defaults to null, so a toast can show text alone.
        /// </summary>
        void ShowToast(string text, string? icon = null);
    }
}
