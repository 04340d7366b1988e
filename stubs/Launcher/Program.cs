// Stand-in for Android's part in starting the app and for the phone's screen (no Android here):
// it starts the MainLauncher activity of the Android head on the app's main thread, then shows each
// page as text (Screen) and takes typed commands from standard input until "quit", so a run can
// be scripted. Alerts, action sheets and prompts wait for an "answer" command, as a dialog waits
// for a finger.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Launcher
{
    public static class Program
    {
        const string Help = @"Commands (an element is its [number], x:Name or text; before a value, one word: its number or x:Name):
  tap <element>                 tap a button, toolbar item, label, row, switch ...
  type <element> <text>         type into an entry or editor (its text is replaced; \n is Enter)
  enter <element>               press Enter in an entry or search bar
  pick <picker> <item>          pick an item (its text or number from 0)
  check <element> [on|off]      set a switch or check box
  date <picker> <yyyy-mm-dd>    set a date (or hh:mm on a time picker)
  row <list> <row>              choose a list row (its index or text); or: row <row number>
  scroll <list>                 scroll the list down to its end (more rows may load)
  back                          Android's Back button
  menu                          open the menu
  answer <button or text>       answer the alert, action sheet or prompt shown
  show | help | quit";

        static readonly MainThread main = new MainThread();
        static readonly Screen screen = new Screen();
        static volatile string popup;
        static string answer;
        static readonly AutoResetEvent answered = new AutoResetEvent(false);

        public static int Main(string[] args)
        {
            StandInPlatform.AlertAnswerer = (page, a) => Ask($"Alert: {a.Title} | {a.Message} [{a.Accept}/{a.Cancel}]") is string s
                && s.Equals(a.Accept, StringComparison.OrdinalIgnoreCase);
            StandInPlatform.ActionSheetAnswerer = (page, a) => Ask($"Action sheet: {a.Title} [{string.Join("/", a.Buttons)}] {a.Cancel} {a.Destruction}") ?? a.Cancel;
            StandInPlatform.PromptAnswerer = (page, a) => Ask($"Prompt: {a.Title} | {a.Message}");

            Console.WriteLine("Data folder: " + StandInPlatform.DataFolder);
            Assembly head = Assembly.Load("DrareTor.Droid");
            Run(() => StandInPlatform.Launch(head));
            Console.Write(Screen());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                string[] words = line.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                string command = words[0].ToLowerInvariant(), rest = words.Length > 1 ? words[1] : "";
                if (command == "quit" || command == "exit")
                    break;
                string asked = popup;
                if (asked != null)
                {
                    if (command == "answer")
                    {
                        answer = rest;
                        popup = null;
                        answered.Set();
                        main.Wait(() => popup != null);
                        Console.Write(Screen());
                    }
                    else
                        Console.WriteLine("Answer first: " + asked);
                    continue;
                }
                if (command == "help")
                    Console.WriteLine(Help);
                else if (command != "show")
                    Run(() => Do(command, rest));
                Console.Write(Screen());
            }
            // Leaving the app closes a dialog still open (as cancelled) and sends the app to sleep.
            if (popup != null)
            {
                answer = null;
                popup = null;
                answered.Set();
            }
            Run(StandInPlatform.StopActivity);
            Environment.Exit(0);
            return 0;
        }

        static void Do(string command, string rest)
        {
            string[] words = rest.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            string first = words.Length > 0 ? words[0] : "", second = words.Length > 1 ? words[1] : null;
            switch (command)
            {
                case "tap": screen.Tap(rest); break;
                case "type": screen.Type(first, (second ?? "").Replace("\\n", "\n")); break;
                case "enter": screen.Enter(rest); break;
                case "pick": screen.Pick(first, second ?? ""); break;
                case "check": screen.Check(first, second == null ? (bool?)null : second == "on" || second == "true"); break;
                case "date": screen.SetDate(first, second); break;
                case "row": screen.ChooseRow(first, second); break;
                case "scroll": screen.Scroll(rest); break;
                case "back":
                    if (!Launcher.Screen.Back())
                        Console.WriteLine("(Back leaves the app: it stays on this page here)");
                    break;
                case "menu": Launcher.Screen.OpenMenu(); break;
                case "answer": Console.WriteLine("Nothing to answer"); break;
                default: Console.WriteLine("Unknown command; help lists them"); break;
            }
        }

        /// <summary>Runs the action on the app's main thread and waits until the app is idle or asks something.</summary>
        static void Run(Action action)
        {
            main.Post(action);
            main.Wait(() => popup != null);
        }

        /// <summary>Shows the question and waits (on the app's thread) for the answer command.</summary>
        static string Ask(string question)
        {
            popup = question;
            answered.WaitOne();
            return answer;
        }

        static string Screen()
        {
            string text = screen.Show();
            string asked = popup;
            if (asked != null)
                text += asked + "  (answer <button>)\n";
            return text;
        }

        /// <summary>
        /// The app's main (UI) thread: it runs what is posted to it in turn, awaits come back to
        /// it, and it knows when it is idle (nothing queued or running, no async handler pending).
        /// </summary>
        class MainThread : SynchronizationContext
        {
            readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
            int busy, pending;
            DateTime lastWork = DateTime.UtcNow;

            public MainThread()
            {
                var thread = new Thread(() =>
                {
                    SetSynchronizationContext(this);
                    foreach (Action action in queue.GetConsumingEnumerable())
                    {
                        try
                        {
                            action();
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("! " + (e is TargetInvocationException ? e.InnerException : e).Message);
                        }
                        lastWork = DateTime.UtcNow;
                        Interlocked.Decrement(ref busy);
                    }
                }) { IsBackground = true, Name = "main" };
                thread.Start();
            }

            public void Post(Action action)
            {
                Interlocked.Increment(ref busy);
                queue.Add(action);
            }

            public override void Post(SendOrPostCallback d, object state) => Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Current == this)
                    d(state);
                else
                {
                    var done = new ManualResetEventSlim();
                    Post(() => { d(state); done.Set(); });
                    done.Wait();
                }
            }

            public override void OperationStarted() => Interlocked.Increment(ref pending);

            public override void OperationCompleted() => Interlocked.Decrement(ref pending);

            /// <summary>
            /// Waits until the thread is idle or stop() holds. An async handler still pending after
            /// 3 s without work (a page listening for the network) counts as idle.
            /// </summary>
            public void Wait(Func<bool> stop)
            {
                while (!stop())
                {
                    if (Volatile.Read(ref busy) == 0 && (Volatile.Read(ref pending) == 0 || DateTime.UtcNow - lastWork > TimeSpan.FromSeconds(3)))
                        return;
                    Thread.Sleep(20);
                }
            }
        }
    }
}
