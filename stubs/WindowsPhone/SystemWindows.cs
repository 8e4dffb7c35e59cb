// Stand-in for Silverlight's System.Windows on the phone: the application object, the one UI thread
// (Deployment.Current.Dispatcher), dependency properties, message boxes (printed through the phone
// stand-in, answering OK), routed events and the element base classes with Visibility, DataContext
// (inherited down the element tree, with the plain bindings that the XAML stand-in sets up) and Loaded.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Interop;
using System.Windows.Threading;

namespace System.Windows
{
    public enum Visibility
    {
        Visible,
        Collapsed
    }

    public enum HorizontalAlignment
    {
        Left,
        Center,
        Right,
        Stretch
    }

    public enum VerticalAlignment
    {
        Top,
        Center,
        Bottom,
        Stretch
    }

    public struct Thickness
    {
        public Thickness(double uniformLength)
            : this()
        {
            Left = Top = Right = Bottom = uniformLength;
        }

        public double Left { get; private set; }
        public double Top { get; private set; }
        public double Right { get; private set; }
        public double Bottom { get; private set; }
    }

    public class Application
    {
        public Application()
        {
            Current = this;
            Host = new SilverlightHost();
            ApplicationLifetimeObjects = new List<object>();
        }

        public static Application Current { get; private set; }

        public SilverlightHost Host { get; private set; }

        public IList ApplicationLifetimeObjects { get; private set; }
    }

    public sealed class Deployment
    {
        private static readonly Deployment current = new Deployment();
        private readonly Dispatcher dispatcher = new Dispatcher();

        public static Deployment Current
        {
            get { return current; }
        }

        public Dispatcher Dispatcher
        {
            get { return dispatcher; }
        }
    }

    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);

    public class PropertyMetadata
    {
        public PropertyMetadata(object defaultValue)
            : this(defaultValue, null)
        {
        }

        public PropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback)
        {
            DefaultValue = defaultValue;
            PropertyChangedCallback = propertyChangedCallback;
        }

        public object DefaultValue { get; private set; }

        public PropertyChangedCallback PropertyChangedCallback { get; private set; }
    }

    public sealed class DependencyProperty
    {
        private DependencyProperty()
        {
        }

        internal PropertyMetadata Metadata { get; private set; }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            return new DependencyProperty { Metadata = typeMetadata };
        }
    }

    public sealed class DependencyPropertyChangedEventArgs : EventArgs
    {
        internal DependencyPropertyChangedEventArgs(DependencyProperty property, object oldValue, object newValue)
        {
            Property = property;
            OldValue = oldValue;
            NewValue = newValue;
        }

        public DependencyProperty Property { get; private set; }
        public object OldValue { get; private set; }
        public object NewValue { get; private set; }
    }

    public abstract class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();

        /// <summary>Stand-in only: lets the bindings of other elements follow this object's properties.</summary>
        internal event Action<DependencyProperty> Changed;

        public object GetValue(DependencyProperty dp)
        {
            object value;
            if (values.TryGetValue(dp, out value))
                return value;
            return dp.Metadata == null ? null : dp.Metadata.DefaultValue;
        }

        /// <summary>
        /// Any thread may get or set values here, whereas Silverlight throws
        /// UnauthorizedAccessException when a DependencyObject is used off its UI thread.
        /// </summary>
        public void SetValue(DependencyProperty dp, object value)
        {
            object old = GetValue(dp);
            values[dp] = value;
            if (Equals(old, value))
                return;
            if (dp.Metadata != null && dp.Metadata.PropertyChangedCallback != null)
                dp.Metadata.PropertyChangedCallback(this, new DependencyPropertyChangedEventArgs(dp, old, value));
            Action<DependencyProperty> changed = Changed;
            if (changed != null)
                changed(dp);
        }
    }

    public class RoutedEventArgs : EventArgs
    {
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public abstract class UIElement : DependencyObject
    {
        /// <summary>
        /// A plain property, so setting it raises no Changed event and no binding follows it,
        /// whereas in Silverlight Visibility is a dependency property.
        /// </summary>
        public Visibility Visibility { get; set; }
    }

    public class FrameworkElement : UIElement
    {
        private object dataContext;
        private bool ownDataContext;
        private FrameworkElement parent;
        private readonly List<FrameworkElement> children = new List<FrameworkElement>();
        private List<KeyValuePair<PropertyInfo, string>> bindings;
        private DependencyObject source;

        public event RoutedEventHandler Loaded;

        /// <summary>The element's own DataContext, else its parent's.</summary>
        public object DataContext
        {
            get { return ownDataContext ? dataContext : parent == null ? null : parent.DataContext; }
            set
            {
                dataContext = value;
                ownDataContext = true;
                Refresh();
            }
        }

        internal void RaiseLoaded()
        {
            RoutedEventHandler loaded = Loaded;
            if (loaded != null)
                loaded(this, new RoutedEventArgs());
        }

        internal void AddChild(FrameworkElement child)
        {
            child.parent = this;
            children.Add(child);
            child.Refresh();
        }

        /// <summary>A {Binding path} of the XAML: the property follows that path of the DataContext.</summary>
        internal void Bind(string property, string path)
        {
            PropertyInfo target = GetType().GetProperty(property);
            if (target == null)
                throw new ArgumentException(GetType().Name + " has no property " + property + " to bind");
            if (bindings == null)
                bindings = new List<KeyValuePair<PropertyInfo, string>>();
            bindings.Add(new KeyValuePair<PropertyInfo, string>(target, path));
            Refresh();
        }

        private void Refresh()
        {
            object context = DataContext;
            if (bindings != null && context != null)
            {
                if (!ReferenceEquals(context, source))
                {
                    if (source != null)
                        source.Changed -= SourceChanged;
                    // Only a DependencyObject source is followed, through its Changed event; a
                    // source that raises INotifyPropertyChanged is not watched here, unlike
                    // Silverlight bindings, which listen to it.
                    source = context as DependencyObject;
                    if (source != null)
                        source.Changed += SourceChanged;
                }
                foreach (KeyValuePair<PropertyInfo, string> binding in bindings)
                {
                    object value = context;
                    if (binding.Value.Length > 0)
                    {
                        // The path is one property name of the context, read by reflection;
                        // Silverlight also takes dotted paths such as A.B, which here find no
                        // property and give null.
                        PropertyInfo path = context.GetType().GetProperty(binding.Value);
                        value = path == null ? null : path.GetValue(context);
                    }
                    if (binding.Key.PropertyType == typeof(string) && value != null)
                        value = value.ToString();
                    binding.Key.SetValue(this, value);
                }
            }
            foreach (FrameworkElement child in children)
                if (!child.ownDataContext)
                    child.Refresh();
        }

        private void SourceChanged(DependencyProperty property)
        {
            Refresh();
        }
    }

    public enum MessageBoxButton
    {
        OK,
        OKCancel
    }

    public enum MessageBoxResult
    {
        None,
        OK,
        Cancel
    }

    /// <summary>Shows the box on the phone's screen (printed); the user answers OK.</summary>
    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            PhoneStandIn.Device.Show(messageBoxText);
            return MessageBoxResult.OK;
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            PhoneStandIn.Device.Show(caption + ": " + messageBoxText + (button == MessageBoxButton.OKCancel ? " [OK] [Cancel]" : " [OK]"));
            return MessageBoxResult.OK;
        }
    }
}

