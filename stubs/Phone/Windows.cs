// Stand-in for the phone platform: the System.Windows core of Silverlight for Windows Phone
// (elements, application, UI thread, message box), with only what the app and its library use.
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Resources;
using System.Windows.Threading;
using Stubs;

namespace System.Windows
{
    public enum Visibility { Visible, Collapsed }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }
    public enum HorizontalAlignment { Left, Center, Right, Stretch }
    public enum MessageBoxButton { OK, OKCancel }
    public enum MessageBoxResult { None, OK, Cancel }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);
    public class RoutedEventArgs : EventArgs { }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex) { ExceptionObject = ex; }
        public Exception ExceptionObject { get; }
        public bool Handled { get; set; }
    }

    public class DependencyProperty
    {
        internal readonly object DefaultValue;
        internal DependencyProperty(object defaultValue) { DefaultValue = defaultValue; }
    }

    public class DependencyObject
    {
        readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();
        public object GetValue(DependencyProperty dp) => values.TryGetValue(dp, out var v) ? v : dp.DefaultValue;
        public void SetValue(DependencyProperty dp, object value) { values[dp] = value; }
    }

    public class PropertyPath
    {
        public PropertyPath(string path) { Path = path; }
        public PropertyPath(DependencyProperty property) { Path = property; }
        internal object Path { get; }
    }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }
        public Projection Projection { get; set; }
        public Transform RenderTransform { get; set; }
        public event EventHandler<GestureEventArgs> Tap;
        /// <summary>The device's user tapping this element.</summary>
        public void RaiseTap() => Tap?.Invoke(this, new GestureEventArgs());
        /// <summary>The elements this one holds, for Loaded, FindName and the host's screen.</summary>
        public virtual IEnumerable<UIElement> ChildElements => Enumerable.Empty<UIElement>();
    }

    public class FrameworkElement : UIElement
    {
        internal Dictionary<string, object> NameScope;
        bool isLoaded;
        public string Name { get; set; }
        public FrameworkElement Parent { get; private set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public IList Resources { get; } = new List<object>();
        public event RoutedEventHandler Loaded;

        public object FindName(string name)
        {
            for (var e = this; e != null; e = e.Parent)
                if (e.NameScope != null)
                    return e.NameScope.TryGetValue(name, out var found) ? found : null;
            return null;
        }

        internal void RaiseLoaded()
        {
            isLoaded = true;
            Loaded?.Invoke(this, new RoutedEventArgs());
            foreach (var child in ChildElements.OfType<FrameworkElement>().ToList())
                child.RaiseLoaded();
        }

        internal void Unload()
        {
            isLoaded = false;
            foreach (var child in ChildElements.OfType<FrameworkElement>())
                child.Unload();
        }

        /// <summary>Makes child this element's own; one joining a shown page gets Loaded.</summary>
        internal void Adopt(object child)
        {
            if (child is FrameworkElement element)
            {
                element.Parent = this;
                if (isLoaded)
                    element.RaiseLoaded();
            }
        }
    }

    public class UIElementCollection : Collection<UIElement>
    {
        readonly FrameworkElement owner;
        internal UIElementCollection(FrameworkElement owner) { this.owner = owner; }
        /// <summary>
        /// Only an insert adopts the item: replacing one through the indexer or removing one leaves
        /// its Parent as it was, whereas in Silverlight an element taken out of a panel's Children
        /// has its Parent cleared.
        /// </summary>
        protected override void InsertItem(int index, UIElement item)
        {
            base.InsertItem(index, item);
            owner.Adopt(item);
        }
    }

    public class Application
    {
        public Application() { Current = this; }
        public static Application Current { get; private set; }
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;
        public SilverlightHost Host { get; } = new SilverlightHost();
        public UIElement RootVisual { get; set; }
        public IList ApplicationLifetimeObjects { get; } = new List<object>();

        /// <summary>Reads "/assembly;component/path", a file embedded in that assembly.</summary>
        public static StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            string uri = uriResource.OriginalString.TrimStart('/');
            // A URI without ";component/" gives -1 here, and Substring then throws. Files are
            // looked up only among the assembly's embedded resources, whereas Silverlight also
            // reads content files of the application package for a relative URI.
            int at = uri.IndexOf(";component/");
            var stream = Assembly.Load(uri.Substring(0, at)).GetManifestResourceStream(uri.Substring(at + ";component/".Length));
            return stream == null ? null : new StreamResourceInfo(stream);
        }

        public static void LoadComponent(object component, Uri resourceLocator)
            => XamlLoader.Load(component, GetResourceStream(resourceLocator).Stream);

        /// <summary>
        /// When no handler sets Handled, this only writes the exception to the error output and the
        /// dispatcher goes on with its queue, whereas on Windows Phone an unhandled exception
        /// closes the app.
        /// </summary>
        internal static void OnUnhandledException(Exception ex)
        {
            var args = new ApplicationUnhandledExceptionEventArgs(ex);
            Current?.UnhandledException?.Invoke(Current, args);
            if (!args.Handled)
                Console.Error.WriteLine("unhandled exception: " + ex);
        }
    }

    public class Deployment
    {
        public static Deployment Current { get; } = new Deployment();
        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText) => Show(messageBoxText, "", MessageBoxButton.OK);

        /// <summary>Asks the device's user, who answers ok or cancel.</summary>
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
            => PhoneDevice.Ask("MessageBox " + caption + ": " + messageBoxText + (button == MessageBoxButton.OK ? " [ok]" : " [ok/cancel]")) == "ok"
                ? MessageBoxResult.OK : MessageBoxResult.Cancel;
    }
}

