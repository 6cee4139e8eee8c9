// The stand-in phone (no Android or iOS device here): the platform under Xamarin.Forms, with its
// main-thread queue, platform services, screen, touches, dialogs and web view, driven by text
// commands that stand for the user's touches and the web page's calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using MobileThinClient.CustomViews;
using Plugin.BLE;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace MobileThinClient.Host
{
    /// <summary>
    /// Acts both as the SynchronizationContext that async continuations post to and as
    /// Xamarin.Forms' platform services. Every posted action and every BeginInvokeOnMainThread call
    /// lands in one queue, which only Pump drains, on the thread that built the phone.
    /// </summary>
    public class Phone : SynchronizationContext, IPlatformServices
    {
        /// <summary>
        /// Filled from any thread by Post and BeginInvokeOnMainThread, and drained only by Pump, so
        /// queued work runs only while a command or a wait is pumping.
        /// </summary>
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        /// <summary>
        /// The thread that constructs the phone counts as the main thread for IsInvokeRequired, so
        /// it must also be the thread that calls Pump and Do.
        /// </summary>
        private readonly Thread mainThread = Thread.CurrentThread;
        private readonly TextWriter output;
        /// <summary>
        /// The pages that were shown at the last Settle, compared with a fresh snapshot to tell
        /// which pages get Appearing and which get Disappearing.
        /// </summary>
        private List<Page> shown = new List<Page>();
        /// <summary>
        /// The arguments of the last alert or action sheet opened, kept until an answer command; a
        /// second dialog replaces the first.
        /// </summary>
        private object dialog;

        public Phone(TextWriter output)
        {
            this.output = output;
            // Installed on the constructing thread, so awaits in the app resume through Post into
            // the queue instead of on the thread pool.
            SetSynchronizationContext(this);
            Device.PlatformServices = this;
            Device.SetIdiom(TargetIdiom.Phone);
            // Xamarin.Forms asks this provider for system styles; the empty dictionary gives it
            // none.
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
            // Page dialogs arrive through MessagingCenter. A sheet prints its destruction button,
            // then its other buttons, then cancel, and Open drops any that are null.
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName,
                (page, sheet) => Open(sheet, sheet.Title, new[] { sheet.Destruction }.Concat(sheet.Buttons).Append(sheet.Cancel)));
            // An alert prints its title and message as one trimmed line: a null title with the
            // message "Connect?" gives "Connect?". Its accept and cancel buttons follow.
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName,
                (page, alert) => Open(alert, (alert.Title + " " + alert.Message).Trim(), new[] { alert.Accept, alert.Cancel }));
        }

        /// <summary>
        /// Set only by the quit command; the program's read loop stops once this is true.
        /// </summary>
        public bool Quit { get; private set; }

        /// <summary>
        /// The cast throws while the main page is not a FlyoutPage, so commands that need the root
        /// print an error until the menu page exists.
        /// </summary>
        public FlyoutPage Root => (FlyoutPage)Application.Current.MainPage;

        /// <summary>The page shown as the detail.</summary>
        public Page Detail => (Root.Detail as NavigationPage)?.CurrentPage ?? Root.Detail;

        /// <summary>Starts the app with a simulated board in range for each NAME:SERIAL:TYPE:VERSION.</summary>
        public void Start(params string[] boards)
        {
            // The cast holds only while CrossBluetoothLE.Current is the simulated radio.
            var radio = (SimulatedRadio)CrossBluetoothLE.Current;
            // The radio first ends a scan that an app started before in this process began.
            SpinWait.SpinUntil(() => !radio.IsScanning);
            // The boards are replaced, not added to, so each Start sees exactly its own arguments.
            radio.Boards.Clear();
            foreach (string[] fields in boards.Select(b => b.Split(':')))
            {
                // Missing fields become null: "B1:42" gives the name B1, the serial 42, and a null
                // type and version.
                radio.Boards.Add(new SimulatedBoard(fields[0], Field(fields, 1), Field(fields, 2), Field(fields, 3)));
            }
            // The pages of an app started before in this process must not hear this one's messages.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // Setup wires the app's services and its log before SendStart; the log prints through
            // the same locked writer as the phone.
            new Setup(new PhoneLog(Print)).Initialize();
            Application.Current.SendStart();
            // Pumping with 0 runs the work queued by startup until the queue is empty, so the
            // first pages have appeared before Start returns.
            Pump(0);
        }

        private static string Field(string[] fields, int index) => index < fields.Length ? fields[index] : null;

        public void Do(string line)
        {
            Print("> " + line);
            // Extra spaces are dropped, and rest is the remaining words rejoined by single spaces:
            // "menu  2" gives rest "2".
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string rest = string.Join(" ", words.Skip(1));
            // The command goes through Run, so a bad number or a missing control prints an error
            // instead of ending the program.
            Run(() =>
            {
                switch (words.FirstOrDefault())
                {
                    case "screen":
                        Screen();
                        break;
                    case "menu":
                        // Rows are counted from 1 here, and likewise in the device, switch and
                        // link commands.
                        Tap(Root.Flyout, int.Parse(rest));
                        break;
                    case "device":
                        Tap(Detail, int.Parse(rest));
                        break;
                    case "switch":
                        // SetValueFromRenderer changes the value the way a touch would, so the
                        // switch's binding carries the change to the view model.
                        var toggle = Walk(Cells(Detail).ElementAt(int.Parse(rest) - 1).View).OfType<Switch>().First();
                        ((IElementController)toggle).SetValueFromRenderer(Switch.IsToggledProperty, !toggle.IsToggled);
                        break;
                    case "scan":
                        Walk(Detail).OfType<Button>().First(b => b.Text == "Scan").SendClicked();
                        break;
                    case "answer":
                        Answer(rest);
                        break;
                    case "page":
                        // The registered action receives the name and the remaining words as
                        // strings, the same way a call from the page would reach it.
                        Walk(Detail).OfType<JavascriptWebView>().First().InvokeAction(words[1], words.Skip(2).ToArray<object>());
                        break;
                    case "link":
                        var (label, span) = Links().ElementAt(int.Parse(rest) - 1);
                        span.GestureRecognizers.OfType<TapGestureRecognizer>().First().SendTapped(label);
                        break;
                    case "sleep":
                        Application.Current.SendSleep();
                        break;
                    case "resume":
                        Application.Current.SendResume();
                        break;
                    case "wait":
                        // Pumping for a fixed time lets work posted later from other threads, such
                        // as the end of a scan, run and print.
                        Pump(int.Parse(rest));
                        break;
                    case "quit":
                        Quit = true;
                        break;
                    default:
                        Print("unknown command");
                        break;
                }
            });
            // After each command the queue is drained, so the command's effects are printed before
            // the next line is read.
            Pump(0);
        }

        /// <summary>Runs the main thread's queue for ms milliseconds, or until it is empty for 0.</summary>
        public void Pump(int ms)
        {
            // The deadline is fixed before the loop. With ms 0 each TryTake waits no time, so the
            // loop ends at the first moment the queue is empty.
            DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
            // Settle runs before the loop and after each action, so every page change an action
            // makes is announced before the next action runs.
            Settle();
            // Max keeps the timeout from going negative once the deadline has passed, because
            // TryTake throws on a negative timeout other than -1.
            while (queue.TryTake(out Action action, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds)))
            {
                Run(action);
                Settle();
            }
        }

        private void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps nested exceptions, such as one thrown through a
                // reflection call, so the innermost cause is printed.
                Exception error = ex.GetBaseException();
                Print($"error: {error.GetType().Name}: {error.Message}");
            }
        }

        private void Print(string line)
        {
            // The lock keeps lines whole when the log prints from another thread while the phone
            // is printing.
            lock (output)
            {
                output.WriteLine(line);
            }
        }

        private List<Page> ShownPages()
        {
            // The main page can be null before the app sets one; Settle skips that null entry.
            var pages = new List<Page> { Application.Current?.MainPage };
            // Only a flyout root adds its menu and its detail. The detail here is the
            // NavigationPage itself, not the page inside it.
            if (pages[0] is FlyoutPage root)
            {
                pages.Add(root.Flyout);
                pages.Add(root.Detail);
            }
            return pages;
        }

        /// <summary>Sends Disappearing to the pages no longer shown and Appearing to the new ones.</summary>
        private void Settle()
        {
            List<Page> now = ShownPages();
            // These are set differences against the last snapshot: pages shown then but not now
            // are gone, and pages shown now but not then have come.
            List<Page> gone = shown.Except(now).ToList(), come = now.Except(shown).ToList();
            shown = now;
            gone.ForEach(page => page?.SendDisappearing());
            // Each arriving page is checked again against a fresh snapshot, because an earlier
            // Appearing handler may already have replaced it. Such a page is skipped, and the next
            // pass handles its replacement.
            foreach (Page page in come.Where(p => p != null && ShownPages().Contains(p)))
            {
                page.IsPlatformEnabled = true;
                page.SendAppearing();
                // Only the detail's arrival prints a title and hooks the web views; the menu
                // page's arrival does neither.
                if (page == (page.Parent as FlyoutPage)?.Detail)
                {
                    Print("page: " + Detail.Title);
                    foreach (JavascriptWebView web in Walk(Detail).OfType<JavascriptWebView>())
                    {
                        // Each script that is sent to the page prints as "page <- " followed by
                        // the script.
                        web.JavascriptRequested += (sender, script) => Print("page <- " + script);
                        Print("web view loads " + web.Uri);
                    }
                }
            }
            // Appearing handlers can navigate again, so Settle repeats until a pass finds no
            // change.
            if (gone.Count + come.Count > 0)
            {
                Settle();
            }
        }

        private void Open(object arguments, string text, IEnumerable<string> buttons)
        {
            dialog = arguments;
            Print($"dialog: {text} " + string.Join(" ", buttons.Where(b => b != null).Select(b => $"[{b}]")));
        }

        private void Answer(string text)
        {
            // The field is cleared before the result is set, so a dialog opened by code resumed
            // from this result is not wiped.
            object open = dialog;
            dialog = null;
            // An action sheet's answer is the typed text as given. For an alert, only the exact
            // accept text, such as "OK", answers true, and anything else answers false.
            if (open is ActionSheetArguments sheet)
            {
                sheet.SetResult(text);
            }
            else
            {
                ((AlertArguments)open).SetResult(text == ((AlertArguments)open).Accept);
            }
        }

        private void Screen()
        {
            // Prints the menu first and then the detail's current page, which is the page inside a
            // NavigationPage.
            foreach (Page page in new[] { Root.Flyout, Detail })
            {
                Print("== " + page.Title);
                // Empty lines, such as a label with no text or the marker of a list that is not
                // refreshing, are left out.
                foreach (string line in Describe(page).Where(l => !string.IsNullOrEmpty(l)))
                {
                    Print(line);
                }
            }
        }

        private static IEnumerable<string> Describe(Element element)
        {
            switch (element)
            {
                // A hidden element prints nothing, and neither do any of its children.
                case VisualElement hidden when !hidden.IsVisible:
                    return Enumerable.Empty<string>();
                case ListView list:
                    // Each row prints its number and its view's parts joined by " | ": for example
                    // "2: Board | off".
                    return Cells(list).Select((cell, i) => $"{i + 1}: " + string.Join(" | ", Describe(cell.View)))
                        .Append(list.IsRefreshing ? "(refreshing)" : null);
                // Tappable spans print in angle brackets. The link command counts these from 1, in
                // the same order.
                case Label label when label.FormattedText != null:
                    return new[] { string.Concat(label.FormattedText.Spans.Select(s => s.GestureRecognizers.Count > 0 ? $"<{s.Text}>" : s.Text)) };
                case Label label:
                    return new[] { label.Text };
                case Button button:
                    return new[] { $"[{button.Text}]" };
                case Switch toggle:
                    return new[] { toggle.IsToggled ? "on" : "off" };
                case JavascriptWebView web:
                    return new[] { "web view: " + web.Uri };
                default:
                    // Any other element prints only what its logical children print.
                    return ((IElementController)element).LogicalChildren.SelectMany(Describe);
            }
        }

        /// <summary>
        /// Walk yields the element first and then its descendants depth first, so First finds the
        /// earliest match in that order.
        /// </summary>
        private static IEnumerable<Element> Walk(Element element)
            => new[] { element }.Concat(((IElementController)element).LogicalChildren.SelectMany(Walk));

        private static IEnumerable<ViewCell> Cells(Element page)
        {
            // The cells come from the first ListView in the page's tree; the cast assumes each
            // cell is a ViewCell.
            var items = ((ITemplatedItemsView<Cell>)Walk(page).OfType<ListView>().First()).TemplatedItems;
            return Enumerable.Range(0, items.Count).Select(i => (ViewCell)items[i]);
        }

        /// <summary>A touch on row n of the page's list.</summary>
        private static void Tap(Page page, int n)
        {
            ListView list = Walk(page).OfType<ListView>().First();
            // Selecting the row's item raises ItemSelected, as a tap would. Selecting an item that
            // is already selected changes nothing, so a repeated tap on the same row raises no
            // event.
            list.SelectedItem = list.ItemsSource.Cast<object>().ElementAt(n - 1);
        }

        /// <summary>
        /// Pairs each tappable span with its label, in Walk order over the detail, so link n is the
        /// nth bracketed span that screen prints for the detail.
        /// </summary>
        private IEnumerable<(Label, Span)> Links() => Walk(Detail).OfType<Label>().Where(l => l.FormattedText != null)
            .SelectMany(l => l.FormattedText.Spans.Where(s => s.GestureRecognizers.Count > 0).Select(s => (l, s)));

        public override void Post(SendOrPostCallback callback, object state) => queue.Add(() => callback(state));

        public bool IsInvokeRequired => Thread.CurrentThread != mainThread;
        public string RuntimePlatform => "Linux";
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public void BeginInvokeOnMainThread(Action action) => queue.Add(action);
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        /// <summary>
        /// Every named font size comes out as 14.
        /// </summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 14;
        public void OpenUriAction(Uri uri) => Print("open " + uri);
        /// <summary>
        /// The calls below throw NotSupportedException. When a command reaches one of them, Run
        /// prints it as an error.
        /// </summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback) => throw new NotSupportedException();
        public Ticker CreateTicker() => throw new NotSupportedException();
        public string GetHash(string input) => throw new NotSupportedException();
        public string GetMD5Hash(string input) => throw new NotSupportedException();
        public Color GetNamedColor(string name) => throw new NotSupportedException();
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
        public void QuitApplication() => throw new NotSupportedException();
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => throw new NotSupportedException();

        private class SystemResources : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }
    }
}
