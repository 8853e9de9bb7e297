// Stand-in for the phone platform: the Microsoft.Phone controls, toolkit and maps, the shell, launchers,
// scheduler, device and store information, XNA's Game, AdMob's banner, location and isolated storage.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Navigation;
using Stubs;

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationPage : UserControl
    {
        public NavigationContext NavigationContext { get; internal set; }
        public NavigationService NavigationService { get; internal set; }
        protected virtual void OnNavigatedTo(NavigationEventArgs e) { }
        protected virtual void OnBackKeyPress(CancelEventArgs e) { }
        internal void NavigatedTo(NavigationEventArgs e) => OnNavigatedTo(e);
        internal void BackKeyPress(CancelEventArgs e) => OnBackKeyPress(e);
    }

    /// <summary>Shows one page at a time: Navigate("/X.xaml?k=v") opens the page of X.xaml, the back key returns.</summary>
    public class PhoneApplicationFrame : ContentControl
    {
        readonly Stack<(PhoneApplicationPage page, Uri uri)> backStack = new Stack<(PhoneApplicationPage, Uri)>();
        Uri current;
        public event EventHandler<NavigationEventArgs> Navigated;
        public event EventHandler<NavigationFailedEventArgs> NavigationFailed;

        public PhoneApplicationFrame() { PhoneDevice.Frame ??= this; }

        /// <summary>
        /// Navigation here is synchronous: the page is built, shown and sent OnNavigatedTo and
        /// Loaded before Navigate returns, while the platform's frame finishes a navigation only
        /// after Navigate has returned.
        /// </summary>
        public bool Navigate(Uri source)
        {
            PhoneApplicationPage page;
            try
            {
                string path = source.OriginalString.Split('?')[0].TrimStart('/');
                page = (PhoneApplicationPage)Activator.CreateInstance(XamlLoader.ClassOf(Application.Current.GetType().Assembly, path));
            }
            catch (Exception ex)
            {
                var args = new NavigationFailedEventArgs(ex);
                NavigationFailed?.Invoke(this, args);
                if (!args.Handled) throw;
                return false;
            }
            if (Content is PhoneApplicationPage shown)
            {
                shown.Unload();
                backStack.Push((shown, current));
            }
            Show(page, source);
            return true;
        }

        /// <summary>The back key: false when the app would close, as there is no page to go back to.</summary>
        public bool BackKey()
        {
            var args = new CancelEventArgs();
            ((PhoneApplicationPage)Content).BackKeyPress(args);
            if (args.Cancel) return true;
            if (backStack.Count == 0) return false;
            ((PhoneApplicationPage)Content).Unload();
            var (page, uri) = backStack.Pop();
            Show(page, uri);
            return true;
        }

        void Show(PhoneApplicationPage page, Uri source)
        {
            var query = new Dictionary<string, string>();
            string[] parts = source.OriginalString.Split('?', 2);
            if (parts.Length == 2)
                foreach (var pair in parts[1].Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] kv = pair.Split('=', 2);
                    query[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "";
                }
            current = source;
            Content = page;
            page.NavigationContext = new NavigationContext(query);
            page.NavigationService = new NavigationService(this);
            var e = new NavigationEventArgs(source);
            page.NavigatedTo(e);
            Navigated?.Invoke(this, e);
            page.RaiseLoaded();
        }
    }

    public class TransitionFrame : PhoneApplicationFrame { }

    public class Pivot : Control
    {
        public Pivot() { Items = new UIElementCollection(this); }
        public UIElementCollection Items { get; }
        /// <summary>
        /// Setting SelectedIndex here only stores the number and raises no event, unlike the
        /// platform's Pivot, which raises SelectionChanged.
        /// </summary>
        public int SelectedIndex { get; set; }
        public override IEnumerable<UIElement> ChildElements => Items;
    }

    public class PivotItem : ContentControl { }

    /// <summary>The toolkit's picker: setting ItemsSource selects the first item.</summary>
    public class ListPicker : Selector
    {
        public override System.Collections.IEnumerable ItemsSource
        {
            get => base.ItemsSource;
            set { base.ItemsSource = value; SelectedIndex = ItemList.Count > 0 ? 0 : -1; }
        }
        public object FullModeHeader { get; set; }

        /// <summary>Shows the full list to choose from.</summary>
        public void Open()
            => PhoneDevice.Out.WriteLine((FullModeHeader ?? Name) + ": " + string.Join(", ", ItemList.Select((item, i) => i + " " + PhoneDevice.Text(item))));
    }
}

