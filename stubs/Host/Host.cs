// Stand-in for the phone's OS shell: starts the app as the phone does (App created, Launching raised,
// /MainPage.xaml shown), prints the screen as text and takes typed commands, one a line (see README).
using System;
using System.Collections.Generic;
using System.Device.Location;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Controls.Maps;
using Microsoft.Phone.Scheduler;
using Microsoft.Phone.Shell;

namespace Stubs
{
    public class PhoneHost
    {
        static Dispatcher Ui => Deployment.Current.Dispatcher;
        public PhoneApplicationFrame Frame => PhoneDevice.Frame;

        public static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "example")
            {
                Example.Run();
                return;
            }
            Environment.SetEnvironmentVariable("http_proxy", Servers.Start().Proxy);
            var host = Start();
            PhoneDevice.Out.Write(host.Screen());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (!PhoneDevice.Asking)
                {
                    if (!host.Do(line.Trim())) return;
                }
                else if (line.Trim() == "ok" || line.Trim() == "cancel")
                {
                    PhoneDevice.Answers.Add(line.Trim());
                    host.WaitIdle();
                }
                else
                    PhoneDevice.Out.WriteLine("answer ok or cancel");
            }
        }

        /// <summary>What the phone does when the app starts: creates App (App.xaml's x:Class), raises Launching and shows /MainPage.xaml.</summary>
        public static PhoneHost Start()
        {
            Ui.Invoke(() =>
            {
                Activator.CreateInstance(XamlLoader.ClassOf(Assembly.Load("hsr"), "App.xaml"));
                PhoneApplicationService.Current.RaiseLaunching();
                PhoneDevice.Frame.Navigate(new Uri("/MainPage.xaml", UriKind.Relative));
            });
            var host = new PhoneHost();
            host.WaitIdle();
            return host;
        }

        /// <summary>Runs one typed command; false once the app has closed.</summary>
        public bool Do(string command)
        {
            string[] w = command.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            bool open = true;
            switch (w.FirstOrDefault())
            {
                case null:
                    return true;
                case "show":
                    PhoneDevice.Out.Write(Screen());
                    return true;
                case "reminders":
                    foreach (var r in ScheduledActionService.GetActions<Reminder>())
                        PhoneDevice.Out.WriteLine(r.Name + " " + r.BeginTime.ToString("yyyy/MM/dd HH:mm") + " " + r.Title + ": " + r.Content + " " + r.NavigationUri);
                    return true;
                case "quit":
                    Ui.Invoke(() => PhoneApplicationService.Current.RaiseClosing());
                    return false;
                case "tap":
                case "pick":
                    Ui.BeginInvoke(() =>
                    {
                        var element = w.Length > 1 ? Find(w[1]) : null;
                        if (element == null)
                            PhoneDevice.Out.WriteLine("nothing named " + (w.Length > 1 ? w[1] : "") + " on the screen");
                        else if (w[0] == "tap")
                            element.RaiseTap();
                        else if (element is Pivot pivot)
                            pivot.SelectedIndex = int.Parse(w[2]);
                        else
                            ((Selector)element).SelectedIndex = int.Parse(w[2]);
                    });
                    break;
                case "back":
                    Ui.BeginInvoke(() => open = Frame.BackKey());
                    break;
                case "open":
                    Ui.BeginInvoke(() => Frame.Navigate(new Uri(w[1], UriKind.RelativeOrAbsolute)));
                    break;
                default:
                    PhoneDevice.Out.WriteLine("commands: show, tap NAME, pick NAME INDEX, back, open URI, reminders, quit");
                    return true;
            }
            WaitIdle();
            if (!open)
                Ui.Invoke(() => PhoneApplicationService.Current.RaiseClosing());
            return open;
        }

        /// <summary>Waits while the UI thread is busy or a popup (splash, loading) is open, unless a MessageBox asks.</summary>
        public void WaitIdle()
        {
            var until = DateTime.Now.AddSeconds(20);
            do Thread.Sleep(50);
            while (DateTime.Now < until && !PhoneDevice.Asking && (!Ui.IsIdle || Popup.Opened.Count > 0));
        }

        /// <summary>The element of that name on the shown page or an open popup.</summary>
        public FrameworkElement Find(string name)
        {
            FrameworkElement found = null;
            Ui.Invoke(() => found = Shown().SelectMany(Descendants).OfType<FrameworkElement>().FirstOrDefault(e => e.Name == name));
            return found;
        }

        IEnumerable<UIElement> Shown()
        {
            lock (Popup.Opened) return new[] { (UIElement)Frame.Content }.Concat(Popup.Opened).ToList();
        }

        static IEnumerable<UIElement> Descendants(UIElement e) => new[] { e }.Concat(e.ChildElements.SelectMany(Descendants));

        /// <summary>The visible elements of the shown page (the Pivot's selected item only) and of any open popup.</summary>
        public string Screen()
        {
            var sb = new StringBuilder();
            Ui.Invoke(() =>
            {
                foreach (var e in Shown())
                {
                    sb.AppendLine("== " + e.GetType().Name);
                    Print(e, 0, sb);
                }
            });
            return sb.ToString();
        }

        static void Print(UIElement e, int depth, StringBuilder sb)
        {
            if (e.Visibility == Visibility.Collapsed) return;
            string name = (e as FrameworkElement)?.Name;
            string text = e switch
            {
                TextBlock t => t.Text,
                ListPicker p => PhoneDevice.Text(p.SelectedItem) + " (" + (p.SelectedIndex + 1) + " of " + p.ItemsSource.Cast<object>().Count() + ")",
                Pivot p => "tab " + p.SelectedIndex,
                Image i => (i.Source as BitmapImage)?.UriSource?.ToString(),
                Map m => m.Center == null ? null : "centre " + Place(m.Center),
                Pushpin p => p.GetValue(MapLayer.PositionProperty) is GeoCoordinate g ? "at " + Place(g) : null,
                _ => null
            };
            if (name != null || !string.IsNullOrEmpty(text))
            {
                sb.Append(' ', depth * 2).Append(name ?? e.GetType().Name).AppendLine(string.IsNullOrEmpty(text) ? "" : ": " + text);
                depth++;
            }
            if (e is ListBox list && list.ItemsSource != null)
                foreach (var (item, i) in list.ItemsSource.Cast<object>().Select((item, i) => (item, i)))
                    sb.Append(' ', depth * 2).AppendLine(i + " " + PhoneDevice.Text(item));
            var children = e is Pivot pivot ? pivot.Items.Skip(pivot.SelectedIndex).Take(1) : e.ChildElements;
            foreach (var child in children)
                Print(child, depth, sb);
        }

        static string Place(GeoCoordinate g) => FormattableString.Invariant($"{g.Latitude},{g.Longitude}");
    }
}
