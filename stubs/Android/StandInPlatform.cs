// Stand-in for the Android platform's screen (no renderer here): it follows which pages are shown
// (Application.MainPage, the modal stack, NavigationPage/FlyoutPage/TabbedPage current pages),
// marks them platform-enabled and sends them Appearing/Disappearing, hands alerts, action sheets
// and prompts to answerers that the launcher or a test sets, and records what the app asks the
// OS to open (Device.OpenUri, intents). It also does the renderers' part in typing into an entry
// (the renderer registered for it, its control's key listener). It holds the app's data folder.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Android.Content;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    public static partial class StandInPlatform
    {
        /// <summary>The app's data folder: DRARETOR_DATA, else ~/.draretor. Tests set their own.</summary>
        public static string DataFolder { get; set; } = Environment.GetEnvironmentVariable("DRARETOR_DATA")
            ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".draretor");

        /// <summary>The innermost page on the screen (the detail of a menu page, the top of a navigation page).</summary>
        public static Page CurrentPage { get; private set; }

        /// <summary>Raised when another page comes on the screen.</summary>
        public static event Action<Page> PageShown;

        /// <summary>Answers an alert: true for its accept button. Default: the next of Answers, else false.</summary>
        public static Func<Page, AlertArguments, bool> AlertAnswerer = DefaultAlertAnswer;

        /// <summary>Answers an action sheet with the button chosen. Default: the next of Answers, else Cancel.</summary>
        public static Func<Page, ActionSheetArguments, string> ActionSheetAnswerer = DefaultActionSheetAnswer;

        /// <summary>Answers a prompt with the text typed (null: cancelled). Default: the next of Answers, else null.</summary>
        public static Func<Page, PromptArguments, string> PromptAnswerer = DefaultPromptAnswer;

        /// <summary>Answers the default answerers take in turn: a bool or button text for an alert, a string for the rest.</summary>
        public static readonly Queue<object> Answers = new Queue<object>();

        /// <summary>Every AlertArguments, ActionSheetArguments and PromptArguments shown, in order.</summary>
        public static readonly List<object> Popups = new List<object>();

        /// <summary>Every Uri given to Device.OpenUri.</summary>
        public static readonly List<Uri> OpenedUris = new List<Uri>();

        /// <summary>Every Intent the app started.</summary>
        public static readonly List<Intent> Intents = new List<Intent>();

        static readonly object subscriber = new object();
        static readonly HashSet<Page> watched = new HashSet<Page>();
        static readonly HashSet<ScrollView> scrolls = new HashSet<ScrollView>();
        static List<Page> shown = new List<Page>();
        static Application application;
        static ScreenNavigation navigation = new ScreenNavigation();

        internal static void Start()
        {
            MessagingCenter.Subscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName, (page, args) =>
            {
                Record(Popups, args, $"Alert: {args.Title} | {args.Message} [{args.Accept}/{args.Cancel}]");
                args.SetResult(AlertAnswerer(page, args));
            });
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(subscriber, Page.ActionSheetSignalName, (page, args) =>
            {
                Record(Popups, args, $"Action sheet: {args.Title} [{string.Join("/", args.Buttons)}] {args.Cancel}");
                args.SetResult(ActionSheetAnswerer(page, args));
            });
            MessagingCenter.Subscribe<Page, PromptArguments>(subscriber, Page.PromptSignalName, (page, args) =>
            {
                Record(Popups, args, $"Prompt: {args.Title} | {args.Message}");
                args.SetResult(PromptAnswerer(page, args));
            });
        }

        /// <summary>Puts the application on the screen, as LoadApplication does.</summary>
        public static void Attach(Application app)
        {
            application = app;
            navigation = new ScreenNavigation();
            app.NavigationProxy.Inner = navigation;
            app.PropertyChanged += (sender, e) =>
            {
                if (sender == application && e.PropertyName == nameof(Application.MainPage))
                {
                    navigation.Modals.Clear();
                    Update();
                }
            };
            Update();
        }

        /// <summary>Forgets the answers, records and default answerers of an earlier run.</summary>
        public static void Reset()
        {
            AlertAnswerer = DefaultAlertAnswer;
            ActionSheetAnswerer = DefaultActionSheetAnswer;
            PromptAnswerer = DefaultPromptAnswer;
            Answers.Clear();
            lock (Popups) Popups.Clear();
            lock (OpenedUris) OpenedUris.Clear();
            lock (Intents) Intents.Clear();
            shown = new List<Page>();
            CurrentPage = null;
        }

        internal static void Record<T>(List<T> list, T item, string line)
        {
            lock (list)
                list.Add(item);
            Console.WriteLine(line);
        }

        static object NextAnswer() => Answers.Count > 0 ? Answers.Dequeue() : null;

        static bool DefaultAlertAnswer(Page page, AlertArguments args)
        {
            object answer = NextAnswer();
            return answer is bool b ? b : answer is string s && s == args.Accept;
        }

        static string DefaultActionSheetAnswer(Page page, ActionSheetArguments args) => NextAnswer() as string ?? args.Cancel;

        static string DefaultPromptAnswer(Page page, PromptArguments args) => NextAnswer() as string;

        /// <summary>Sends Disappearing to the pages that left the screen and Appearing to those that came on.</summary>
        static void Update()
        {
            var chain = new List<Page>();
            AddShown(chain, navigation.Modals.Count > 0 ? navigation.Modals.Last() : application?.MainPage);
            List<Page> gone = shown.Except(chain).Reverse().ToList();
            List<Page> come = chain.Except(shown).ToList();
            shown = chain;
            foreach (Page page in gone)
                page.SendDisappearing();
            foreach (Page page in come)
            {
                page.IsPlatformEnabled = true;
                FinishScrolls(page);
            }
            foreach (Page page in come)
                page.SendAppearing();
            Page current = chain.LastOrDefault();
            if (current != CurrentPage)
            {
                CurrentPage = current;
                PageShown?.Invoke(current);
            }
        }

        /// <summary>A renderer's part of ScrollToAsync: the page's scroll views report each scroll finished at once.</summary>
        static void FinishScrolls(Element element)
        {
            if (element is ScrollView scroll && scrolls.Add(scroll))
                scroll.ScrollToRequested += (sender, e) => ((IScrollViewController)sender).SendScrollFinished();
            foreach (Element child in ((IElementController)element).LogicalChildren)
                FinishScrolls(child);
        }

        static readonly ConditionalWeakTable<Entry, EntryRenderer> renderers = new ConditionalWeakTable<Entry, EntryRenderer>();

        /// <summary>
        /// The text that typing this into an input view leaves in it, as on the phone: an entry gets
        /// the renderer registered for its type once, attached as the platform attaches it, and the
        /// typed keys pass its native control's key listener.
        /// </summary>
        public static string Typed(InputView input, string text)
        {
            if (!(input is Entry entry))
                return text;
            EntryRenderer renderer = renderers.GetValue(entry, shown =>
            {
                Type type = Registrar.Registered.GetHandlerType(shown.GetType());
                if (type == null || !typeof(EntryRenderer).IsAssignableFrom(type))
                    return null;
                var created = (EntryRenderer)Activator.CreateInstance(type);
                created.SetElement(shown);
                return created;
            });
            return renderer?.Control?.Typed(text) ?? text;
        }

        static void AddShown(List<Page> chain, Page page)
        {
            if (page == null)
                return;
            chain.Add(page);
            if (watched.Add(page))
                page.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName is "CurrentPage" or "Detail" or "Flyout" or "Master")
                        Update();
                };
            if (page is FlyoutPage flyoutPage)
            {
                AddShown(chain, flyoutPage.Flyout);
                AddShown(chain, flyoutPage.Detail);
            }
            else if (page is IPageContainer<Page> container)
                AddShown(chain, container.CurrentPage);
        }

        /// <summary>The screen's own navigation, as Android's platform gives it: modal pages only.</summary>
        class ScreenNavigation : INavigation
        {
            public readonly List<Page> Modals = new List<Page>();

            public IReadOnlyList<Page> ModalStack => Modals.ToList();

            public IReadOnlyList<Page> NavigationStack => new List<Page>();

            public Task PushModalAsync(Page page) => PushModalAsync(page, true);

            public Task PushModalAsync(Page page, bool animated)
            {
                Modals.Add(page);
                Update();
                return Task.CompletedTask;
            }

            public Task<Page> PopModalAsync() => PopModalAsync(true);

            public Task<Page> PopModalAsync(bool animated)
            {
                Page page = Modals.Last();
                Modals.RemoveAt(Modals.Count - 1);
                Update();
                return Task.FromResult(page);
            }

            static Exception Global() => new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.");

            public void InsertPageBefore(Page page, Page before) => throw Global();
            public Task<Page> PopAsync() => throw Global();
            public Task<Page> PopAsync(bool animated) => throw Global();
            public Task PopToRootAsync() => throw Global();
            public Task PopToRootAsync(bool animated) => throw Global();
            public Task PushAsync(Page page) => throw Global();
            public Task PushAsync(Page page, bool animated) => throw Global();
            public void RemovePage(Page page) => throw Global();
        }
    }
}
