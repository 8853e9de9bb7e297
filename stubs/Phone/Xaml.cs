// Stand-in for the phone platform's XAML parser, and the stand-in device: its screen output and its user's answers.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media.Animation;
using System.Xml.Linq;
using Microsoft.Phone.Controls;

namespace System.Windows.Markup
{
    /// <summary>Parses a view's XAML into its component: elements, names, the attributes the code reads and event handlers.</summary>
    public static class XamlLoader
    {
        const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        static readonly string[] PresentationNamespaces = { "System.Windows", "System.Windows.Controls", "System.Windows.Controls.Primitives", "System.Windows.Media", "System.Windows.Media.Animation" };
        static readonly Dictionary<XName, Type> types = new Dictionary<XName, Type>();

        public static void Load(object component, Stream xaml)
        {
            foreach (var reference in component.GetType().Assembly.GetReferencedAssemblies())
                Assembly.Load(reference);
            var scope = new Dictionary<string, object>();
            var timelines = new List<Timeline>();
            Fill(component, XElement.Load(xaml), component, scope, timelines);
            if (component is FrameworkElement element)
                element.NameScope = scope;
            foreach (var t in timelines.Where(t => t.TargetName != null))
                t.Target = scope[t.TargetName];
        }

        /// <summary>The type that the embedded view at path names in its x:Class.</summary>
        public static Type ClassOf(Assembly assembly, string path)
            => assembly.GetType(XElement.Load(assembly.GetManifestResourceStream(path)).Attribute(X + "Class").Value, true);

        static object Create(XElement el, object component, Dictionary<string, object> scope, List<Timeline> timelines)
        {
            // An unknown element throws InvalidOperationException here, where the Silverlight
            // parser throws a XamlParseException.
            var obj = Activator.CreateInstance(TypeOf(el.Name) ?? throw new InvalidOperationException("Unknown element " + el.Name));
            if (obj is Timeline timeline)
                timelines.Add(timeline);
            Fill(obj, el, component, scope, timelines);
            return obj;
        }

        static void Fill(object obj, XElement el, object component, Dictionary<string, object> scope, List<Timeline> timelines)
        {
            var type = obj.GetType();
            foreach (var a in el.Attributes())
            {
                string name = a.Name.LocalName;
                if (a.IsNamespaceDeclaration || (a.Name.Namespace == X && name != "Name"))
                    continue;
                if (name == "Name")
                {
                    scope[a.Value] = obj;
                    if (obj is FrameworkElement fe) fe.Name = a.Value;
                    continue;
                }
                int dot = name.IndexOf('.');
                if (dot > 0)
                {
                    // An attached property such as Canvas.ZIndex, set through its owner's static Set method.
                    var setter = TypeOf(XName.Get(name.Substring(0, dot), Presentation))?.GetMethod("Set" + name.Substring(dot + 1));
                    // An attached property whose owner type or Set method is not found is skipped
                    // without a word, where the Silverlight parser throws a XamlParseException.
                    setter?.Invoke(null, new[] { obj, ValueOf(a.Value, setter.GetParameters()[1].ParameterType) });
                    continue;
                }
                var ev = type.GetEvent(name);
                if (ev != null)
                {
                    ev.AddEventHandler(obj, Delegate.CreateDelegate(ev.EventHandlerType, component, a.Value));
                    continue;
                }
                var property = type.GetProperty(name);
                // An attribute that matches no event or writable property is ignored, and a value
                // that fails to convert is dropped. Markup extensions such as {StaticResource} or
                // {Binding} are not evaluated, so a string or object property receives the braces
                // as written. The Silverlight parser resolves those extensions and throws a
                // XamlParseException for an unknown attribute or an unconvertible value.
                if (property?.CanWrite == true)
                    try { property.SetValue(obj, ValueOf(a.Value, property.PropertyType)); }
                    catch (Exception) { } // layout and look only, such as a brush's name
            }
            foreach (var child in el.Elements())
            {
                int dot = child.Name.LocalName.IndexOf('.');
                if (dot < 0)
                {
                    AddChild(obj, Create(child, component, scope, timelines));
                    continue;
                }
                // A property element such as Grid.Projection; layout-only ones (Grid.RowDefinitions) have no property here.
                var property = type.GetProperty(child.Name.LocalName.Substring(dot + 1));
                if (property == null)
                    continue;
                foreach (var item in child.Elements())
                {
                    var value = Create(item, component, scope, timelines);
                    if (property.GetValue(obj) is IList list) list.Add(value);
                    else property.SetValue(obj, value);
                }
            }
        }

        static void AddChild(object parent, object child)
        {
            var type = parent.GetType();
            if ((type.GetProperty("Children") ?? type.GetProperty("Items"))?.GetValue(parent) is IList list)
                list.Add(child);
            else
                (type.GetProperty("Content") ?? type.GetProperty("Child")).SetValue(parent, child);
        }

        static object ValueOf(string text, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string) || type == typeof(object)) return text;
            if (type.IsEnum) return Enum.Parse(type, text);
            if (type == typeof(TimeSpan)) return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            if (typeof(IConvertible).IsAssignableFrom(type)) return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            return Activator.CreateInstance(type, text);
        }

        /// <summary>The element's type: the platform's for the default namespace, else by clr-namespace in the loaded assemblies.</summary>
        static Type TypeOf(XName name)
        {
            lock (types)
            {
                if (types.TryGetValue(name, out var known))
                    return known;
                var names = name.NamespaceName == Presentation
                    ? PresentationNamespaces.Select(ns => ns + "." + name.LocalName)
                    : new[] { name.NamespaceName.Substring("clr-namespace:".Length).Split(';')[0] + "." + name.LocalName };
                return types[name] = AppDomain.CurrentDomain.GetAssemblies()
                    .SelectMany(asm => names.Select(n => asm.GetType(n))).FirstOrDefault(t => t != null);
            }
        }
    }
}

namespace Stubs
{
    /// <summary>The stand-in device: what it shows goes to Out; MessageBox answers come from its user through Answers.</summary>
    public static class PhoneDevice
    {
        public static TextWriter Out = TextWriter.Synchronized(Console.Out);
        public static readonly BlockingCollection<string> Answers = new BlockingCollection<string>();
        /// <summary>A MessageBox waits for the user's answer.</summary>
        public static volatile bool Asking;
        /// <summary>The app's root frame, the first one it creates.</summary>
        public static PhoneApplicationFrame Frame;

        public static string Ask(string question)
        {
            Out.WriteLine(question);
            Asking = true;
            string answer = Answers.Take();
            Asking = false;
            return answer;
        }

        /// <summary>A launcher showing what it would open.</summary>
        public static void Opens(string what) => Out.WriteLine("opens " + what);

        /// <summary>How a list item reads on the screen.</summary>
        public static string Text(object item)
        {
            if (item == null) return "";
            var type = item.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(KeyValuePair<,>))
                return Text(type.GetProperty("Value").GetValue(item));
            if (type.GetMethod("ToString", Type.EmptyTypes).DeclaringType != typeof(object))
                return item.ToString();
            return string.Join(" ", type.GetProperties().Where(p => p.PropertyType == typeof(string)).Select(p => p.GetValue(item)));
        }
    }
}
