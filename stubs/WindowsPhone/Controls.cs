// Stand-in for Silverlight's System.Windows.Controls (and the Selector of .Primitives): the controls
// that the project's pages and view models use, keeping their state (text, content, items and
// selection) without drawing anything. Button.OnClick is the tap that raises Click.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls.Primitives;

namespace System.Windows.Controls
{
    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public SelectionChangedEventArgs(IList removedItems, IList addedItems)
        {
            RemovedItems = removedItems;
            AddedItems = addedItems;
        }

        public IList AddedItems { get; private set; }
        public IList RemovedItems { get; private set; }
    }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public class Control : FrameworkElement
    {
    }

    public class ContentControl : Control
    {
        public object Content { get; set; }
    }

    public class UserControl : Control
    {
        public UIElement Content { get; set; }
    }

    public abstract class Panel : FrameworkElement
    {
        private readonly List<UIElement> children = new List<UIElement>();

        public IList<UIElement> Children
        {
            get { return children; }
        }
    }

    public class Grid : Panel
    {
    }

    public class StackPanel : Panel
    {
    }

    public class TextBlock : FrameworkElement
    {
        private string text = "";

        public string Text
        {
            get { return text; }
            set { text = value ?? ""; }
        }
    }

    public class TextBox : Control
    {
        private string text = "";

        public string Text
        {
            get { return text; }
            set { text = value ?? ""; }
        }
    }

    public class Button : ContentControl
    {
        public event RoutedEventHandler Click;

        protected virtual void OnClick()
        {
            RoutedEventHandler click = Click;
            if (click != null)
                click(this, new RoutedEventArgs());
        }
    }

    /// <summary>Items from the XAML (Items) or from ItemsSource, which wins when set.</summary>
    public class ItemsControl : Control
    {
        private readonly ObservableCollection<object> items = new ObservableCollection<object>();
        private IEnumerable itemsSource;

        public ItemsControl()
        {
            items.CollectionChanged += (s, e) => OnItemsChanged();
        }

        public ObservableCollection<object> Items
        {
            get { return items; }
        }

        public IEnumerable ItemsSource
        {
            get { return itemsSource; }
            set
            {
                itemsSource = value;
                OnItemsChanged();
            }
        }

        internal IList<object> View
        {
            get { return itemsSource == null ? items : itemsSource.Cast<object>().ToList(); }
        }

        internal virtual void OnItemsChanged()
        {
        }
    }
}

namespace System.Windows.Controls.Primitives
{
    /// <summary>
    /// A picker's selection. As the phone's pickers do, it always holds an item when there are
    /// items (the first one unless another is chosen); every change raises SelectionChanged.
    /// </summary>
    public abstract class Selector : ItemsControl
    {
        private int selectedIndex = -1;

        public event SelectionChangedEventHandler SelectionChanged;

        public int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                IList<object> view = View;
                if (value < -1 || value >= view.Count)
                    throw new ArgumentOutOfRangeException("value", value, "SelectedIndex out of the range of the items");
                if (value == selectedIndex)
                    return;
                object old = SelectedItem;
                selectedIndex = value;
                SelectionChangedEventHandler changed = SelectionChanged;
                if (changed != null)
                    changed(this, new SelectionChangedEventArgs(old == null ? new List<object>() : new List<object> { old },
                        value < 0 ? new List<object>() : new List<object> { view[value] }));
            }
        }

        public object SelectedItem
        {
            get
            {
                IList<object> view = View;
                return selectedIndex < 0 || selectedIndex >= view.Count ? null : view[selectedIndex];
            }
        }

        /// <summary>The selected item itself (no value path).</summary>
        public object SelectedValue
        {
            get { return SelectedItem; }
        }

        internal override void OnItemsChanged()
        {
            int count = View.Count;
            if (selectedIndex >= count)
                SelectedIndex = count - 1;
            else if (selectedIndex < 0 && count > 0)
                SelectedIndex = 0;
        }
    }
}
