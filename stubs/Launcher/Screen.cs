// Stand-in for the phone's screen and touch (no renderer here): it shows the page on the stand-in
// screen as text (title, toolbar items, each visible element with its x:Name or text, list rows,
// the open menu) and does what a finger does (tap, type, pick, check, set a date, choose a row,
// scroll a list, back, open the menu). Elements are found by the number last shown, their x:Name
// or their text. The launcher and the tests use it alike.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Launcher
{
    public class Screen
    {
        static readonly FieldInfo scopeNames = typeof(NameScope).GetField("_names", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>What each number of the last Show stands for: an element, a toolbar item or a list row.</summary>
        readonly List<object> numbered = new List<object>();

        /// <summary>The x:Name of each element the last Show met.</summary>
        Names names = new Names();

        class Row
        {
            public ListView List;
            public int Index;
            public Cell Cell;
        }

        /// <summary>The page on the screen: the top modal page, else the main page, through menus, navigation and tabs.</summary>
        public static Page Page => Chain().LastOrDefault();

        /// <summary>The pages shown, outermost first; an open menu stands in front of its detail.</summary>
        static List<Page> Chain()
        {
            var chain = new List<Page>();
            Application app = Application.Current;
            Page page = app?.NavigationProxy.ModalStack.LastOrDefault() ?? app?.MainPage;
            while (page != null)
            {
                chain.Add(page);
                if (page is FlyoutPage flyout)
                    page = flyout.IsPresented ? flyout.Flyout : flyout.Detail;
                else if (page is IPageContainer<Page> container)
                    page = container.CurrentPage;
                else
                    page = null;
            }
            return chain;
        }

        /// <summary>The screen as text, numbering what can be touched.</summary>
        public string Show()
        {
            numbered.Clear();
            var text = new StringBuilder();
            List<Page> chain = Chain();
            Page page = chain.LastOrDefault();
            if (page == null)
                return "(no page)\n";
            bool menuOpen = chain.OfType<FlyoutPage>().Any(f => f.IsPresented);
            text.AppendLine($"== {(string.IsNullOrEmpty(page.Title) ? "" : page.Title + " ")}({page.GetType().Name}){(menuOpen ? " - menu open" : "")} ==");
            List<ToolbarItem> items = chain.SelectMany(p => p.ToolbarItems).ToList();
            if (items.Count > 0)
                text.AppendLine("Toolbar: " + string.Join("  ", items.Select(i => $"[{Number(i)}] {i.Text}{(i.Order == ToolbarItemOrder.Secondary ? " (more)" : "")}{(i.IsEnabled ? "" : " (disabled)")}")));
            names = new Names();
            foreach (Page shown in chain)
                names.Add(shown);
            if (page is ContentPage content && content.Content != null)
                Walk(text, content.Content, 0);
            else if (!(page is ContentPage))
                Walk(text, page, 0);
            return text.ToString();
        }

        class Names : Dictionary<object, string>
        {
            public void Add(Element element)
            {
                if (NameScope.GetNameScope(element) is NameScope scope && scopeNames.GetValue(scope) is Dictionary<string, object> names)
                    foreach (var pair in names)
                        this[pair.Value] = pair.Key;
            }
        }

        int Number(object item)
        {
            numbered.Add(item);
            return numbered.Count;
        }

        void Walk(StringBuilder text, Element element, int depth)
        {
            names.Add(element);
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            names.TryGetValue(element, out string name);
            string line = Describe(element, name);
            if (line != null)
            {
                text.Append(new string(' ', depth * 2)).AppendLine($"[{Number(element)}] {line}");
                depth++;
            }
            if (element is ListView list)
            {
                if (list.HeaderElement != null)
                    Walk(text, list.HeaderElement, depth);
                var rows = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
                for (int i = 0; i < rows.Count; i++)
                {
                    Cell cell = rows[i];
                    names.Add(cell);
                    text.Append(new string(' ', depth * 2)).AppendLine($"[{Number(new Row { List = list, Index = i, Cell = cell })}] row {i}: {RowText(cell)}");
                    if (cell is ViewCell viewCell && viewCell.View != null)
                        Walk(text, viewCell.View, depth + 1);
                }
                return;
            }
            foreach (Element child in ((IElementController)element).LogicalChildren.ToList())
                Walk(text, child, depth);
        }

        static bool Tappable(Element element) => element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any();

        static string Quote(string s) => s == null ? "\"\"" : "\"" + s.Replace("\n", "\\n") + "\"";

        /// <summary>One line for an element the screen shows, or null for a plain layout.</summary>
        static string Describe(Element element, string name)
        {
            string head = element.GetType().Name + (name != null ? " " + name : "");
            string tail = (Tappable(element) ? " (tap)" : "") + (element is VisualElement v && !v.IsEnabled ? " (disabled)" : "");
            switch (element)
            {
                case Label label:
                    string labelText = label.FormattedText != null ? label.FormattedText.ToString() : label.Text;
                    return string.IsNullOrEmpty(labelText) && name == null && tail == "" ? null : $"{head} {Quote(labelText)}{tail}";
                case Button button:
                    return $"{head} {Quote(button.Text)}{tail}";
                case Entry entry:
                    return $"{head}: {Quote(entry.Text)}{(string.IsNullOrEmpty(entry.Placeholder) ? "" : " (" + entry.Placeholder + ")")}{tail}";
                case Editor editor:
                    return $"{head}: {Quote(editor.Text)}{(string.IsNullOrEmpty(editor.Placeholder) ? "" : " (" + editor.Placeholder + ")")}{tail}";
                case SearchBar search:
                    return $"{head}: {Quote(search.Text)}{tail}";
                case Switch toggle:
                    return $"{head} {(toggle.IsToggled ? "on" : "off")}{tail}";
                case CheckBox check:
                    return $"{head} {(check.IsChecked ? "[x]" : "[ ]")}{tail}";
                case Picker picker:
                    return $"{head}{(string.IsNullOrEmpty(picker.Title) ? "" : " (" + picker.Title + ")")}: {Quote(picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? picker.Items[picker.SelectedIndex] : null)} of [{string.Join("|", picker.Items)}]{tail}";
                case DatePicker date:
                    return $"{head} {date.Date.ToString(string.IsNullOrEmpty(date.Format) ? "d" : date.Format, CultureInfo.InvariantCulture)}{tail}";
                case TimePicker time:
                    return $"{head} {time.Time}{tail}";
                case ProgressBar progress:
                    return $"{head} {progress.Progress:P0}{tail}";
                case Slider slider:
                    return $"{head} {slider.Value}{tail}";
                case Stepper stepper:
                    return $"{head} {stepper.Value}{tail}";
                case ListView list:
                    return $"{head}: {((ITemplatedItemsView<Cell>)list).TemplatedItems.Count} rows{tail}";
                case Image image:
                    return name != null || tail != "" ? $"{head} {image.Source}{tail}" : null;
                case ImageButton imageButton:
                    return $"{head} {imageButton.Source}{tail}";
                case Page page:
                    return $"{head} {Quote(page.Title)}";
                default:
                    return name != null || tail != "" ? head + tail : null;
            }
        }

        static string RowText(Cell cell)
        {
            switch (cell)
            {
                case TextCell textCell:
                    return textCell.Text + (string.IsNullOrEmpty(textCell.Detail) ? "" : " | " + textCell.Detail);
                case ViewCell viewCell when viewCell.View != null:
                    return string.Join(" | ", Descendants(viewCell.View).OfType<Label>().Where(l => l.IsVisible && !string.IsNullOrEmpty(l.Text)).Select(l => l.Text));
                default:
                    return cell?.BindingContext?.ToString();
            }
        }

        static IEnumerable<Element> Descendants(Element element) =>
            new[] { element }.Concat(((IElementController)element).LogicalChildren.SelectMany(Descendants));

        /// <summary>
        /// Finds what the key names on the screen: "#3" or "3" (the number last shown), an x:Name, a
        /// text (exact, else the first that contains it).
        /// </summary>
        public object Find(string key)
        {
            key = key.Trim();
            if (int.TryParse(key.TrimStart('#'), out int number))
            {
                if (numbered.Count == 0)
                    Show();
                if (number >= 1 && number <= numbered.Count)
                    return numbered[number - 1];
            }
            Show();
            var shown = numbered.ToList();
            foreach (var pair in names)
                if (pair.Value == key && shown.Contains(pair.Key))
                    return pair.Key;
            return shown.FirstOrDefault(o => TextOf(o) == key)
                ?? shown.FirstOrDefault(o => TextOf(o)?.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0)
                ?? throw new ArgumentException("Nothing on the screen is called " + Quote(key));
        }

        public T Find<T>(string key) where T : class =>
            Find(key) as T ?? throw new ArgumentException($"{Quote(key)} is not a {typeof(T).Name}");

        static string TextOf(object o)
        {
            switch (o)
            {
                case Label label: return label.FormattedText?.ToString() ?? label.Text;
                case Button button: return button.Text;
                case ToolbarItem item: return item.Text;
                case Entry entry: return string.IsNullOrEmpty(entry.Text) ? entry.Placeholder : entry.Text;
                case Editor editor: return string.IsNullOrEmpty(editor.Text) ? editor.Placeholder : editor.Text;
                case Picker picker: return picker.Title;
                case Row row: return RowText(row.Cell);
                default: return null;
            }
        }

        /// <summary>Taps: a button, a toolbar item, a list row, a switch or check box, else the nearest tap gesture under the finger.</summary>
        public void Tap(string key)
        {
            object target = Find(key);
            switch (target)
            {
                case ToolbarItem item:
                    if (item.IsEnabled)
                        ((IMenuItemController)item).Activate();
                    return;
                case Row row:
                    ChooseRow(row);
                    return;
                case VisualElement visual when !visual.IsEnabled:
                    return;
                case Button button:
                    button.SendClicked();
                    return;
                case ImageButton imageButton:
                    imageButton.SendClicked();
                    return;
                case Switch toggle:
                    toggle.IsToggled = !toggle.IsToggled;
                    return;
                case CheckBox check:
                    check.IsChecked = !check.IsChecked;
                    return;
            }
            for (Element element = target as Element; element != null && !(element is Page); element = element.Parent)
            {
                if (element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
                {
                    if (view.IsEnabled)
                        foreach (TapGestureRecognizer tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                            tap.SendTapped(view);
                    return;
                }
            }
        }

        /// <summary>
        /// Types the text into an entry, editor or search bar in place of what it held (an entry's
        /// renderer may keep out some keys).
        /// </summary>
        public void Type(string key, string text)
        {
            switch (Find(key))
            {
                case InputView input:
                    input.Text = StandInPlatform.Typed(input, text);
                    break;
                default:
                    throw new ArgumentException(Quote(key) + " takes no text");
            }
        }

        /// <summary>Presses the keyboard's Enter in an entry or search bar.</summary>
        public void Enter(string key)
        {
            switch (Find(key))
            {
                case Entry entry:
                    entry.SendCompleted();
                    break;
                case SearchBar search:
                    ((ISearchBarController)search).OnSearchButtonPressed();
                    break;
                default:
                    throw new ArgumentException(Quote(key) + " has no keyboard");
            }
        }

        /// <summary>Picks the picker's item by its text, else by its number from 0.</summary>
        public void Pick(string key, string item)
        {
            var picker = Find<Picker>(key);
            int index = picker.Items.IndexOf(item);
            if (index < 0)
                index = picker.Items.ToList().FindIndex(i => i.IndexOf(item, StringComparison.OrdinalIgnoreCase) >= 0);
            if (index < 0 && !int.TryParse(item, out index))
                throw new ArgumentException($"{Quote(key)} has no item {Quote(item)}");
            picker.SelectedIndex = index;
        }

        /// <summary>Sets a switch or check box on or off (null: the other way).</summary>
        public void Check(string key, bool? on = null)
        {
            switch (Find(key))
            {
                case Switch toggle:
                    toggle.IsToggled = on ?? !toggle.IsToggled;
                    break;
                case CheckBox check:
                    check.IsChecked = on ?? !check.IsChecked;
                    break;
                default:
                    throw new ArgumentException(Quote(key) + " cannot be checked");
            }
        }

        /// <summary>Sets a date picker's date (or a time picker's time).</summary>
        public void SetDate(string key, string value)
        {
            switch (Find(key))
            {
                case DatePicker date:
                    date.Date = DateTime.Parse(value, CultureInfo.InvariantCulture);
                    break;
                case TimePicker time:
                    time.Time = TimeSpan.Parse(value, CultureInfo.InvariantCulture);
                    break;
                default:
                    throw new ArgumentException(Quote(key) + " takes no date");
            }
        }

        /// <summary>Chooses a row of a list: the row's number shown, or the list and the row's index or text.</summary>
        public void ChooseRow(string key, string row = null)
        {
            object target = Find(key);
            if (target is Row chosen)
            {
                ChooseRow(chosen);
                return;
            }
            var list = target as ListView ?? throw new ArgumentException(Quote(key) + " is not a list");
            var rows = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            int index = -1;
            if (row != null && !int.TryParse(row, out index))
                for (int i = 0; i < rows.Count && index < 0; i++)
                    if (RowText(rows[i])?.IndexOf(row, StringComparison.OrdinalIgnoreCase) >= 0)
                        index = i;
            if (index < 0 || index >= rows.Count)
                throw new ArgumentException($"{Quote(key)} has no row {Quote(row)}");
            ChooseRow(new Row { List = list, Index = index, Cell = rows[index] });
        }

        static void ChooseRow(Row row) => row.List.NotifyRowTapped(row.Index, row.Cell);

        /// <summary>
        /// Scrolls a list down to its end as a finger does: its rows appear in order, each raising
        /// ItemAppearing as the list renderer does, and rows appended meanwhile appear in turn.
        /// </summary>
        public void Scroll(string key)
        {
            var list = Find<ListView>(key);
            var rows = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            for (int i = 0; i < rows.Count; i++)
                list.SendCellAppearing(rows[i]);
        }

        /// <summary>
        /// Android's Back: an open menu closes; else the top modal page or the main page handles it
        /// (a navigation page pops), else a modal page is popped. False when nothing took it (the
        /// app would leave the screen).
        /// </summary>
        public static bool Back()
        {
            FlyoutPage open = Chain().OfType<FlyoutPage>().FirstOrDefault(f => f.IsPresented);
            if (open != null)
            {
                open.IsPresented = false;
                return true;
            }
            Application app = Application.Current;
            Page modal = app.NavigationProxy.ModalStack.LastOrDefault();
            if (modal != null)
            {
                if (!modal.SendBackButtonPressed())
                    app.NavigationProxy.PopModalAsync();
                return true;
            }
            return app.MainPage?.SendBackButtonPressed() == true;
        }

        /// <summary>Opens the menu of the menu page on the screen.</summary>
        public static void OpenMenu()
        {
            FlyoutPage flyout = Chain().OfType<FlyoutPage>().LastOrDefault() ?? throw new ArgumentException("This screen has no menu");
            flyout.IsPresented = true;
        }
    }
}
