// Stand-in for the phone platform: the controls, media, animation and navigation types of Silverlight
// for Windows Phone that the app's code and views use.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Stubs;

namespace System.Windows.Controls
{
    public enum Orientation { Vertical, Horizontal }
    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);
    /// <summary>
    /// These arguments carry no AddedItems or RemovedItems, unlike Silverlight's, so a handler has
    /// to read the selector itself.
    /// </summary>
    public class SelectionChangedEventArgs : RoutedEventArgs { }

    public class Control : FrameworkElement { }

    public class UserControl : Control
    {
        UIElement content;
        public UIElement Content { get => content; set { content = value; Adopt(value); } }
        public override IEnumerable<UIElement> ChildElements => content == null ? base.ChildElements : new[] { content };
    }

    public class ContentControl : Control
    {
        object content;
        public object Content { get => content; set { content = value; Adopt(value); } }
        public override IEnumerable<UIElement> ChildElements => content is UIElement e ? new[] { e } : base.ChildElements;
    }

    public class Panel : FrameworkElement
    {
        public Panel() { Children = new UIElementCollection(this); }
        public UIElementCollection Children { get; }
        public Brush Background { get; set; }
        public override IEnumerable<UIElement> ChildElements => Children;
    }

    public class Grid : Panel { }

    public class StackPanel : Panel { public Orientation Orientation { get; set; } }

    public class Canvas : Panel
    {
        public static readonly DependencyProperty ZIndexProperty = new DependencyProperty(0);
        public static int GetZIndex(UIElement element) => (int)element.GetValue(ZIndexProperty);
        public static void SetZIndex(UIElement element, int value) => element.SetValue(ZIndexProperty, value);
    }

    public class Border : FrameworkElement
    {
        UIElement child;
        public UIElement Child { get => child; set { child = value; Adopt(value); } }
        public override IEnumerable<UIElement> ChildElements => child == null ? base.ChildElements : new[] { child };
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; } = "";
        public double FontSize { get; set; }
        public Brush Foreground { get; set; }
    }

    public class Image : FrameworkElement { public ImageSource Source { get; set; } }

    public class ItemsControl : Control
    {
        public virtual IEnumerable ItemsSource { get; set; }
        internal List<object> ItemList => ItemsSource?.Cast<object>().ToList() ?? new List<object>();
    }

    public class ListBox : Selector { }
}

namespace System.Windows.Controls.Primitives
{
    /// <summary>Raises SelectionChanged on each change of SelectedIndex.</summary>
    public class Selector : ItemsControl
    {
        int selectedIndex = -1;
        public event SelectionChangedEventHandler SelectionChanged;
        public int SelectedIndex
        {
            get => selectedIndex;
            set
            {
                if (value == selectedIndex) return;
                selectedIndex = value;
                SelectionChanged?.Invoke(this, new SelectionChangedEventArgs());
            }
        }
        public object SelectedItem => selectedIndex < 0 ? null : ItemList[selectedIndex];
    }

    public class Popup : FrameworkElement
    {
        /// <summary>The popups open on the screen.</summary>
        public static readonly List<Popup> Opened = new List<Popup>();
        UIElement child;
        public UIElement Child { get => child; set { child = value; Adopt(value); } }
        public override IEnumerable<UIElement> ChildElements => child == null ? base.ChildElements : new[] { child };
        public bool IsOpen
        {
            get { lock (Opened) return Opened.Contains(this); }
            set { lock (Opened) { Opened.Remove(this); if (value) Opened.Add(this); } }
        }
    }
}

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A, R, G, B;
        public static Color FromArgb(byte a, byte r, byte g, byte b) => new Color { A = a, R = r, G = g, B = b };
    }

    public static class Colors { public static Color White => Color.FromArgb(255, 255, 255, 255); }

    public class Brush : DependencyObject { }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get; set; }
    }

    public class ImageSource : DependencyObject { }
    public class Transform : DependencyObject { }
    public class TranslateTransform : Transform { public double Y { get; set; } }
    public class Projection : DependencyObject { }

    public class PlaneProjection : Projection
    {
        public static readonly DependencyProperty RotationXProperty = new DependencyProperty(0.0);
        public double RotationX { get => (double)GetValue(RotationXProperty); set => SetValue(RotationXProperty, value); }
    }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapImage : ImageSource
    {
        public BitmapImage(Uri uriSource) { UriSource = uriSource; }
        public Uri UriSource { get; set; }
    }
}