namespace Microsoft.Phone.Controls.Maps
{
    public class Map : Panel { public System.Device.Location.GeoCoordinate Center { get; set; } }
    public class MapLayer : Panel { public static readonly DependencyProperty PositionProperty = new DependencyProperty(null); }
    public class Pushpin : ContentControl { }
}

namespace Microsoft.Phone.Shell
{
    public enum IdleDetectionMode { Enabled, Disabled }
    public class LaunchingEventArgs : EventArgs { }
    public class ClosingEventArgs : EventArgs { }
    public class ActivatedEventArgs : EventArgs { }
    public class DeactivatedEventArgs : EventArgs { }

    public class PhoneApplicationService
    {
        public PhoneApplicationService() { Current = this; }
        public static PhoneApplicationService Current { get; private set; }
        public IdleDetectionMode UserIdleDetectionMode { get; set; }
        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ClosingEventArgs> Closing;
        public event EventHandler<ActivatedEventArgs> Activated;
        /// <summary>
        /// No method here raises Activated or Deactivated, so they never fire, unlike on the phone,
        /// which raises them when the user leaves the app and returns to it.
        /// </summary>
        public event EventHandler<DeactivatedEventArgs> Deactivated;
        /// <summary>The OS starting the app.</summary>
        public void RaiseLaunching() => Launching?.Invoke(this, new LaunchingEventArgs());
        /// <summary>The OS closing the app.</summary>
        public void RaiseClosing() => Closing?.Invoke(this, new ClosingEventArgs());
    }
}

namespace Microsoft.Phone.Tasks
{
    /// <summary>
    /// Show opens no browser here and only hands a line to PhoneDevice.Opens, as the call and store
    /// tasks below also do, unlike the platform's launchers, which leave the app for the browser,
    /// dialer or store.
    /// </summary>
    public class WebBrowserTask
    {
        public Uri Uri { get; set; }
        public void Show() => PhoneDevice.Opens("browser " + Uri);
    }

    public class PhoneCallTask
    {
        public string DisplayName { get; set; }
        public string PhoneNumber { get; set; }
        public void Show() => PhoneDevice.Opens("call " + DisplayName + " " + PhoneNumber);
    }

    public class MarketplaceDetailTask
    {
        public string ContentIdentifier { get; set; }
        public void Show() => PhoneDevice.Opens("store " + (ContentIdentifier ?? "this app"));
    }
}

namespace Microsoft.Phone.Scheduler
{
    public enum RecurrenceInterval { None, Daily, Weekly, Monthly, EndOfMonth, Yearly }

    public abstract class ScheduledAction
    {
        protected ScheduledAction(string name) { Name = name; }
        public string Name { get; }
        public DateTime BeginTime { get; set; }
    }

    public class Reminder : ScheduledAction
    {
        public Reminder(string name) : base(name) { }
        public string Title { get; set; }
        public string Content { get; set; }
        public Uri NavigationUri { get; set; }
        public RecurrenceInterval RecurrenceType { get; set; }
    }

    /// <summary>The app's scheduled actions, kept by the OS.</summary>
    public static class ScheduledActionService
    {
        static readonly Dictionary<string, ScheduledAction> actions = new Dictionary<string, ScheduledAction>();

        public static void Add(ScheduledAction action)
        {
            lock (actions)
            {
                if (actions.ContainsKey(action.Name))
                    throw new InvalidOperationException("A scheduled action named " + action.Name + " already exists.");
                if (action.BeginTime <= DateTime.Now)
                    throw new InvalidOperationException("BeginTime must be in the future.");
                actions[action.Name] = action;
            }
        }

        public static void Remove(string name)
        {
            lock (actions)
                if (!actions.Remove(name))
                    throw new InvalidOperationException("No scheduled action named " + name + ".");
        }

