// Stand-in for Xamarin.Forms (Application, Page, ContentPage, NavigationPage, INavigation, FormsDevice hooks): headless, no renderer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public static class FormsDevice
    {
        public static Func<string, string, string, string, Task<string>> Alert;
        public static Func<string, string, string, string[], Task<string>> ActionSheet;
        public static event Action<Page> PageShown;
        public static SynchronizationContext MainThread;

        internal static void Show(Page page)
        {
            PageShown?.Invoke(page);
        }
    }

    public class Application : Element
    {
        Page _mainPage;

        public Application()
        {
            Current = this;
        }

        public static Application Current { get; set; }

        public Page MainPage
        {
            get { return _mainPage; }
            set
            {
                _mainPage = value;
                Adopt(value);
                Page shown = value;
                if (value is NavigationPage navigationPage)
                {
                    navigationPage.CurrentPage?.SendAppearing();
                    shown = navigationPage.CurrentPage;
                }
                else
                {
                    value?.SendAppearing();
                }
                FormsDevice.Show(shown);
            }
        }

        public override IEnumerable<Element> LogicalChildren
        {
            get { return _mainPage == null ? Enumerable.Empty<Element>() : new Element[] { _mainPage }; }
        }
    }

    public struct Thickness
    {
        public double Left, Top, Right, Bottom;

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public static Thickness Parse(string text)
        {
            double[] v = text.Split(',').Select(s => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            return v.Length == 4 ? new Thickness(v[0], v[1], v[2], v[3])
                : v.Length == 2 ? new Thickness(v[0], v[1], v[0], v[1]) : new Thickness(v[0], v[0], v[0], v[0]);
        }
    }

    public class Page : VisualElement
    {
        public Page()
        {
            ToolbarItems = new ElementList<ToolbarItem>(this);
        }

        public string Title { get; set; }
        public Thickness Padding { get; set; }
        public IList<ToolbarItem> ToolbarItems { get; }
        public INavigation Navigation { get; internal set; } = new NavigationProxy();

        protected virtual void OnAppearing()
        {
        }

        protected virtual void OnDisappearing()
        {
        }

        internal void SendAppearing()
        {
            OnAppearing();
        }

        internal void SendDisappearing()
        {
            OnDisappearing();
        }

        public Task<bool> DisplayAlert(string title, string message, string cancel)
        {
            return DisplayAlert(title, message, null, cancel);
        }

        /// <summary>
        /// With no alert hook installed this returns false straight away, where Xamarin.Forms shows
        /// a dialog and waits for the user's choice.
        /// </summary>
        public async Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        {
            if (FormsDevice.Alert == null)
            {
                return false;
            }
            return await FormsDevice.Alert(title, message, accept, cancel) == accept;
        }

        /// <summary>
        /// Without an action-sheet hook the cancel text comes back at once, as if cancel had been
        /// chosen.
        /// </summary>
        public async Task<string> DisplayActionSheet(string title, string cancel, string destruction, params string[] buttons)
        {
            if (FormsDevice.ActionSheet == null)
            {
                return cancel;
            }
            return await FormsDevice.ActionSheet(title, cancel, destruction, buttons);
        }
    }

    public class ContentPage : Page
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

    public interface INavigation
    {
        IReadOnlyList<Page> NavigationStack { get; }
        Task PushAsync(Page page);
        Task<Page> PopAsync();
    }

    internal class NavigationProxy : INavigation
    {
        public IReadOnlyList<Page> NavigationStack
        {
            get { return new Page[0]; }
        }

        public Task PushAsync(Page page)
        {
            throw new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.");
        }

        public Task<Page> PopAsync()
        {
            throw new InvalidOperationException("PopAsync is not supported globally on Android, please use a NavigationPage.");
        }
    }

    public class NavigationPage : Page, INavigation
    {
        readonly List<Page> _stack = new List<Page>();

        public NavigationPage(Page root)
        {
            Navigation = this;
            Add(root);
        }

        public Page CurrentPage
        {
            get { return _stack.LastOrDefault(); }
        }

        public IReadOnlyList<Page> NavigationStack
        {
            get { return _stack.AsReadOnly(); }
        }

        public override IEnumerable<Element> LogicalChildren
        {
            get { return _stack; }
        }

        void Add(Page page)
        {
            _stack.Add(page);
            page.Navigation = this;
            Adopt(page);
        }

        public Task PushAsync(Page page)
        {
            Page old = CurrentPage;
            Add(page);
            old?.SendDisappearing();
            page.SendAppearing();
            FormsDevice.Show(CurrentPage);
            return Task.CompletedTask;
        }

        public Task<Page> PopAsync()
        {
            if (_stack.Count < 2)
            {
                return Task.FromResult<Page>(null);
            }
            Page old = CurrentPage;
            _stack.RemoveAt(_stack.Count - 1);
            old.SendDisappearing();
            CurrentPage.SendAppearing();
            FormsDevice.Show(CurrentPage);
            return Task.FromResult(old);
        }
    }

    public static class Device
    {
        /// <summary>
        /// With no main-thread context the action runs at once on the calling thread, whereas
        /// Xamarin.Forms posts it to the UI thread to run later.
        /// </summary>
        public static void BeginInvokeOnMainThread(Action action)
        {
            if (FormsDevice.MainThread == null)
            {
                action();
            }
            else
            {
                FormsDevice.MainThread.Post(_ => action(), null);
            }
        }
    }
}
