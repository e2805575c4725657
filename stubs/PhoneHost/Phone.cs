// Stand-in for the phone's Xamarin.Forms platform and screen: a console program that runs the project's App,
// shows its page as text (visible labels, progress bars and list rows) and takes typed taps:
// "tap N" taps row N of the visible list, "refresh" pulls it, "quit" (or the end of input) quits.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FirmwareManager;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace PhoneHost
{
    class Platform : IPlatformServices
    {
        public bool IsInvokeRequired => false;
        public string RuntimePlatform => "PhoneHost";
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public void BeginInvokeOnMainThread(Action action) => action();
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public string GetHash(string input) => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(input)));
        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input)));
        public Color GetNamedColor(string name) => Color.Default;
        // Default, Micro, Small, Medium, Large, Body, Header, Title, Subtitle, Caption
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => new double[] { 14, 10, 12, 16, 20, 14, 18, 22, 16, 12 }[(int)size];
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest();
        public void StartTimer(TimeSpan interval, Func<bool> callback) => Task.Run(async () => { do await Task.Delay(interval); while (callback()); });
        public Ticker CreateTicker() => throw new NotSupportedException();
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
        public void OpenUriAction(Uri uri) => throw new NotSupportedException();
        public void QuitApplication() => Environment.Exit(0);
    }

    class SystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    /// <summary>
    /// The phone showing the app's MainPage.
    /// </summary>
    public class Phone
    {
        public MainPage Page { get; }
        DateTime changed = DateTime.Now;
        bool shown;

        static Phone()
        {
            Device.PlatformServices = new Platform();
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
        }

        /// <summary>
        /// Starts the app and shows its page, printing each new BusyText.
        /// </summary>
        public Phone()
        {
            Page = (MainPage)new App().MainPage;
            Page.PropertyChanged += (o, e) =>
            {
                lock (this)
                {
                    changed = DateTime.Now;
                    // Each new BusyText, the busy overlay's text when it showed again unchanged, and its progress
                    bool text = e.PropertyName == nameof(Page.BusyText), hidden = e.PropertyName == nameof(Page.IsBusy) && !Page.IsBusy;
                    if (text || (hidden && !shown)) Console.WriteLine("... " + Page.BusyText);
                    if (text || hidden) shown = text;
                    if (e.PropertyName == nameof(Page.BusyProgress) && Page.IsBusy && Page.BusyProgress >= 0)
                        Console.WriteLine("... [" + Page.BusyProgress.ToString("P0") + "]");
                }
            };
            Page.SendAppearing();
        }

        /// <summary>
        /// Waits until the page is not busy and none of its properties changed for half a second.
        /// </summary>
        public void WaitIdle()
        {
            lock (this) changed = DateTime.Now;
            while (true)
            {
                lock (this)
                    if (!Page.IsBusy && DateTime.Now - changed > TimeSpan.FromMilliseconds(500)) return;
                Thread.Sleep(50);
            }
        }

        public string Screen() => Text(Page);

        /// <summary>
        /// Taps row N (from 1) of the visible list, as a platform's renderer does.
        /// </summary>
        public void Tap(int row) => Visible(Page).OfType<ListView>().First().NotifyRowTapped(row - 1);

        /// <summary>
        /// Pulls the visible list, when its pull-to-refresh is enabled.
        /// </summary>
        public void Refresh()
        {
            ListView list = Visible(Page).OfType<ListView>().First();
            if (list.IsPullToRefreshEnabled) ((IListViewController)list).SendRefreshing();
        }

        static IEnumerable<Element> Visible(Element element)
        {
            if (element is VisualElement visual && !visual.IsVisible) yield break;
            yield return element;
            if (element is ListView) yield break;
            foreach (Element child in ((IElementController)element).LogicalChildren)
                foreach (Element descendant in Visible(child))
                    yield return descendant;
        }

        static string Text(Element root)
        {
            StringBuilder text = new StringBuilder();
            foreach (Element element in Visible(root))
            {
                if (element is Label label && !string.IsNullOrEmpty(label.Text)) text.AppendLine(label.Text);
                if (element is ProgressBar bar) text.AppendLine("[" + bar.Progress.ToString("P0") + "]");
                if (element is ListView list)
                {
                    int row = 0;
                    foreach (ViewCell cell in list.TemplatedItems)
                        text.AppendLine(++row + ". " + Text(cell.View).TrimEnd().Replace(Environment.NewLine, "  |  "));
                }
            }
            return text.ToString();
        }

        static void Main()
        {
            Phone phone = new Phone();
            for (string command = "start"; command != null && command != "quit"; command = Console.ReadLine())
            {
                if (Console.IsInputRedirected && command != "start") Console.WriteLine(command);
                try
                {
                    string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 2 && words[0] == "tap") phone.Tap(int.Parse(words[1]));
                    else if (command == "refresh") phone.Refresh();
                    else if (command != "start") Console.WriteLine("Commands: tap N, refresh, quit");
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
                phone.WaitIdle();
                Console.Write("----- screen -----\n" + phone.Screen() + "------------------\n> ");
            }
        }
    }
}
