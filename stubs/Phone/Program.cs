// The phone stand-in: does Android's part for the Droid head and no more. It starts the launcher activity,
// runs its lifecycle on one main thread, prints the shown page as text and takes typed touches.
using System.Collections.Concurrent;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Bluetooth;
using HiveBluetooth;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Phone;

/// <summary>
/// The phone's main thread: runs what is posted to it, one at a time.
/// </summary>
class MainLoop : SynchronizationContext
{
    readonly BlockingCollection<(SendOrPostCallback, object)> queue = new();

    public override void Post(SendOrPostCallback d, object state)
    {
        // Work posted after Quit is dropped without a word, where the base SynchronizationContext
        // would still run it on the thread pool.
        if (!queue.IsAddingCompleted)
            queue.Add((d, state));
    }

    /// <summary>
    /// Copies are this same loop, so work posted through any copy still runs on the main thread;
    /// the base class would hand out a new context that posts to the thread pool.
    /// </summary>
    public override SynchronizationContext CreateCopy() => this;

    public void Run()
    {
        SetSynchronizationContext(this);
        foreach (var (d, state) in queue.GetConsumingEnumerable())
        {
            try
            {
                d(state);
            }
            catch (Exception e)
            {
                // An exception on the main thread is printed and the loop goes on with the next
                // item, where Android would end the app.
                Console.WriteLine($"Phone: unhandled exception on the main thread: {e}");
            }
        }
    }

    public void Quit() => queue.CompleteAdding();
}

static class Program
{
    const string Usage = "usage: Phone [--data FOLDER] [--sensors FILE] [--gps LAT,LON[,ALT]]";

    static readonly MainLoop mainLoop = new();
    static Activity activity;
    static Radio radio;

    static int Main(string[] args)
    {
        var options = new Dictionary<string, string>();
        for (var i = 0; i + 1 < args.Length; i += 2)
            options[args[i]] = args[i + 1];
        if (args.Length % 2 != 0 || options.Keys.Any(k => k is not ("--data" or "--sensors" or "--gps")))
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }

