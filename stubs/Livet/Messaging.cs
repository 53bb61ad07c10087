// Stand-in for Livet (MVVM library, not served by NuGet here): only the members the wizard calls.
using System;
using System.Windows;

namespace Livet.Messaging
{
    /// <summary>
    /// A request from a view model to its view, named by its key.
    /// </summary>
    public class InteractionMessage
    {
        public InteractionMessage(string messageKey)
        {
            MessageKey = messageKey;
        }

        public string MessageKey { get; }
    }

    /// <summary>
    /// Hands each message to the view that listens on Raised; the view answers in the message.
    /// </summary>
    public class InteractionMessenger
    {
        public event Action<InteractionMessage> Raised;

        public void Raise(InteractionMessage message)
        {
            Raised?.Invoke(message);
        }
    }

    /// <summary>
    /// Asks the user a question; the view puts the answer in Response.
    /// </summary>
    public class ConfirmationMessage : InteractionMessage
    {
        public ConfirmationMessage(string text, string caption, MessageBoxImage image, MessageBoxButton button, string messageKey)
            : base(messageKey)
        {
            Text = text;
            Caption = caption;
            Image = image;
            Button = button;
        }

        public string Text { get; }
        public string Caption { get; }
        public MessageBoxImage Image { get; }
        public MessageBoxButton Button { get; }
        public bool? Response { get; set; }
    }
}

namespace Livet.Messaging.Windows
{
    public enum WindowAction
    {
        Close
    }

    /// <summary>
    /// Asks the view to act on its window.
    /// </summary>
    public class WindowActionMessage : InteractionMessage
    {
        public WindowActionMessage(WindowAction action, string messageKey)
            : base(messageKey)
        {
            Action = action;
        }

        public WindowAction Action { get; }
    }
}