namespace System.Windows.Media.Animation
{
    public enum EasingMode { EaseOut, EaseIn, EaseInOut }
    public interface IEasingFunction { }
    public class QuadraticEase : IEasingFunction { public EasingMode EasingMode { get; set; } }

    public abstract class Timeline : DependencyObject
    {
        internal object Target;
        internal string TargetName;
        internal PropertyPath TargetProperty;
        public TimeSpan Duration { get; set; }
        internal virtual object EndValue => null;
    }

    public class DoubleAnimation : Timeline
    {
        public double? From { get; set; }
        public double? To { get; set; }
        public IEasingFunction EasingFunction { get; set; }
        internal override object EndValue => To;
    }

    public class DiscreteObjectKeyFrame
    {
        public TimeSpan KeyTime { get; set; }
        public object Value { get; set; }
    }

    public class ObjectAnimationUsingKeyFrames : Timeline
    {
        public List<DiscreteObjectKeyFrame> KeyFrames { get; } = new List<DiscreteObjectKeyFrame>();
        internal override object EndValue => KeyFrames.Last().Value;
    }

    /// <summary>Begin sets each animation's end value on its target and raises Completed on the UI thread.</summary>
    public class Storyboard : Timeline
    {
        public List<Timeline> Children { get; } = new List<Timeline>();
        public event EventHandler Completed;

        public static void SetTarget(Timeline timeline, DependencyObject target) => timeline.Target = target;
        public static void SetTargetName(Timeline timeline, string name) => timeline.TargetName = name;
        public static void SetTargetProperty(Timeline timeline, PropertyPath path) => timeline.TargetProperty = path;

        /// <summary>
        /// Each target jumps straight to its end value and Completed is queued on the dispatcher at
        /// once, with Duration and easing ignored, unlike Silverlight, which animates over Duration
        /// and raises Completed when the timeline ends.
        /// </summary>
        public void Begin()
        {
            foreach (var t in Children)
            {
                if (t.TargetProperty.Path is DependencyProperty dp)
                {
                    ((DependencyObject)t.Target).SetValue(dp, t.EndValue);
                    continue;
                }
                // A path such as "(UIElement.RenderTransform).(TranslateTransform.Y)": walk to the last property.
                object target = t.Target;
                var names = ((string)t.TargetProperty.Path).Split(").").Select(p => p.Trim('(', ')').Split('.').Last()).ToList();
                foreach (var name in names.Take(names.Count - 1))
                    target = target.GetType().GetProperty(name).GetValue(target);
                var property = target.GetType().GetProperty(names.Last());
                property.SetValue(target, Convert.ChangeType(t.EndValue, property.PropertyType));
            }
            Deployment.Current.Dispatcher.BeginInvoke(() => Completed?.Invoke(this, EventArgs.Empty));
        }
    }
}

namespace System.Windows.Navigation
{
    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(Uri uri) { Uri = uri; }
        public Uri Uri { get; }
    }

    public class NavigationFailedEventArgs : EventArgs
    {
        public NavigationFailedEventArgs(Exception exception) { Exception = exception; }
        public Exception Exception { get; }
        public bool Handled { get; set; }
    }

    public class NavigationContext
    {
        public NavigationContext(IDictionary<string, string> queryString) { QueryString = queryString; }
        public IDictionary<string, string> QueryString { get; }
    }

    public class NavigationService
    {
        readonly Microsoft.Phone.Controls.PhoneApplicationFrame frame;
        internal NavigationService(Microsoft.Phone.Controls.PhoneApplicationFrame frame) { this.frame = frame; }
        public bool Navigate(Uri source) => frame.Navigate(source);
    }
}
