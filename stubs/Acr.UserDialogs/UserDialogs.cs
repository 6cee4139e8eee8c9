// Stand-in for Acr.UserDialogs (not served by NuGet): the action sheet and the confirm that the app
// calls, shown through Xamarin.Forms' own page dialogs; the chosen action is run.
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Acr.UserDialogs
{
    public interface IUserDialogs
    {
        void ActionSheet(ActionSheetConfig config);
        Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null);
    }

    public class ActionSheetOption
    {
        public ActionSheetOption(string text, Action action)
        {
            Text = text;
            Action = action;
        }

        public string Text { get; }
        public Action Action { get; }
    }

    public class ActionSheetConfig
    {
        public string Title { get; private set; }
        public ActionSheetOption Destructive { get; private set; }
        public ActionSheetOption Cancel { get; private set; }

        public ActionSheetConfig SetTitle(string title)
        {
            Title = title;
            return this;
        }

        public ActionSheetConfig SetDestructive(string text = null, Action action = null)
        {
            Destructive = new ActionSheetOption(text, action);
            return this;
        }

        public ActionSheetConfig SetCancel(string text = null, Action action = null)
        {
            Cancel = new ActionSheetOption(text, action);
            return this;
        }
    }

    public class UserDialogs : IUserDialogs
    {
        public static IUserDialogs Instance { get; } = new UserDialogs();

        private static Page Page => Application.Current.MainPage;

        /// <summary>
        /// Unlike Acr.UserDialogs, which shows a native sheet that includes any added options, this
        /// stub shows only the cancel and destructive buttons, through the main page's
        /// DisplayActionSheet.
        /// </summary>
        public async void ActionSheet(ActionSheetConfig config)
        {
            string choice = await Page.DisplayActionSheet(config.Title, config.Cancel?.Text, config.Destructive?.Text);
            if (choice == null)
            {
                return;
            }
            (choice == config.Destructive?.Text ? config.Destructive : config.Cancel)?.Action?.Invoke();
        }

        public Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null)
            => Page.DisplayAlert(title, message, okText ?? "OK", cancelText ?? "Cancel");
    }
}
