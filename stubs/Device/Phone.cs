// The device that plays the phone: starts the app's launcher activity on a main loop, prints its screen, takes touches as text commands.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Util;
using Plugin.Media;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace BridaVelDevice
{
    public class Phone
    {
        sealed class Prompt
        {
            public string Text;
            public string[] Buttons;      // null: free text (paths)
            public string CancelAnswer;
            public Action<string> Answer;
        }

        class DeviceException : Exception
        {
            public DeviceException(string message) : base(message) { }
        }

        public static TimeSpan Settle = TimeSpan.FromMilliseconds(50);
        public static TimeSpan Timeout = TimeSpan.FromSeconds(60);

        readonly MainLoop _loop;
        readonly List<Prompt> _prompts = new List<Prompt>();
        readonly List<string> _events = new List<string>();
        readonly List<Activity> _activities = new List<Activity>();   // the task's back stack, last on top

        Phone(string dataFolder)
        {
            DataFolder = Path.GetFullPath(dataFolder ?? Environment.GetEnvironmentVariable("DEVICE_DATA") ?? "device-data");
            Directory.CreateDirectory(DataFolder);
            // the app's home (SpecialFolder.Personal is $HOME/Documents on .NET for Linux)
            Directory.CreateDirectory(Path.Combine(DataFolder, "Documents"));
            Environment.SetEnvironmentVariable("HOME", DataFolder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            AndroidDevice.DataFolder = DataFolder;
            string[] size = (Environment.GetEnvironmentVariable("DEVICE_SCREEN") ?? "1080x2160").Split('x');
            AndroidDevice.Metrics = new DisplayMetrics
            {
                WidthPixels = int.Parse(size[0], CultureInfo.InvariantCulture),
                HeightPixels = int.Parse(size[1], CultureInfo.InvariantCulture),
                Density = float.Parse(Environment.GetEnvironmentVariable("DEVICE_DENSITY") ?? "2.75", CultureInfo.InvariantCulture)
            };

            ExpApp.AuthManager.HttpClientFactory = SignIn.SignInStandIn.Install(DataFolder);
            ExpApp.AuthManager.RedirectUri = SignIn.SignInStandIn.RedirectUri;
            // MSAL keeps its token cache on the phone (as MSAL for Android does), in the device's data folder
            string tokenCache = Path.Combine(DataFolder, "msal-cache.bin");
            ExpApp.AuthManager.AuthenticationClient.UserTokenCache.SetBeforeAccess(args =>
                args.TokenCache.DeserializeMsalV3(File.Exists(tokenCache) ? File.ReadAllBytes(tokenCache) : null, true));
            ExpApp.AuthManager.AuthenticationClient.UserTokenCache.SetAfterAccess(args =>
            {
                if (args.HasStateChanged) File.WriteAllBytes(tokenCache, args.TokenCache.SerializeMsalV3());
            });
            SignIn.SignInStandIn.BrowserShown = (shown, policy) =>
            {
                var done = new ManualResetEventSlim();
                _loop.Post(_ =>
                {
                    try
                    {
                        if (shown)
                        {
                            Event("browser: sign-in " + policy);
                            Activity?.PerformPause();
                        }
                        else
                        {
                            Activity?.PerformResume();
                        }
                    }
                    finally
                    {
                        done.Set();
                    }
                }, null);
                done.Wait(TimeSpan.FromSeconds(10));
            };

            _loop = new MainLoop(e => Event("[crash] " + e));
            AndroidDevice.StartActivity = StartActivity;
            AndroidDevice.Toast = text => Event("toast: " + text);
            AndroidDevice.Log = null;
            AndroidDevice.AnalyticsEvent = (name, bundle) => Event("analytics: " + name +
                (bundle == null ? "" : " {" + string.Join(", ", bundle.KeySet().Select(k => k + "=" + bundle.GetString(k))) + "}"));
            EssentialsDevice.OpenBrowser = uri => Event("browser: " + uri);
            EssentialsDevice.ComposeEmail = Environment.GetEnvironmentVariable("DEVICE_EMAIL") == "none" ? null : mail => Event("email: to " + string.Join("; ", mail.To ?? new List<string>()) +
                ", subject \"" + mail.Subject + "\", body \"" + mail.Body + "\"");
            EssentialsDevice.PickFiles = () => Ask<IEnumerable<string>>("file pick: paths separated by ';' (empty = cancel)", null, null,
                line => line.Length == 0 ? null : line.Split(';').Select(p => p.Trim()).Where(p => p.Length > 0).ToList());
            PluginDevice.PickPhoto = source => Ask<string>("photo pick (" + source + "): an image file path (empty = cancel)", null, null,
                line => line.Length == 0 ? null : line);
            FormsDevice.Alert = (title, message, accept, cancel) => Ask<string>("alert \"" + title + "\": " + message,
                accept == null ? new[] { cancel } : new[] { accept, cancel }, cancel, line => line);
            FormsDevice.ActionSheet = (title, cancel, destruction, buttons) => Ask<string>("action sheet \"" + title + "\"",
                buttons.Concat(new[] { destruction, cancel }).Where(b => !string.IsNullOrEmpty(b)).ToArray(), cancel, line => line);
        }

        public string DataFolder { get; }
        public string Screen { get; private set; }
        public bool Quitted { get; private set; }
        public Activity Activity { get; private set; }

        public bool WaitingOnUser
        {
            get { lock (_prompts) { return _prompts.Count > 0; } }
        }

        public Page CurrentPage
        {
            get
            {
                Page page = Xamarin.Forms.Application.Current?.MainPage;
                return page is NavigationPage navigation ? navigation.CurrentPage : page;
            }
        }

        // Starts the app (the [Application] class, then the MainLauncher activity) and returns when its home screen is idle.
        public static Phone Start(string dataFolder = null)
        {
            var phone = new Phone(dataFolder);
            Xamarin.Forms.Application.Current = null;
            phone._loop.Post(_ => phone.Launch(), null);
            phone.WaitIdle(() => Xamarin.Forms.Application.Current?.MainPage != null);
            phone.Screen = phone.Render();
            return phone;
        }

        // One command line (or the answer to the pending prompt); returns the screen once the app is idle.
        public string Do(string line)
        {
            line = (line ?? "").Trim();
            if (Quitted)
            {
                return Screen;
            }
            if (line == "quit")
            {
                Quit();
                return Screen;
            }
            Prompt prompt;
            lock (_prompts)
            {
                prompt = _prompts.FirstOrDefault();
            }
            if (prompt != null)
            {
                string answer = line == "back" ? prompt.CancelAnswer
                    : prompt.Buttons == null ? line : prompt.Buttons.FirstOrDefault(b => string.Equals(b, line, StringComparison.OrdinalIgnoreCase));
                if (answer == null && prompt.Buttons != null)
                {
                    Event("[device] answer with one of: " + string.Join(", ", prompt.Buttons));
                }
                else
                {
                    Resolve(prompt, answer);
                }
            }
            else if (line.Length > 0)
            {
                _loop.Post(_ =>
                {
                    try
                    {
                        Command(line);
                    }
                    catch (DeviceException e)
                    {
                        Event("[device] " + e.Message);
                    }
                }, null);
            }
            WaitIdle(null);
            Screen = Render();
            return Screen;
        }

        // End of input: every pending prompt is cancelled, then the phone stops.
        public string CancelAndQuit()
        {
            for (int i = 0; i < 20 && WaitingOnUser && !Quitted; i++)
            {
                Prompt prompt;
                lock (_prompts)
                {
                    prompt = _prompts[0];
                }
                Resolve(prompt, prompt.CancelAnswer);
                WaitIdle(null);
            }
            Screen = Render();
            Quit();
            return Screen;
        }

        public void Quit()
        {
            Quitted = true;
            _loop.Stop();
        }

        void Launch()
        {
            Assembly app = Assembly.Load("ExpApp.Android");
            Type applicationType = app.GetTypes().First(t => t.GetCustomAttribute<ApplicationAttribute>() != null);
            var application = (Android.App.Application)Activator.CreateInstance(applicationType, IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer);
            application.OnCreate();
            StartActivity(app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true));
        }

        /// <summary>
        /// Starting an activity here never pauses the one on top: the new one just gets
        /// PerformCreate with a null bundle and then PerformResume. On Android, by contrast, the
        /// current activity is paused before the new one resumes.
        /// </summary>
        void StartActivity(Type type)
        {
            // an activity marked NoHistory leaves the back stack when another starts
            if (Activity?.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true)
            {
                _activities.Remove(Activity);
            }
            var activity = (Activity)Activator.CreateInstance(type);
            _activities.Add(activity);
            Activity = activity;
            activity.PerformCreate(null);
            activity.PerformResume();
        }

        /// <summary>
        /// Only an intent that names its component starts an activity. A chooser is printed as a
        /// share line, and any other intent is printed by its action. On Android, by contrast, an
        /// implicit intent is resolved to a matching activity, and ActivityNotFoundException is
        /// thrown when none matches.
        /// </summary>
        void StartActivity(Intent intent)
        {
            if (intent.ComponentType != null)
            {
                _loop.Post(_ => StartActivity(intent.ComponentType), null);
            }
            else if (intent.Action == Intent.ActionChooser && intent.InnerIntent != null)
            {
                Intent inner = intent.InnerIntent;
                var files = inner.Extras.TryGetValue(Intent.ExtraStream, out object stream) && stream is IEnumerable uris
                    ? uris.OfType<Android.Net.Uri>().Select(u => u.FilePath) : Enumerable.Empty<string>();
                intent.Extras.TryGetValue(Intent.ExtraTitle, out object title);
                Event("share \"" + title + "\": " + inner.Type + " " + string.Join(", ", files));
            }
            else
            {
                Event("intent: " + intent.Action);
            }
        }

        // Back on an activity's first page finishes it: the activity under it resumes, or the app is closed.
        void FinishActivity()
        {
            // Finishing only pauses the activity and drops it from the back stack, whereas Android
            // also stops and destroys it. When no activity is left, the whole phone quits here,
            // where Android would show the home screen.
            Activity.PerformPause();
            _activities.Remove(Activity);
            Activity = _activities.LastOrDefault();
            if (Activity == null)
            {
                Event("app closed");
                Quit();
                return;
            }
            Activity.PerformResume();
        }

        Task<T> Ask<T>(string text, string[] buttons, string cancel, Func<string, T> convert)
        {
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            var prompt = new Prompt { Text = text, Buttons = buttons, CancelAnswer = cancel };
            prompt.Answer = line => done.TrySetResult(line == null ? default(T) : convert(line));
            lock (_prompts)
            {
                _prompts.Add(prompt);
            }
            _loop.Touch();
            return done.Task;
        }

        void Resolve(Prompt prompt, string answer)
        {
            lock (_prompts)
            {
                _prompts.Remove(prompt);
            }
            _loop.Post(_ => prompt.Answer(answer), null);
        }

        void Event(string text)
        {
            lock (_events)
            {
                _events.Add(text);
            }
            _loop?.Touch();
        }

        // Idle: the main queue is empty and no async-void work is outstanding, or the app waits on the user; held for the settle time.
        void WaitIdle(Func<bool> ready)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (watch.Elapsed < Timeout && !Quitted)
            {
                bool idle = _loop.QueueEmpty && (!_loop.Busy || WaitingOnUser) && (ready == null || ready());
                if (idle && Environment.TickCount64 - _loop.LastChange >= Settle.TotalMilliseconds)
                {
                    return;
                }
                Thread.Sleep(10);
            }
            if (!Quitted)
            {
                Event("[device] still busy after " + Timeout.TotalSeconds + " s");
            }
        }

        string Render()
        {
            var screen = new StringBuilder();
            if (!Quitted)
            {
                Task<string> shown = Task.Run(() =>
                {
                    var done = new TaskCompletionSource<string>();
                    _loop.Post(_ =>
                    {
                        try
                        {
                            done.TrySetResult(DrawPage());
                        }
                        catch (Exception e)
                        {
                            done.TrySetResult("[device] cannot draw the page: " + e.Message + "\n");
                        }
                    }, null);
                    return done.Task;
                });
                screen.Append(shown.Wait(TimeSpan.FromSeconds(10)) ? shown.Result : "[device] the app is not responding\n");
            }
            lock (_events)
            {
                foreach (string line in _events)
                {
                    screen.Append(line).Append('\n');
                }
                _events.Clear();
            }
            lock (_prompts)
            {
                foreach (Prompt prompt in _prompts)
                {
                    screen.Append(prompt.Text).Append(prompt.Buttons == null ? "" : "  [" + string.Join("] [", prompt.Buttons) + "]").Append('\n');
                }
            }
            return screen.ToString();
        }

        string DrawPage()
        {
            var screen = new StringBuilder();
            Page page = CurrentPage;
            if (page == null)
            {
                return "(no page)\n";
            }
            screen.Append("== ").Append(page.Title).Append(" ==\n");
            if (page.ToolbarItems.Count > 0)
            {
                screen.Append("toolbar: ").Append(string.Join(" ", page.ToolbarItems.Select(t => "[" + ToolbarName(t) + "]"))).Append('\n');
            }
            foreach (Element element in Visible(page))
            {
                Draw(element, screen);
            }
            screen.Append("--\n");
            return screen.ToString();
        }

        static void Draw(Element element, StringBuilder screen)
        {
            switch (element)
            {
                case Label label:
                    if (!string.IsNullOrEmpty(label.Text))
                    {
                        screen.Append("label: ").Append(label.Text).Append('\n');
                    }
                    break;
                case Entry entry:
                    // An entry's text is printed as it is, even with IsPassword set, which a real
                    // screen would show masked.
                    screen.Append("entry ").Append(entry.StyleId).Append(": ").Append(entry.Text).Append('\n');
                    break;
                case Button button:
                    screen.Append("button: ").Append(button.Text).Append(button.StyleId == null ? "" : " (" + button.StyleId + ")").Append('\n');
                    break;
                case ImageButton imageButton:
                    screen.Append("image button: ").Append(imageButton.StyleId).Append('\n');
                    break;
                case Picker picker:
                    screen.Append("picker ").Append(picker.StyleId).Append(": ").Append(picker.SelectedItem ?? "(none)")
                        .Append("  [").Append(string.Join(" | ", picker.Items)).Append("]\n");
                    break;
                case DatePicker datePicker:
                    screen.Append("date ").Append(datePicker.StyleId).Append(": ").Append(datePicker.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append('\n');
                    break;
                case Switch toggle:
                    screen.Append("switch ").Append(toggle.StyleId).Append(": ").Append(toggle.IsToggled ? "on" : "off").Append('\n');
                    break;
                case SearchBar search:
                    screen.Append("search: ").Append(search.Text).Append('\n');
                    break;
                case ListView list:
                    int n = 0;
                    foreach (object item in Items(list))
                    {
                        screen.Append(++n).Append(". ").Append(RowText(list, item)).Append('\n');
                    }
                    if (n == 0)
                    {
                        screen.Append("(empty list)\n");
                    }
                    break;
                case Microcharts.Forms.ChartView chart:
                    foreach (var entry in chart.Chart?.Entries ?? Enumerable.Empty<Microcharts.ChartEntry>())
                    {
                        screen.Append("chart: ").Append(entry.Label).Append(" = ").Append(entry.ValueLabel).Append('\n');
                    }
                    break;
                case Xamarin.Forms.Image image:
                    string file = (image.Source as FileImageSource)?.File;
                    screen.Append(image.StyleId == null ? "image: " : "image " + image.StyleId + ": ").Append(string.IsNullOrEmpty(file) ? "none" : file).Append('\n');
                    break;
                case ContentView zoom when zoom.GestureRecognizers.Count > 0 && zoom.Content != null:
                    screen.Append("zoom: x").Append(zoom.Content.Scale.ToString("0.##", CultureInfo.InvariantCulture)).Append('\n');
                    break;
                case View view when Xamarin.Forms.Platform.Android.RendererRegistry.HasRenderer(view):
                    screen.Append("[banner height ").Append(view.HeightRequest.ToString(CultureInfo.InvariantCulture)).Append("]\n");
                    break;
            }
        }

        // The page's visible elements in order (a list's rows are not walked: they are drawn from its items).
        static IEnumerable<Element> Visible(Element element)
        {
            if (element is VisualElement visual && !visual.IsVisible)
            {
                yield break;
            }
            yield return element;
            if (element is ListView)
            {
                yield break;
            }
            foreach (Element child in element.LogicalChildren)
            {
                foreach (Element found in Visible(child))
                {
                    yield return found;
                }
            }
        }

        static List<object> Items(ListView list)
        {
            return list.ItemsSource?.Cast<object>().ToList() ?? new List<object>();
        }

        static Cell MakeCell(ListView list, object item)
        {
            var cell = (Cell)list.ItemTemplate.CreateContent();
            cell.BindingContext = item;
            return cell;
        }

        static string RowText(ListView list, object item)
        {
            if (list.ItemTemplate == null)
            {
                return item?.ToString();
            }
            Cell cell = MakeCell(list, item);
            if (cell is TextCell text)
            {
                return string.IsNullOrEmpty(text.Detail) ? text.Text : text.Text + " | " + text.Detail;
            }
            return string.Join(" | ", Visible(cell).OfType<Label>().Where(l => !string.IsNullOrEmpty(l.Text)).Select(l => l.Text));
        }

        static string ToolbarName(ToolbarItem item)
        {
            return !string.IsNullOrEmpty(item.Text) ? item.Text : (item.IconImageSource as FileImageSource)?.File;
        }

        // Runs on the main loop.
        void Command(string line)
        {
            string[] words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string verb = words[0].ToLowerInvariant();
            string rest = words.Length > 1 ? words[1].Trim() : "";
            Page page = CurrentPage ?? throw new DeviceException("no page is shown");
            List<Element> elements = Visible(page).ToList();
            switch (verb)
            {
                case "tap":
                    ToolbarItem tool = page.ToolbarItems.FirstOrDefault(t => Same(ToolbarName(t), rest) || Same(Path.GetFileNameWithoutExtension(ToolbarName(t)), rest));
                    if (tool != null)
                    {
                        tool.Activate();
                        return;
                    }
                    var target = elements.OfType<View>().FirstOrDefault(v => (v is Button b && (Same(b.Text, rest) || Same(b.StyleId, rest)))
                        || (v is ImageButton && Same(v.StyleId, rest))) ?? throw new DeviceException("nothing to tap named " + rest);
                    if (!target.IsEnabled)
                    {
                        throw new DeviceException(rest + " is disabled");
                    }
                    if (target is Button button)
                    {
                        button.SendClicked();
                    }
                    else
                    {
                        ((ImageButton)target).SendClicked();
                    }
                    return;
                case "type":
                    string[] nameText = rest.Split(' ', 2);
                    Find<Entry>(elements, nameText[0]).Text = nameText.Length > 1 ? nameText[1] : "";
                    return;
                case "pick":
                    string[] nameItem = rest.Split(' ', 2);
                    Picker picker = Find<Picker>(elements, nameItem[0]);
                    string item = nameItem.Length > 1 ? nameItem[1] : "";
                    int index = picker.Items.ToList().FindIndex(i => Same(i, item));
                    if (index < 0)
                    {
                        throw new DeviceException(nameItem[0] + " has no item " + item);
                    }
                    picker.SelectedIndex = index;
                    return;
                case "date":
                    string[] nameDate = rest.Split(' ', 2);
                    if (nameDate.Length < 2 || !DateTime.TryParseExact(nameDate[1], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
                    {
                        throw new DeviceException("date <name> <yyyy-MM-dd>");
                    }
                    Find<DatePicker>(elements, nameDate[0]).Date = date;
                    return;
                case "toggle":
                    Switch toggle = Find<Switch>(elements, rest);
                    toggle.IsToggled = !toggle.IsToggled;
                    return;
                case "search":
                    (elements.OfType<SearchBar>().FirstOrDefault() ?? throw new DeviceException("no search bar")).Text = rest;
                    return;
                case "row":
                case "hold":
                    ListView list = elements.OfType<ListView>().FirstOrDefault() ?? throw new DeviceException("no list");
                    string[] numberAction = rest.Split(' ', 2);
                    List<object> items = Items(list);
                    if (!int.TryParse(numberAction[0], out int n) || n < 1 || n > items.Count)
                    {
                        throw new DeviceException("no row " + numberAction[0]);
                    }
                    if (verb == "row")
                    {
                        list.NotifyItemTapped(items[n - 1]);
                        return;
                    }
                    string action = numberAction.Length > 1 ? numberAction[1] : "";
                    MenuItem menu = MakeCell(list, items[n - 1]).ContextActions.FirstOrDefault(m => Same(m.Text, action))
                        ?? throw new DeviceException("row " + n + " has no action " + action);
                    menu.Activate();
                    return;
                case "pinch":
                case "doubletap":
                    View zoom = elements.OfType<View>().FirstOrDefault(v => v.GestureRecognizers.Count > 0) ?? throw new DeviceException("nothing to zoom");
                    if (verb == "pinch")
                    {
                        if (!double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out double scale))
                        {
                            throw new DeviceException("pinch <scale>");
                        }
                        foreach (PinchGestureRecognizer pinch in zoom.GestureRecognizers.OfType<PinchGestureRecognizer>())
                        {
                            // Each pinch recognizer gets one SendPinch call with the given scale
                            // and the origin at the view's centre. A real pinch reports a run of
                            // updates that follow the fingers.
                            pinch.SendPinch(zoom, scale, new Xamarin.Forms.Point(0.5, 0.5));
                        }
                    }
                    else
                    {
                        foreach (TapGestureRecognizer tap in zoom.GestureRecognizers.OfType<TapGestureRecognizer>())
                        {
                            tap.SendTapped(zoom);
                            if (tap.NumberOfTapsRequired < 2)
                            {
                                tap.SendTapped(zoom);
                            }
                        }
                    }
                    return;
                case "back":
                    // Back pops the navigation stack or finishes the activity directly. In
                    // Xamarin.Forms on Android, by contrast, the back key first goes to the
                    // activity's OnBackPressed and the page's OnBackButtonPressed, which can keep
                    // the page shown.
                    if (page.Navigation.NavigationStack.Count < 2)
                    {
                        FinishActivity();
                        return;
                    }
                    page.Navigation.PopAsync();
                    return;
                default:
                    throw new DeviceException("commands: tap, type, pick, date, toggle, search, row, hold, pinch, doubletap, back, quit");
            }
        }

        static T Find<T>(List<Element> elements, string name) where T : Element
        {
            return elements.OfType<T>().FirstOrDefault(e => Same(e.StyleId, name)) ?? throw new DeviceException("no " + typeof(T).Name + " named " + name);
        }

        static bool Same(string a, string b)
        {
            return a != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
