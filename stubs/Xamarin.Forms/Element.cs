// Stand-in for Xamarin.Forms (Element, VisualElement, View, layouts, bindings): headless, no renderer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Xamarin.Forms.Platform.Android")]

namespace Xamarin.Forms
{
    internal class Binding
    {
        public PropertyInfo Property;
        public string Path;
        public string StringFormat;
    }

    public class Element
    {
        object _bindingContext;
        bool _contextSetHere;
        readonly List<Binding> _bindings = new List<Binding>();
        internal Dictionary<string, object> NameScope;

        public string StyleId { get; set; }
        public Element Parent { get; internal set; }

        public virtual IEnumerable<Element> LogicalChildren
        {
            get { return Enumerable.Empty<Element>(); }
        }

        internal virtual IEnumerable<Element> BindingChildren
        {
            get { return LogicalChildren; }
        }

        public object BindingContext
        {
            get { return _bindingContext; }
            set
            {
                _contextSetHere = true;
                SetContext(value);
            }
        }

        void SetContext(object value)
        {
            _bindingContext = value;
            foreach (Binding binding in _bindings)
            {
                ApplyBinding(binding);
            }
            foreach (Element child in BindingChildren)
            {
                child.Inherit(value);
            }
        }

        void Inherit(object value)
        {
            if (!_contextSetHere)
            {
                SetContext(value);
            }
        }

        internal void Adopt(Element child)
        {
            if (child == null)
            {
                return;
            }
            child.Parent = this;
            if (_bindingContext != null)
            {
                child.Inherit(_bindingContext);
            }
        }

        internal void AddBinding(PropertyInfo property, string path, string stringFormat)
        {
            var binding = new Binding { Property = property, Path = path, StringFormat = stringFormat };
            _bindings.Add(binding);
            if (_bindingContext != null)
            {
                ApplyBinding(binding);
            }
        }

        /// <summary>
        /// The path is read once by reflection, when the context is set or the binding is added;
        /// unlike Xamarin.Forms bindings, nothing listens for property change notifications, so
        /// later changes on the source never reach the target, and a null result for a value-type
        /// target leaves it unchanged.
        /// </summary>
        void ApplyBinding(Binding binding)
        {
            object value = _bindingContext;
            if (value != null && binding.Path != ".")
            {
                foreach (string part in binding.Path.Split('.'))
                {
                    PropertyInfo property = value.GetType().GetProperty(part);
                    value = property?.GetValue(value);
                    if (value == null)
                    {
                        break;
                    }
                }
            }
            if (binding.StringFormat != null && value != null)
            {
                value = string.Format(CultureInfo.CurrentCulture, binding.StringFormat, value);
            }
            Type type = binding.Property.PropertyType;
            if (value == null && type.IsValueType)
            {
                return;
            }
            binding.Property.SetValue(this, ConvertValue(value, type));
        }

        internal static object ConvertValue(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value))
            {
                return value;
            }
            if (type == typeof(string))
            {
                return Convert.ToString(value, CultureInfo.CurrentCulture);
            }
            if (type == typeof(ImageSource))
            {
                return ImageSource.FromFile(value.ToString());
            }
            return Convert.ChangeType(value, type, CultureInfo.CurrentCulture);
        }

        public T FindByName<T>(string name)
        {
            for (Element element = this; element != null; element = element.Parent)
            {
                if (element.NameScope != null)
                {
                    return element.NameScope.TryGetValue(name, out object found) ? (T)found : default(T);
                }
            }
            return default(T);
        }
    }

    public class VisualElement : Element
    {
        public bool IsVisible { get; set; } = true;
        public bool IsEnabled { get; set; } = true;
        public double HeightRequest { get; set; } = -1;
        /// <summary>
        /// Settable here, while in Xamarin.Forms Width and Height are read-only and assigned by
        /// layout; nothing in this stub lays out, so they stay -1 unless set.
        /// </summary>
        public double Width { get; set; } = -1;
        public double Height { get; set; } = -1;
        public double Scale { get; set; } = 1;
        public double TranslationX { get; set; }
        public double TranslationY { get; set; }
        public double AnchorX { get; set; } = 0.5;
        public double AnchorY { get; set; } = 0.5;
    }

    public class View : VisualElement
    {
        public IList<GestureRecognizer> GestureRecognizers { get; } = new List<GestureRecognizer>();
    }

    public class ElementList<T> : System.Collections.ObjectModel.Collection<T> where T : Element
    {
        readonly Element _owner;

        internal ElementList(Element owner)
        {
            _owner = owner;
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            _owner.Adopt(item);
        }

        protected override void SetItem(int index, T item)
        {
            base.SetItem(index, item);
            _owner.Adopt(item);
        }
    }

    public class Layout<T> : View where T : View
    {
        public Layout()
        {
            Children = new ElementList<T>(this);
        }

        public IList<T> Children { get; }

        public override IEnumerable<Element> LogicalChildren
        {
            get { return Children; }
        }
    }

    public class Grid : Layout<View>
    {
    }

    public class StackLayout : Layout<View>
    {
    }

    public class RelativeLayout : Layout<View>
    {
    }

    public class ContentView : View
    {
        View _content;

        public View Content
        {
            get { return _content; }
            set
            {
                _content = value;
                Adopt(value);
            }
        }

        public override IEnumerable<Element> LogicalChildren
        {
            get { return _content == null ? Enumerable.Empty<Element>() : new Element[] { _content }; }
        }
    }

    public class Frame : ContentView
    {
    }

    public class ScrollView : ContentView
    {
    }
}