namespace System.Windows.Interop
{
    public sealed class SilverlightHost
    {
        /// <summary>The theme's background; black (R = 0) is the dark theme.</summary>
        public System.Windows.Media.Color Background { get; set; }
    }
}

namespace System.Windows.Threading
{
    /// <summary>
    /// The phone's one UI thread, started on first use. Queued actions run one at a time in order;
    /// an exception from one, which would end the app on the phone, is printed to stderr and shown
    /// on the phone stand-in, and the thread goes on.
    /// </summary>
    public sealed class Dispatcher
    {
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        private readonly object gate = new object();
        private Thread thread;

        /// <summary>
        /// Returns nothing, where Silverlight's BeginInvoke returns a DispatcherOperation.
        /// </summary>
        public void BeginInvoke(Action a)
        {
            if (a == null)
                throw new ArgumentNullException("a");
            lock (gate)
            {
                if (thread == null)
                {
                    thread = new Thread(Run) { IsBackground = true, Name = "UI thread" };
                    thread.Start();
                }
            }
            queue.Add(a);
        }

        public bool CheckAccess()
        {
            // Until the first BeginInvoke starts the thread, thread is null and CheckAccess is
            // false on every thread, whereas on the phone the UI thread exists from the start.
            return Thread.CurrentThread == thread;
        }

        private void Run()
        {
            foreach (Action action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    PhoneStandIn.Device.Show("Unhandled exception: " + ex.Message);
                }
            }
        }
    }
}

namespace System.Windows.Navigation
{
    public enum NavigationMode
    {
        New,
        Back
    }

    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(object content, Uri uri, NavigationMode navigationMode)
        {
            Content = content;
            Uri = uri;
            NavigationMode = navigationMode;
        }

        public object Content { get; private set; }
        public Uri Uri { get; private set; }
        public NavigationMode NavigationMode { get; private set; }
    }
}
