// Stand-in for Telerik.Windows.Controls (Telerik's phone controls): RadMessageBox, shown on the phone's
// screen (printed: title, message and each button) and closed by a tap on its first button, and
// the list picker and numeric up-down of the sync reminder page.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using PhoneStandIn;

namespace Telerik.Windows.Controls
{
    public class MessageBoxClosedEventArgs : EventArgs
    {
        public MessageBoxClosedEventArgs(ContentControl clickedButton)
        {
            ClickedButton = clickedButton;
        }

        /// <summary>The tapped button; its Content is the button object given to Show. Null when none was tapped.</summary>
        public ContentControl ClickedButton { get; private set; }
    }

    public static class RadMessageBox
    {
        public static void Show(object buttonsContent, string title, string message, object checkBoxContent, bool isCheckBoxChecked,
            bool vibrate, HorizontalAlignment horizontalAlignment, VerticalAlignment verticalAlignment, Action<MessageBoxClosedEventArgs> closedHandler)
        {
            var buttons = new List<object>();
            if (buttonsContent is IEnumerable && !(buttonsContent is string))
                foreach (object button in (IEnumerable)buttonsContent)
                    buttons.Add(button);
            else if (buttonsContent != null)
                buttons.Add(buttonsContent);

            var text = new StringBuilder(title + ": " + message);
            foreach (object button in buttons)
                text.Append(" [" + Describe(button) + "]");
            Device.Show(text.ToString());

            if (closedHandler != null)
                closedHandler(new MessageBoxClosedEventArgs(buttons.Count == 0 ? null : new ContentControl { Content = buttons[0] }));
        }

        /// <summary>A button's Title and Message when it has them (a headered button), else its text.</summary>
        private static string Describe(object button)
        {
            PropertyInfo title = button.GetType().GetProperty("Title");
            PropertyInfo message = button.GetType().GetProperty("Message");
            if (title == null)
                return button.ToString();
            return title.GetValue(button) + (message == null ? "" : ": " + message.GetValue(button));
        }
    }

    /// <summary>Telerik's list picker; SelectedValue is the selected item itself.</summary>
    public class RadListPicker : Selector
    {
    }

    public class RadNumericUpDown : Control
    {
        public double? Value { get; set; }
    }
}
