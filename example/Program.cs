// The start: does the IDE host's part for the package manager plug-in. It sets the macros, loads
// the plug-in, throws the loaded events and the ide_loaded trigger, then takes commands from
// standard input until its end or quit, throwing OnPostInput after each, then unloads the plug-ins.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CorePlugins.Attributes;
using SolbeTec.Core.Utils;
using SolbeTec.Core.Utils.Preferences;
using SolbeTec.GUI;
using SolbeTec.GUI.Gadgets;
using SolbeTec.User.Notifications;

// Set before the plug-in loads, so both macros already hold their values when its Initialise runs.
MacroExpansion.Macros["user_directory"] = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
MacroExpansion.Macros["gmpm_path"] = AppContext.BaseDirectory;
// Load creates each non-abstract IPlugin type in the assembly, calls its Initialise and adds the
// functions it returns to PluginManager.Functions, which the next loop prints.
PluginManager.Load(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "PackageManager.dll")));
foreach (var function in PluginManager.Functions)
    Console.WriteLine($"loaded {function.Id}: {function.Type} on {function.Trigger} ({function.Description})");
// Preferences load first, then ide_loaded creates the modules of its "create" functions, and one
// OnPostInput runs anything they queued with DoOnce before the first command is read.
PreferencesManager.OnLoaded.Throw();
PluginManager.Trigger("ide_loaded");
WindowManager.OnPostInput.Throw();

var windows = PluginManager.WindowManager;
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    // A count of 3 keeps the rest of the line whole, so "type SearchBar two words" types "two
    // words"; a blank line gives no words at all.
    var words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    try
    {
        // An empty word array gives null here, so a blank line does nothing but the OnPostInput
        // below.
        switch (words.FirstOrDefault())
        {
            case null: break;
            // A missing argument or a bad number throws, and the catch below prints it before the
            // loop goes on.
            case "run": PluginManager.Trigger(words[1]); break;
            case "show": Show(); break;
            case "click": ((Button)Find(words[1])).Click(); break;
            case "select": Select(Find(words[1]), int.Parse(words[2])); break;
            case "type": TypeInto(Find(words[1]), words.Length > 2 ? words[2] : ""); break;
            case "close": windows.Focused?.Close(); break;
            case "pref": PreferencesManager.Set(words[1], words.Length > 2 ? words[2] : ""); break;
            case "notify": NotificationManager.Activate(NotificationManager.Notifications[int.Parse(words[1])]); break;
            // Throwing OnPostInput about every 50 ms lets results that background tasks queue with
            // DoOnce run; "wait 1" throws it about 20 times.
            case "wait":
                for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < double.Parse(words[1]); Thread.Sleep(50))
                    WindowManager.OnPostInput.Throw();
                break;
            default: Console.WriteLine("commands: run TRIGGER, show, click NAME, select NAME INDEX, type NAME TEXT, close, pref ID VALUE, notify N, wait SECONDS, quit"); break;
        }
    }
    catch (Exception ex)
    {
        // Calls made through reflection, such as the SelectItem fallback and commands run by
        // notify, wrap the real exception, so the inner message is printed when there is one.
        Console.WriteLine($"error: {(ex.InnerException ?? ex).Message}");
    }
    // Thrown after every line, failed or not, as the host's loop does after each input.
    WindowManager.OnPostInput.Throw();
}
PluginManager.Unload();

// NAME is a gadget's name, or its type for one that has none; the focused window is looked in first.
GUIBase Find(string _name)
{
    // The focused window is searched first and again as part of Windows; each window is searched
    // depth-first, and the search stops at the first match.
    var found = new[] { windows.Focused }.Concat(windows.Windows).Where(_w => _w != null).Select(_w => FindIn(_w, _name)).FirstOrDefault(_g => _g != null);
    return found ?? throw new ArgumentException($"no gadget {_name}");
}

GUIBase FindIn(GUIBase _gadget, string _name)
{
    // A gadget with no name matches by its type name, so an unnamed SearchBar is found with
    // "SearchBar"; a named gadget matches only by its name.
    if (_gadget.Name == _name || (_gadget.Name == null && _gadget.GetType().Name == _name))
        return _gadget;
    return _gadget.Children.Select(_c => FindIn(_c, _name)).FirstOrDefault(_g => _g != null);
}

void Select(GUIBase _gadget, int _index)
{
    // A ComboBox selects through its inner list box; any other gadget that is not a list box needs
    // a public SelectItem method that takes the index.
    if (_gadget is ComboBox combo)
        combo.SelectionListBox.SelectListItem(_index);
    else if (_gadget is ListBox list)
        list.SelectListItem(_index);
    else
        _gadget.GetType().GetMethod("SelectItem").Invoke(_gadget, new object[] { _index });
}

void TypeInto(GUIBase _gadget, string _text)
{
    // Any gadget that is neither a SearchBar nor a TextBox fails the cast and is reported as an
    // error.
    if (_gadget is SearchBar search)
        search.Type(_text);
    else
        ((TextBox)_gadget).Type(_text);
}

void Show()
{
    Console.WriteLine($"windows: {windows.Windows.Count}" + (windows.Focused != null ? $", focused: {windows.Focused.Name}" : ""));
    foreach (var window in windows.Windows)
        ShowGadget(window, "  ");
    Console.WriteLine($"dialogs: {MessageDialog.Shown.Count}");
    foreach (var dialog in MessageDialog.Shown)
        Console.WriteLine($"  {dialog}");
    Console.WriteLine($"notifications: {NotificationManager.Notifications.Count}");
    for (int i = 0; i < NotificationManager.Notifications.Count; i++)
        Console.WriteLine($"  {i}: {NotificationManager.Notifications[i]}");
}

void ShowGadget(GUIBase _gadget, string _indent)
{
    // A Label's localisation key is shown in preference to its plain caption.
    var text = _gadget switch
    {
        Label label => label.LocalisationCaption ?? label.Caption,
        Button button => button.LocalisedLabel,
        TextBox box => box.Text,
        SearchBar search => search.Text,
        _ => null,
    };
    var shown = $"{_indent}{_gadget.GetType().Name} {_gadget.Name}" + (text != null ? $" \"{text.Replace("\n", " ")}\"" : "");
    if (_gadget is ComboBox combo)
        shown += Items(combo.SelectionListBox);
    if (_gadget is ListBox list)
        shown += Items(list);
    if (_gadget is Grid grid && grid.GridRowLayout.Length > 0)
        shown += " rows: " + string.Join(", ", grid.GridRowLayout.Select(_r => _r.Mode));
    if (_gadget is Image image)
        shown += image.Frame != null ? $" picture {image.Frame.Width}x{image.Frame.Height}" : image.StyleName != null ? $" style {image.StyleName}" : "";
    if (_gadget.RequestDisabled)
        shown += " (disabled)";
    if (_gadget.Deactivated)
        shown += " (deactivated)";
    Console.WriteLine(shown);
    foreach (var child in _gadget.Children)
        ShowGadget(child, _indent + "  ");
}

string Items(ListBox _list)
{
    // Selected items get "*", and items that are not labels show an empty caption; two labels with
    // the first selected print " items: [*First, Second]".
    return " items: [" + string.Join(", ", _list.Items.Select(_i => (_list.GadgetSelections.Contains(_i) ? "*" : "") + (_i as Label)?.Caption)) + "]";
}