        public static IEnumerable<T> GetActions<T>() where T : ScheduledAction
        {
            lock (actions) return actions.Values.OfType<T>().ToList();
        }
    }
}

namespace Microsoft.Phone.Info
{
    public static class DeviceExtendedProperties
    {
        static readonly Dictionary<string, object> properties = new Dictionary<string, object>
        {
            ["DeviceManufacturer"] = "Stand-in",
            ["DeviceUniqueId"] = SHA1.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)),
        };
        public static bool TryGetValue(string propertyName, out object propertyValue) => properties.TryGetValue(propertyName, out propertyValue);
    }
}

namespace Microsoft.Phone.Marketplace
{
    /// <summary>The store's answer: this stand-in has no purchase, so the app is always a trial.</summary>
    public class LicenseInformation
    {
        public bool IsTrial() => true;
    }
}

namespace Microsoft.Devices
{
    public enum DeviceType { Emulator, Device }
    /// <summary>
    /// This stub always reports Device, even where the platform would report Emulator.
    /// </summary>
    public static class Environment { public static DeviceType DeviceType => DeviceType.Device; }
}

namespace Microsoft.Xna.Framework
{
    /// <summary>
    /// Exit here ends the whole host process at once with exit code 0.
    /// </summary>
    public class Game { public void Exit() => System.Environment.Exit(0); }
}

namespace Google.AdMob.Ads.WindowsPhone7
{
    public class AdErrorEventArgs : EventArgs { }
}

namespace Google.AdMob.Ads.WindowsPhone7.WPF
{
    /// <summary>A plain element where the ad network's banner would show.</summary>
    public class BannerAd : FrameworkElement
    {
        public string AdUnitID { get; set; }
        /// <summary>
        /// This banner requests no ad and never raises AdFailed, unlike the ad library's banner.
        /// </summary>
        public event EventHandler<Google.AdMob.Ads.WindowsPhone7.AdErrorEventArgs> AdFailed;
    }
}

namespace System.Device.Location
{
    public class GeoCoordinate
    {
        public GeoCoordinate(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }
}

namespace System.IO.IsolatedStorage
{
    /// <summary>
    /// The app's settings: Save writes every entry to the app's own file, in the folder that the
    /// PHONE_ISOLATED_STORAGE environment variable names (else IsolatedStore beside the program),
    /// and the next start reads them back as the same types.
    /// </summary>
    public sealed class IsolatedStorageSettings
    {
        static IsolatedStorageSettings applicationSettings;
        readonly Dictionary<string, object> entries = new Dictionary<string, object>();
        readonly string file = Path.Combine(System.Environment.GetEnvironmentVariable("PHONE_ISOLATED_STORAGE")
            ?? Path.Combine(AppContext.BaseDirectory, "IsolatedStore"), "__ApplicationSettings");

        IsolatedStorageSettings()
        {
            if (File.Exists(file))
                foreach (var e in JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(file)))
                    entries[e.Key] = JsonSerializer.Deserialize(e.Value[1], Type.GetType(e.Value[0], true));
        }

        public static IsolatedStorageSettings ApplicationSettings => applicationSettings ??= new IsolatedStorageSettings();

        /// <summary>Reading a key never stored throws.</summary>
        public object this[string key]
        {
            get { lock (entries) return entries[key]; }
            set { lock (entries) entries[key] = value; }
        }

        public bool Contains(string key) { lock (entries) return entries.ContainsKey(key); }
        public void Add(string key, object value) { lock (entries) entries.Add(key, value); }

        /// <summary>
        /// Values are written as System.Text.Json text beside their type names, so each value must
        /// round-trip through that serializer, unlike the platform's settings, which use
        /// DataContractSerializer.
        /// </summary>
        public void Save()
        {
            lock (entries)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, JsonSerializer.Serialize(entries.ToDictionary(e => e.Key,
                    e => new[] { e.Value.GetType().AssemblyQualifiedName, JsonSerializer.Serialize(e.Value, e.Value.GetType()) })));
            }
        }
    }
}
