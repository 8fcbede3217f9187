// Stand-in for Xamarin.Forms controls, cells, images, gestures and event args: headless, the device triggers them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Xamarin.Forms
{
    public class Label : View
    {
        public string Text { get; set; }
    }

    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(string oldTextValue, string newTextValue)
        {
            OldTextValue = oldTextValue;
            NewTextValue = newTextValue;
        }

        public string OldTextValue { get; }
        public string NewTextValue { get; }
    }

    public class Entry : View
    {
        string _text;

        public event EventHandler<TextChangedEventArgs> TextChanged;

        public string Text
        {
            get { return _text; }
            set
            {
                string old = _text;
                _text = value;
                if (old != value)
                {
                    TextChanged?.Invoke(this, new TextChangedEventArgs(old, value));
                }
            }
        }
    }

    public class SearchBar : View
    {
        string _text;

        public event EventHandler<TextChangedEventArgs> TextChanged;

        public string Placeholder { get; set; }

        public string Text
        {
            get { return _text; }
            set
            {
                string old = _text;
                _text = value;
                if (old != value)
                {
                    TextChanged?.Invoke(this, new TextChangedEventArgs(old, value));
                }
            }
        }
    }

    public class Button : View
    {
        public event EventHandler Clicked;

        public string Text { get; set; }

        /// <summary>
        /// Only raises Clicked; this stub has no Command, which Xamarin.Forms also executes on a
        /// click.
        /// </summary>
        public void SendClicked()
        {
            Clicked?.Invoke(this, EventArgs.Empty);
        }
    }

    public class ImageButton : View
    {
        public event EventHandler Clicked;

        public ImageSource Source { get; set; }

        public void SendClicked()
        {
            Clicked?.Invoke(this, EventArgs.Empty);
        }
    }

    public class Image : View
    {
        public ImageSource Source { get; set; }
    }

    public class ActivityIndicator : View
    {
        public bool IsRunning { get; set; }
    }

    public class ToggledEventArgs : EventArgs
    {
        public ToggledEventArgs(bool value)
        {
            Value = value;
        }

        public bool Value { get; }
    }

    public class Switch : View
    {
        bool _isToggled;

        public event EventHandler<ToggledEventArgs> Toggled;

        public bool IsToggled
        {
            get { return _isToggled; }
            set
            {
                if (_isToggled != value)
                {
                    _isToggled = value;
                    Toggled?.Invoke(this, new ToggledEventArgs(value));
                }
            }
        }
    }

    public class Picker : View
    {
        readonly ObservableCollection<string> _items = new ObservableCollection<string>();
        int _selectedIndex = -1;

        public Picker()
        {
            _items.CollectionChanged += (sender, e) => SelectedIndex = Math.Min(_selectedIndex, _items.Count - 1);
        }

        public event EventHandler SelectedIndexChanged;

        public string Title { get; set; }

        public IList<string> Items
        {
            get { return _items; }
        }

        public object SelectedItem
        {
            get { return _selectedIndex < 0 ? null : _items[_selectedIndex]; }
            set { SelectedIndex = value == null ? -1 : _items.IndexOf(value.ToString()); }
        }

        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                int index = Math.Max(-1, Math.Min(value, _items.Count - 1));
                if (index != _selectedIndex)
                {
                    _selectedIndex = index;
                    SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }

    public class DateChangedEventArgs : EventArgs
    {
        public DateChangedEventArgs(DateTime oldDate, DateTime newDate)
        {
            OldDate = oldDate;
            NewDate = newDate;
        }

        public DateTime OldDate { get; }
        public DateTime NewDate { get; }
    }

    public class DatePicker : View
    {
        DateTime _date = DateTime.Today;

        public event EventHandler<DateChangedEventArgs> DateSelected;

        public string Format { get; set; }

        /// <summary>
        /// Accepts any date once its time part is dropped, with none of the minimum and maximum
        /// date checks Xamarin.Forms applies; the event fires only when the trimmed date differs.
        /// </summary>
        public DateTime Date
        {
            get { return _date; }
            set
            {
                DateTime old = _date;
                _date = value.Date;
                if (old != _date)
                {
                    DateSelected?.Invoke(this, new DateChangedEventArgs(old, _date));
                }
            }
        }
    }

    public class SelectedItemChangedEventArgs : EventArgs
    {
        public SelectedItemChangedEventArgs(object selectedItem)
        {
            SelectedItem = selectedItem;
        }

        public object SelectedItem { get; }
    }

    public class ItemTappedEventArgs : EventArgs
    {
        public ItemTappedEventArgs(object group, object item)
        {
            Group = group;
            Item = item;
        }

        public object Group { get; }
        public object Item { get; }
    }

    public class ListView : View
    {
        object _selectedItem;

        public event EventHandler<SelectedItemChangedEventArgs> ItemSelected;
        public event EventHandler<ItemTappedEventArgs> ItemTapped;

        public IEnumerable ItemsSource { get; set; }
        public DataTemplate ItemTemplate { get; set; }

        public object SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                if (!Equals(_selectedItem, value))
                {
                    _selectedItem = value;
                    ItemSelected?.Invoke(this, new SelectedItemChangedEventArgs(value));
                }
            }
        }

        public void NotifyItemTapped(object item)
        {
            SelectedItem = item;
            ItemTapped?.Invoke(this, new ItemTappedEventArgs(null, item));
        }
    }

    public class DataTemplate
    {
        readonly Func<object> _loadTemplate;

        public DataTemplate(Func<object> loadTemplate)
        {
            _loadTemplate = loadTemplate;
        }

        public object CreateContent()
        {
            return _loadTemplate();
        }
    }

    public class MenuItem : Element
    {
        public event EventHandler Clicked;

        public string Text { get; set; }
        public bool IsDestructive { get; set; }
        public object CommandParameter { get; set; }

        public virtual void Activate()
        {
            Clicked?.Invoke(this, EventArgs.Empty);
        }
    }

    public class ToolbarItem : MenuItem
    {
        public event EventHandler Activated;

        public ImageSource IconImageSource { get; set; }

        public FileImageSource Icon
        {
            get { return IconImageSource as FileImageSource; }
            set { IconImageSource = value; }
        }

        public override void Activate()
        {
            base.Activate();
            Activated?.Invoke(this, EventArgs.Empty);
        }
    }

    public class Cell : Element
    {
        public Cell()
        {
            ContextActions = new ElementList<MenuItem>(this);
        }

        public IList<MenuItem> ContextActions { get; }

        internal override IEnumerable<Element> BindingChildren
        {
            get { return LogicalChildren.Concat(ContextActions); }
        }
    }

    public class TextCell : Cell
    {
        public string Text { get; set; }
        public string Detail { get; set; }
    }

    public class ViewCell : Cell
    {
        View _view;

        public View View
        {
            get { return _view; }
            set
            {
                _view = value;
                Adopt(value);
            }
        }

        public override IEnumerable<Element> LogicalChildren
        {
            get { return _view == null ? Enumerable.Empty<Element>() : new Element[] { _view }; }
        }
    }

    public class ImageSource : Element
    {
        public static ImageSource FromFile(string file)
        {
            return new FileImageSource { File = file };
        }

        /// <summary>
        /// This stub always makes a file source from the string, unlike Xamarin.Forms, where a
        /// string that parses as an absolute non-file URI becomes a URI image source and only other
        /// strings become file sources.
        /// </summary>
        public static implicit operator ImageSource(string source)
        {
            return FromFile(source);
        }
    }

    public class FileImageSource : ImageSource
    {
        public string File { get; set; }

        public override string ToString()
        {
            return "File: " + File;
        }

        public static implicit operator FileImageSource(string file)
        {
            return new FileImageSource { File = file };
        }
    }

    /// <summary>
    /// Empty in this stub, unlike the Xamarin.Forms Color, which carries red, green, blue and alpha
    /// components and named color values.
    /// </summary>
    public struct Color
    {
    }

    public struct Point
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }

    /// <summary>
    /// This stub has no implicit conversion to T, unlike the Xamarin.Forms OnPlatform&lt;T&gt;, so
    /// nothing unwraps it except the XAML loader's own Android pick.
    /// </summary>
    public class OnPlatform<T>
    {
        public IList<On> Platforms { get; } = new List<On>();
        public T Android { get; set; }
        public T iOS { get; set; }
    }

    public class On
    {
        public IList<string> Platform { get; set; } = new List<string>();
        public object Value { get; set; }
    }

    public class GestureRecognizer : Element
    {
    }

    public enum GestureStatus
    {
        Started,
        Running,
        Completed,
        Canceled
    }

    public class PinchGestureUpdatedEventArgs : EventArgs
    {
        public PinchGestureUpdatedEventArgs(GestureStatus status, double scale, Point scaleOrigin)
        {
            Status = status;
            Scale = scale;
            ScaleOrigin = scaleOrigin;
        }

        public GestureStatus Status { get; }
        public double Scale { get; }
        public Point ScaleOrigin { get; }
    }

    public class PinchGestureRecognizer : GestureRecognizer
    {
        public event EventHandler<PinchGestureUpdatedEventArgs> PinchUpdated;

        /// <summary>
        /// Raises started, running and completed in one call, with the started and completed scale
        /// fixed at 1, whereas Xamarin.Forms reports each phase through its own send call.
        /// </summary>
        public void SendPinch(View sender, double scale, Point origin)
        {
            PinchUpdated?.Invoke(sender, new PinchGestureUpdatedEventArgs(GestureStatus.Started, 1, origin));
            PinchUpdated?.Invoke(sender, new PinchGestureUpdatedEventArgs(GestureStatus.Running, scale, origin));
            PinchUpdated?.Invoke(sender, new PinchGestureUpdatedEventArgs(GestureStatus.Completed, 1, origin));
        }
    }

    public class TapGestureRecognizer : GestureRecognizer
    {
        public event EventHandler Tapped;

        public int NumberOfTapsRequired { get; set; } = 1;

        /// <summary>
        /// Only raises Tapped with empty args; Xamarin.Forms also runs the recognizer's Command and
        /// passes its CommandParameter in the event args.
        /// </summary>
        public void SendTapped(View sender)
        {
            Tapped?.Invoke(sender, EventArgs.Empty);
        }
    }
}
