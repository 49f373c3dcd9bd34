// Stand-in for the toast plugin's contract (Torritix.Enterprise.Client.Framework.Contract.Toast): toasts and
// overlays built from templates (buttons, toggles, keys, wording tokens, notification data), the
// IToast interface and the user action a button press delivers to the plugin.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torritix.Enterprise.Client.Framework.Contract.Toast
{
    public interface IToast : IContract
    {
        ToastAddRemoveResult Add(Toast toast);
        ToastAddRemoveResult RemoveToastFromActionCenterByFriendlyName(string friendlyName);
    }

    public enum ToastAddRemoveResult
    {
        Succeeded,
        Failed,
    }

    public enum PressKey
    {
        Esc,
    }

    /// <summary>Actions of the generic toast buttons.</summary>
    public enum GenericToastAction
    {
        ExtMonitorToggle,
        ExternalMonitorNotification,
    }

    public sealed class ToastButton
    {
        public ToastButton(string text, string action)
        {
            Text = text;
            Action = action;
        }

        public string Text { get; }
        public string Action { get; }
    }

    public sealed class ToastToggle
    {
        public ToastToggle(string action, string text, bool isOn)
        {
            Action = action;
            Text = text;
            IsOn = isOn;
        }

        public string Action { get; }
        public string Text { get; }
        public bool IsOn { get; }
    }

    public sealed class ToastKey
    {
        public ToastKey(string text, PressKey key)
        {
            Text = text;
            Key = key;
        }

        public string Text { get; }
        public PressKey Key { get; }
    }

    /// <summary>A toast or overlay as the toast plugin shows it.</summary>
    public sealed class Toast
    {
        internal Toast(string kind, string friendlyName, string title, string description,
            IEnumerable<ToastButton> buttons, IEnumerable<ToastToggle> toggles, IEnumerable<ToastKey> keys,
            IDictionary<string, string> wordingTokens, IDictionary<string, string> data)
        {
            Kind = kind;
            FriendlyName = friendlyName;
            Title = title;
            Description = description;
            Buttons = buttons.ToList();
            Toggles = toggles.ToList();
            Keys = keys.ToList();
            WordingTokens = new Dictionary<string, string>(wordingTokens);
            NotificationData = new Dictionary<string, string>(data);
        }

        /// <summary>"overlay" or "action-center".</summary>
        public string Kind { get; }
        public string FriendlyName { get; }
        public string Title { get; }
        public string Description { get; }
        public IReadOnlyList<ToastButton> Buttons { get; }
        public IReadOnlyList<ToastToggle> Toggles { get; }
        public IReadOnlyList<ToastKey> Keys { get; }
        public IReadOnlyDictionary<string, string> WordingTokens { get; }
        public IReadOnlyDictionary<string, string> NotificationData { get; }

        public override string ToString()
        {
            var text = $"{Kind} {FriendlyName} title={Title}";
            if (!string.IsNullOrEmpty(Description)) text += $" description={Description}";
            if (Buttons.Count > 0) text += " buttons=[" + string.Join(", ", Buttons.Select(b => $"{b.Text}:{b.Action}")) + "]";
            if (Toggles.Count > 0) text += " toggles=[" + string.Join(", ", Toggles.Select(t => $"{t.Text}:{t.Action}={t.IsOn}")) + "]";
            if (Keys.Count > 0) text += " keys=[" + string.Join(", ", Keys.Select(k => $"{k.Text}:{k.Key}")) + "]";
            if (WordingTokens.Count > 0) text += " tokens=[" + string.Join(", ", WordingTokens.Select(t => $"{t.Key}={t.Value}")) + "]";
            if (NotificationData.Count > 0) text += " data=[" + string.Join(", ", NotificationData.Select(t => $"{t.Key}={t.Value}")) + "]";
            return text;
        }
    }

    /// <summary>An overlay dialog: title, buttons, toggles and keys.</summary>
    public class GenericDialogTemplate
    {
        private readonly List<ToastButton> _Buttons = new List<ToastButton>();
        private readonly List<ToastToggle> _Toggles = new List<ToastToggle>();
        private readonly List<ToastKey> _Keys = new List<ToastKey>();

        public GenericDialogTemplate(string friendlyName, string contract, string title, string description = "")
        {
            FriendlyName = friendlyName;
            Title = title;
            Description = description;
        }

        public string FriendlyName { get; }
        public string Title { get; }
        public string Description { get; }

        /// <summary>Tokens replaced in the wording, e.g. "{%value%}".</summary>
        public Dictionary<string, string> WordingTokenDictionary { get; } = new Dictionary<string, string>();

        /// <summary>Data carried with the overlay.</summary>
        public Dictionary<string, string> NotificationData { get; } = new Dictionary<string, string>();

        public void AddButton(string text, string action)
        {
            _Buttons.Add(new ToastButton(text, action));
        }

        public void AddToggleButton(string action, string text, bool isOn)
        {
            _Toggles.Add(new ToastToggle(action, text, isOn));
        }

        public void AddKey(string text, string name, PressKey key)
        {
            _Keys.Add(new ToastKey(text, key));
        }

        public Toast ToToast()
        {
            return new Toast("overlay", FriendlyName, Title, Description, _Buttons, _Toggles, _Keys, WordingTokenDictionary, NotificationData);
        }
    }

    /// <summary>A toast kept in the action center, with buttons.</summary>
    public class GenericActionCenterTemplate
    {
        private readonly List<ToastButton> _Buttons = new List<ToastButton>();

        public GenericActionCenterTemplate(string friendlyName, string contract, string description)
        {
            FriendlyName = friendlyName;
            Description = description;
        }

        public string FriendlyName { get; }
        public string Description { get; }

        public void AddButton(string text, string action)
        {
            _Buttons.Add(new ToastButton(text, action));
        }

        public Toast ToToast()
        {
            return new Toast("action-center", FriendlyName, string.Empty, Description, _Buttons,
                new ToastToggle[0], new ToastKey[0], new Dictionary<string, string>(), new Dictionary<string, string>());
        }
    }

    /// <summary>An action-center toast with one button.</summary>
    public class OneButtonToastTemplate
    {
        public OneButtonToastTemplate(string friendlyName, string contract, string title, string description, string action, string buttonText)
        {
            FriendlyName = friendlyName;
            Title = title;
            Description = description;
            Action = action;
            ButtonText = buttonText;
        }

        public string FriendlyName { get; }
        public string Title { get; }
        public string Description { get; }
        public string Action { get; }
        public string ButtonText { get; }

        public Toast ToToast()
        {
            return new Toast("action-center", FriendlyName, Title, Description, new[] { new ToastButton(ButtonText, Action) },
                new ToastToggle[0], new ToastKey[0], new Dictionary<string, string>(), new Dictionary<string, string>());
        }
    }

    /// <summary>The user pressed a button (or changed a toggle) of a toast or overlay.</summary>
    public sealed class ActionInfo
    {
        public ActionInfo(string friendlyName, string action, Dictionary<string, string> userInput)
        {
            FriendlyName = friendlyName;
            Action = action;
            UserInput = userInput ?? new Dictionary<string, string>();
        }

        public string FriendlyName { get; }
        public string Action { get; }

        /// <summary>Values the user entered or toggled, by key.</summary>
        public Dictionary<string, string> UserInput { get; }
    }
}