        // The app's data folder: Environment.SpecialFolder.LocalApplicationData is $XDG_DATA_HOME here.
        var data = Path.GetFullPath(options.GetValueOrDefault("--data", "phone-data"));
        Directory.CreateDirectory(data);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);

        LoadManifest();
        if (options.TryGetValue("--gps", out var gps))
        {
            var numbers = gps.Split(',').Select(n => double.Parse(n, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            // The location is this fixed point from --gps, where on a device Geolocation asks the
            // system's location provider.
            Geolocation.Fix = new Location(numbers[0], numbers[1], numbers.Length > 2 ? numbers[2] : null);
        }

        radio = new Radio(mainLoop, Radio.Load(options.GetValueOrDefault("--sensors", Path.Combine(AppContext.BaseDirectory, "sensors.txt"))));
        DependencyService.RegisterSingleton<IBle>(radio);

        mainLoop.Post(_ => Start(), null);
        new Thread(ReadTouches) { IsBackground = true }.Start();
        mainLoop.Run();
        return 0;
    }

    /// <summary>
    /// The app's name and version from its manifest, as Android installs it.
    /// </summary>
    internal static void LoadManifest()
    {
        var manifest = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Properties", "AndroidManifest.xml")).Root;
        XNamespace android = "http://schemas.android.com/apk/res/android";
        AppInfo.Name = (string)manifest.Element("application").Attribute(android + "label");
        AppInfo.VersionString = (string)manifest.Attribute(android + "versionName");
        AppInfo.BuildString = (string)manifest.Attribute(android + "versionCode");
        // The model and Android version are fixed values here, where on a device
        // Xamarin.Essentials reads them from the system.
        DeviceInfo.Model = "Phone stand-in";
        DeviceInfo.VersionString = "13";
    }

    static void Start()
    {
        var launcher = Assembly.Load("HiveGateway.Droid").GetTypes()
            .Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
        activity = (Activity)System.Activator.CreateInstance(launcher);
        activity.PerformCreate(null);
        Layout();
        // Appearing is sent by hand here and in the go touch, where on a device Xamarin.Forms
        // sends Appearing and Disappearing itself when a page is shown or left.
        Shell.Current.CurrentPage.SendAppearing();
        Console.WriteLine(Help);
        Show();
    }

    const string Help = """
        Touches: go PAGE | tap TEXT | type LABEL = TEXT | pull | rotate | sleep | resume | wait SECONDS | quit
        Switches: bluetooth on|off | location on|off | network on|off | permission grant|deny
        Sensors: add ADDRESS [READINGS HEX] | reset ADDRESS | (an empty line shows the page again)
        """;

    static void ReadTouches()
    {
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length > 0 && words[0] == "wait")
            {
                Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture)));
                continue;
            }
            using var done = new ManualResetEventSlim();
            mainLoop.Post(_ =>
            {
                try
                {
                    Touch(words.FirstOrDefault() ?? "", words.ElementAtOrDefault(1) ?? "");
                }
                catch (Exception e)
                {
                    Console.WriteLine($"Phone: {e.Message}");
                }
                done.Set();
            }, null);
            done.Wait();
            if (words.FirstOrDefault() == "quit")
                return;
            // What the touch starts shows on the next frame.
            Thread.Sleep(300);
            mainLoop.Post(_ => Show(), null);
        }
        mainLoop.Post(_ => Touch("quit", ""), null);
    }

    static void Touch(string verb, string rest)
    {
        var page = Shell.Current.CurrentPage;
        bool on = rest == "on";
        switch (verb)
        {
            case "": break;
            case "go":
                var item = Shell.Current.Items.FirstOrDefault(i => string.Equals(i.Title, rest, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException($"no flyout item '{rest}'");
                page.SendDisappearing();
                Shell.Current.CurrentItem = item;
                Shell.Current.CurrentPage.SendAppearing();
                break;
            case "tap":
                var target = Elements(page).FirstOrDefault(e => e switch
                {
                    Button b => b.Text == rest && b.IsEnabled,
                    TextCell c => c.Text == rest,
                    _ => false,
                }) ?? throw new ArgumentException($"nothing to tap called '{rest}'");
                if (target is Button button)
                    ((IButtonController)button).SendClicked();
                else
                    ((TextCell)target).Command?.Execute(((TextCell)target).CommandParameter);
                break;
            case "type":
                var parts = rest.Split('=', 2);
                var entry = Elements(page).OfType<EntryCell>().FirstOrDefault(c => c.Label == parts[0].Trim() && c.IsEnabled)
                    ?? throw new ArgumentException($"no entry called '{parts[0].Trim()}'");
                // A typed line replaces the whole text at once and then raises Completed, where on
                // a device the text changes key by key and Completed comes only when the
                // keyboard's enter key is pressed.
                entry.Text = parts.ElementAtOrDefault(1)?.Trim() ?? "";
                entry.SendCompleted();
                break;
            case "pull":
                var list = Elements(page).OfType<ListView>().FirstOrDefault(l => l.IsPullToRefreshEnabled && l.IsVisible)
                    ?? throw new ArgumentException("nothing to pull");
                ((IListViewController)list).SendRefreshing();
                break;
            case "rotate":
                DeviceDisplay.MainDisplayInfo = new DisplayInfo(DeviceDisplay.MainDisplayInfo.Orientation == DisplayOrientation.Landscape
                    ? DisplayOrientation.Portrait : DisplayOrientation.Landscape);
                Layout();
                break;
            case "sleep": activity.PerformPause(); break;
            case "resume": activity.PerformResume(); break;
            case "bluetooth": BluetoothAdapter.DefaultAdapter.IsEnabled = on; break;
            case "location":
                Android.Locations.LocationManager.Default.IsLocationEnabled = on;
                break;
            case "network": Connectivity.NetworkAccess = on ? NetworkAccess.Internet : NetworkAccess.None; break;
            // Every permission request gets the one answer set here, where Android asks the user
            // about each permission.
            case "permission": Permissions.Answer = rest == "grant" ? PermissionStatus.Granted : PermissionStatus.Denied; break;
            case "add":
            case "reset":
                var words = rest.Split(' ', 2);
                var sensor = radio.Sensors.FirstOrDefault(s => string.Equals(s.Address, words[0], StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException($"no sensor {words[0]}");
                if (verb == "reset")
                    sensor.Reset();
                else
                    sensor.Append(words.Length > 1 ? Convert.FromHexString(words[1].Replace(" ", "")) : null);
                break;
            case "quit":
                activity.PerformPause();
                mainLoop.Quit();
                break;
            default:
                Console.WriteLine(Help);
                break;
        }
    }

    static void Layout()
    {
        // The screen is a fixed 400 by 800 units, swapped on rotate, where a device lays the page
        // out to its own display size.
        var (width, height) = DeviceDisplay.MainDisplayInfo.Orientation == DisplayOrientation.Landscape ? (800, 400) : (400, 800);
        Application.Current.MainPage.Layout(new Rectangle(0, 0, width, height));
    }

    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, Cell> cells = new();

    /// <summary>
    /// The visible elements of the page in reading order, list items through their templates.
    /// </summary>
    internal static IEnumerable<object> Elements(object element)
    {
        if (element is VisualElement { IsVisible: false })
            yield break;
        yield return element;
        IEnumerable<object> children = element switch
        {
            ContentPage p => [p.Content],
            ContentView v => [v.Content],
            ViewCell c => [c.View],
            Layout<View> l => l.Children,
            TableView t => t.Root.SelectMany(s => s.Cast<object>().Prepend(s)),
            ListView l => (l.ItemsSource ?? Array.Empty<object>()).Cast<object>().Select(item => cells.GetValue(item, _ =>
            {
                // Every list item gets a cell, made once and kept while the item lives, where a
                // device makes cells only for the rows on screen.
                var template = l.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, l) : l.ItemTemplate;
                var cell = (Cell)template.CreateContent();
                cell.BindingContext = item;
                cell.Parent = l;
                return cell;
            })),
            _ => [],
        };
        foreach (var child in children.Where(c => c != null))
            foreach (var e in Elements(child))
                yield return e;
    }

    static void Show()
    {
        var shell = Shell.Current;
        var page = shell.CurrentPage;
        Console.WriteLine();
        Console.WriteLine($"=== {page.Title} ===  [menu: {string.Join(" | ", shell.Items.Select(i => i.Title))}]{(Shell.GetFlyoutBehavior(shell.CurrentItem) == FlyoutBehavior.Locked ? " (menu locked open)" : "")}");
        foreach (var element in Elements(page))
        {
            switch (element)
            {
                case Grid grid:
                    foreach (var row in grid.Children.Where(c => c.IsVisible).OfType<Label>().DistinctBy(l => (Grid.GetRow(l), Grid.GetColumn(l), l.Text)).GroupBy(Grid.GetRow).OrderBy(g => g.Key))
                        Console.WriteLine("  " + string.Join("  ", row.Select(l => l.Text).Where(t => !string.IsNullOrEmpty(t))));
                    break;
                case Label label when label.Parent is not Grid:
                    Console.WriteLine($"  {label.Text}");
                    break;
                case Button button:
                    Console.WriteLine($"  [{button.Text}]");
                    break;
                case TableSection section when !string.IsNullOrEmpty(section.Title):
                    Console.WriteLine($"  -- {section.Title} --");
                    break;
                case TextCell cell:
                    Console.WriteLine($"  > {cell.Text}");
                    break;
                case EntryCell cell:
                    Console.WriteLine($"  {cell.Label}: {cell.Text}");
                    break;
                case ListView list when list.IsRefreshing:
                    Console.WriteLine("  (refreshing)");
                    break;
                case ActivityIndicator busy when busy.IsRunning:
                    Console.WriteLine("  (searching...)");
                    break;
            }
        }
    }
}