namespace System.Windows.Interop
{
    public class SilverlightHost { public Settings Settings { get; } = new Settings(); }
    /// <summary>
    /// Setting EnableFrameRateCounter only stores the flag here; on the phone it turns on the frame
    /// rate counters drawn over the app.
    /// </summary>
    public class Settings { public bool EnableFrameRateCounter { get; set; } }
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        public StreamResourceInfo(Stream stream) { Stream = stream; }
        public Stream Stream { get; }
    }
}

namespace System.Windows.Input
{
    public class GestureEventArgs : RoutedEventArgs { }
}

namespace System.Windows.Threading
{
    /// <summary>The one UI thread: runs queued actions in order, with a SynchronizationContext that posts to it.</summary>
    public class Dispatcher
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread thread;
        int pending;

        public Dispatcher()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "UI" };
            thread.Start();
        }

        public bool CheckAccess() => Thread.CurrentThread == thread;

        public void BeginInvoke(Action a)
        {
            Interlocked.Increment(ref pending);
            queue.Add(a);
        }

        /// <summary>Runs a on the UI thread and waits for it; what it throws is thrown here.</summary>
        public void Invoke(Action a)
        {
            if (CheckAccess()) { a(); return; }
            Exception error = null;
            using var done = new ManualResetEventSlim();
            BeginInvoke(() => { try { a(); } catch (Exception e) { error = e; } finally { done.Set(); } });
            done.Wait();
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>Nothing queued or running on the UI thread.</summary>
        public bool IsIdle => Volatile.Read(ref pending) == 0;

        void Run()
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(this));
            foreach (var a in queue.GetConsumingEnumerable())
            {
                try { a(); }
                catch (Exception e) { Application.OnUnhandledException(e); }
                finally { Interlocked.Decrement(ref pending); }
            }
        }
    }

    public class DispatcherSynchronizationContext : SynchronizationContext
    {
        readonly Dispatcher dispatcher;
        public DispatcherSynchronizationContext(Dispatcher dispatcher) { this.dispatcher = dispatcher; }
        public override void Post(SendOrPostCallback d, object state) => dispatcher.BeginInvoke(() => d(state));
        public override void Send(SendOrPostCallback d, object state) => dispatcher.Invoke(() => d(state));
        public override SynchronizationContext CreateCopy() => this;
    }

    /// <summary>Ticks on the UI thread every Interval until stopped.</summary>
    public class DispatcherTimer
    {
        static readonly HashSet<DispatcherTimer> running = new HashSet<DispatcherTimer>();
        Timer timer;
        int generation;
        public TimeSpan Interval { get; set; }
        public event EventHandler Tick;

        public void Start()
        {
            Stop();
            int started = generation;
            lock (running) running.Add(this);
            timer = new Timer(_ => Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                if (started == generation) Tick?.Invoke(this, EventArgs.Empty);
            }), null, Interval, Interval);
        }

        public void Stop()
        {
            generation++;
            timer?.Dispose();
            lock (running) running.Remove(this);
        }
    }
}
