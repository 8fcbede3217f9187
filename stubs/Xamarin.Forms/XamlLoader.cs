// Stand-in for Xamarin.Forms.Xaml (LoadFromXaml, XamlCompilation): builds the element tree from the embedded .xaml at run time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace Xamarin.Forms.Xaml
{
    public enum XamlCompilationOptions
    {
        Skip = 1,
        Compile = 2
    }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class, Inherited = false)]
    public sealed class XamlCompilationAttribute : Attribute
    {
        public XamlCompilationAttribute(XamlCompilationOptions xamlCompilationOptions)
        {
            XamlCompilationOptions = xamlCompilationOptions;
        }

        public XamlCompilationOptions XamlCompilationOptions { get; set; }
    }

    public static class Extensions
    {
        public static TXaml LoadFromXaml<TXaml>(this TXaml view, Type callingType)
        {
            XElement xaml = null;
            Assembly assembly = callingType.Assembly;
            foreach (string resource in assembly.GetManifestResourceNames().Where(r => r.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase)))
            {
                using (var stream = assembly.GetManifestResourceStream(resource))
                {
                    XElement root = XDocument.Load(stream).Root;
                    if ((string)root.Attribute(XamlLoader.X + "Class") == callingType.FullName)
                    {
                        xaml = root;
                        break;
                    }
                }
            }
            if (xaml == null)
            {
                throw new InvalidOperationException("No embedded XAML with x:Class " + callingType.FullName + " in " + assembly.GetName().Name);
            }
            var loader = new XamlLoader(view, assembly);
            if (view is Element element)
            {
                element.NameScope = loader.Names;
            }
            loader.Fill(view, xaml);
            return view;
        }
    }

    internal class XamlLoader
    {
        internal static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2009/xaml";
        static readonly XNamespace FormsNs = "http://xamarin.com/schemas/2014/forms";
        /// <summary>
        /// Child elements go to the first of these names the type has, where Xamarin.Forms instead
        /// reads each type's ContentProperty attribute.
        /// </summary>
        static readonly string[] ContentProperties = { "Content", "Children", "View", "Platforms" };

        readonly object _root;
        readonly Assembly _rootAssembly;
        internal readonly Dictionary<string, object> Names = new Dictionary<string, object>();

        internal XamlLoader(object root, Assembly rootAssembly)
        {
            _root = root;
            _rootAssembly = rootAssembly;
        }

        Type ResolveType(XName name, string typeArguments, XElement context)
        {
            string ns = name.NamespaceName;
            Type type;
            if (ns == FormsNs.NamespaceName)
            {
                type = typeof(Element).Assembly.GetType("Xamarin.Forms." + name.LocalName + (typeArguments == null ? "" : "`1"));
            }
            else if (ns.StartsWith("clr-namespace:", StringComparison.Ordinal))
            {
                string[] parts = ns.Substring("clr-namespace:".Length).Split(';');
                string assemblyPart = parts.FirstOrDefault(p => p.StartsWith("assembly=", StringComparison.Ordinal));
                Assembly assembly = assemblyPart == null ? _rootAssembly : Assembly.Load(new AssemblyName(assemblyPart.Substring("assembly=".Length)));
                type = assembly.GetType(parts[0] + "." + name.LocalName);
            }
            else
            {
                type = null;
            }
            if (type == null)
            {
                throw new InvalidOperationException("XAML type not found: " + name);
            }
            if (typeArguments != null)
            {
                string[] argument = typeArguments.Split(':');
                XName argumentName = argument.Length == 1 ? FormsNs + argument[0] : context.GetNamespaceOfPrefix(argument[0]) + argument[1];
                type = type.MakeGenericType(ResolveType(argumentName, null, context));
            }
            return type;
        }

        object Build(XElement element, Type targetType)
        {
            if (element.Name == FormsNs + "DataTemplate")
            {
                XElement content = element.Elements().First();
                return new DataTemplate(() =>
                {
                    var loader = new XamlLoader(_root, _rootAssembly);
                    object cell = loader.Build(content, typeof(object));
                    ((Element)cell).NameScope = loader.Names;
                    return cell;
                });
            }
            Type type = ResolveType(element.Name, (string)element.Attribute(X + "TypeArguments"), element);
            object instance = Activator.CreateInstance(type);
            Fill(instance, element);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(OnPlatform<>))
            {
                // Always resolves to the Android value, falling back to the Android property,
                // whereas Xamarin.Forms picks by the running platform and falls back to Default.
                return PickAndroid(instance, type.GetGenericArguments()[0]);
            }
            return instance;
        }

        static object PickAndroid(object onPlatform, Type valueType)
        {
            var platforms = (IList<On>)onPlatform.GetType().GetProperty("Platforms").GetValue(onPlatform);
            On on = platforms.FirstOrDefault(o => o.Platform.Contains("Android"));
            if (on == null)
            {
                return onPlatform.GetType().GetProperty("Android").GetValue(onPlatform);
            }
            return on.Value is string text ? ConvertString(text, valueType) : on.Value;
        }

        internal void Fill(object instance, XElement element)
        {
            Type type = instance.GetType();
            foreach (XAttribute attribute in element.Attributes())
            {
                XName name = attribute.Name;
                if (attribute.IsNamespaceDeclaration)
                {
                    continue;
                }
                if (name == X + "Name")
                {
                    Names[attribute.Value] = instance;
                    if (instance is Element named)
                    {
                        named.StyleId = attribute.Value;
                    }
                    continue;
                }
                // Attributes with a namespace prefix or a dot, such as attached properties, are
                // dropped without error, unlike Xamarin.Forms, which applies attached properties.
                if (name.NamespaceName != "" || name.LocalName.Contains("."))
                {
                    continue;
                }
                EventInfo eventInfo = type.GetEvent(name.LocalName);
                if (eventInfo != null)
                {
                    MethodInfo handler = _root.GetType().GetMethod(attribute.Value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (handler == null)
                    {
                        throw new InvalidOperationException("No method " + attribute.Value + " on " + _root.GetType().FullName);
                    }
                    eventInfo.AddEventHandler(instance, Delegate.CreateDelegate(eventInfo.EventHandlerType, _root, handler));
                    continue;
                }
                PropertyInfo property = type.GetProperty(name.LocalName);
                // An unknown attribute name is ignored here, while Xamarin.Forms raises a XAML
                // parse error for it.
                if (property == null)
                {
                    continue;
                }
                string value = attribute.Value;
                // Only {Binding} markup is recognized; any other value, including other markup
                // extensions, goes through plain string conversion, unlike Xamarin.Forms.
                if (value.StartsWith("{Binding", StringComparison.Ordinal))
                {
                    AddBinding((Element)instance, property, value);
                }
                else
                {
                    property.SetValue(instance, ConvertString(value, property.PropertyType));
                }
            }
            foreach (XElement child in element.Elements())
            {
                string local = child.Name.LocalName;
                int dot = local.IndexOf('.');
                if (dot >= 0)
                {
                    Type owner = ResolveType(child.Name.Namespace + local.Substring(0, dot), null, child);
                    PropertyInfo property = owner.IsAssignableFrom(type) ? type.GetProperty(local.Substring(dot + 1)) : null;
                    if (property != null)
                    {
                        SetProperty(instance, property, child.Elements());
                    }
                }
                else
                {
                    PropertyInfo property = ContentProperties.Select(p => type.GetProperty(p)).FirstOrDefault(p => p != null);
                    if (property == null)
                    {
                        throw new InvalidOperationException(type.FullName + " takes no content");
                    }
                    SetProperty(instance, property, new[] { child });
                }
            }
        }

        void SetProperty(object instance, PropertyInfo property, IEnumerable<XElement> values)
        {
            if (property.CanWrite)
            {
                property.SetValue(instance, Build(values.Single(), property.PropertyType));
                return;
            }
            object collection = property.GetValue(instance);
            Type itemType = collection.GetType().GetInterfaces()
                .First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICollection<>)).GetGenericArguments()[0];
            MethodInfo add = typeof(ICollection<>).MakeGenericType(itemType).GetMethod("Add");
            foreach (XElement value in values)
            {
                add.Invoke(collection, new[] { Build(value, itemType) });
            }
        }

        static void AddBinding(Element target, PropertyInfo property, string markup)
        {
            string path = ".";
            string format = null;
            foreach (string part in SplitArguments(markup.Substring("{Binding".Length, markup.Length - "{Binding".Length - 1)))
            {
                int equals = part.IndexOf('=');
                string key = equals < 0 ? "Path" : part.Substring(0, equals).Trim();
                string value = (equals < 0 ? part : part.Substring(equals + 1)).Trim().Trim('\'');
                // Only Path and StringFormat are read; other binding keys such as Mode, Converter
                // or Source are ignored, where Xamarin.Forms honours them.
                if (key == "Path")
                {
                    path = value;
                }
                else if (key == "StringFormat")
                {
                    format = value;
                }
            }
            target.AddBinding(property, path, format);
        }

        static IEnumerable<string> SplitArguments(string text)
        {
            var current = new StringBuilder();
            bool quoted = false;
            foreach (char c in text)
            {
                if (c == '\'')
                {
                    quoted = !quoted;
                }
                if (c == ',' && !quoted)
                {
                    yield return current.ToString();
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }
            if (current.ToString().Trim().Length > 0)
            {
                yield return current.ToString();
            }
        }

        /// <summary>
        /// Uses Parse methods and implicit string operators in place of the TypeConverter
        /// attributes Xamarin.Forms relies on.
        /// </summary>
        static object ConvertString(string text, Type type)
        {
            if (type == typeof(string) || type == typeof(object))
            {
                return text;
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            if (type == typeof(IList<string>))
            {
                return text.Split(',').Select(s => s.Trim()).ToList();
            }
            if (type.IsPrimitive || type == typeof(DateTime))
            {
                return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            MethodInfo parse = type.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static, new[] { typeof(string) });
            if (parse != null)
            {
                return parse.Invoke(null, new object[] { text });
            }
            MethodInfo implicitOperator = type.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == "op_Implicit" && m.ReturnType == type && m.GetParameters()[0].ParameterType == typeof(string));
            if (implicitOperator != null)
            {
                return implicitOperator.Invoke(null, new object[] { text });
            }
            throw new InvalidOperationException("Cannot convert \"" + text + "\" to " + type.FullName);
        }
    }
}
