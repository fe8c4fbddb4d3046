using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using JebJebGo;
using KSP.UI.Screens;
using UnityEngine;
using UnityEngine.UI;

// Plays the game (the stand-in, with the plug-in and the named mods) and the player (commands on standard input).
static class Program
{
    /// <summary>
    /// These commands are refused unless the loaded scene is EDITOR, because
    /// EditorPartList.Instance and PartCategorizer.Instance are set only when that scene is built.
    /// </summary>
    static readonly string[] EditorCommands = { "type", "category", "custom", "sort", "scroll", "jc", "list" };
    /// <summary>
    /// The number of words each command needs after its name; a line with that many words or fewer
    /// is refused, e.g. "setting foo" has 2 words, and 2 &lt;= 2, so it is refused.
    /// </summary>
    static readonly Dictionary<string, int> ArgumentsNeeded = new Dictionary<string, int>
    {
        ["scene"] = 1, ["category"] = 1, ["custom"] = 1, ["sort"] = 1, ["scroll"] = 1, ["frames"] = 1, ["setting"] = 2, ["jc"] = 2
    };

    static void Main(string[] args)
    {
        // Options (-jebjebgo-...) are read by the plug-in itself from the command line.
        var words = args.Where(a => !a.StartsWith("-")).ToList();
        // The first word naming an existing directory is taken as the GameData folder; without
        // one, stubs/GameData relative to the working directory is used.
        string folder = words.FirstOrDefault(Directory.Exists) ?? "stubs/GameData";
        // Every other word is a mod's assembly name, loaded with Assembly.Load, which throws
        // before the game starts if the assembly cannot be found.
        var mods = words.Where(w => !Directory.Exists(w)).ToList();
        // The plug-in comes first in the list, so StartAddons creates its add-ons before those of
        // the mods.
        var plugins = new List<Assembly> { typeof(JebJebGoAddon).Assembly };
        plugins.AddRange(mods.Select(Assembly.Load));
        // After this call the parts are loaded and the scene is MAINMENU, because StartGame ends
        // by loading the main menu.
        AddonLoader.StartGame(folder, plugins);
        Console.WriteLine($"started: {PartLoader.LoadedPartsList.Count} parts from {folder}, mods: {string.Join(" ", mods.DefaultIfEmpty("none"))}, scene {HighLogic.LoadedScene}");

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Empty entries are removed, so repeated spaces do not make empty words and a blank
            // line gives no words at all.
            var command = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (command.Length == 0) continue;
            // Null when the command has no argument; the ArgumentsNeeded check keeps that from
            // reaching commands that need one.
            string arg = command.Length > 1 ? command[1] : null;
            if (ArgumentsNeeded.TryGetValue(command[0], out int needed) && command.Length <= needed)
            {
                Console.WriteLine(command[0] + ": missing argument");
                continue;
            }
            if (EditorCommands.Contains(command[0]) && !HighLogic.LoadedSceneIsEditor)
            {
                Console.WriteLine(command[0] + ": the editor is not loaded");
                continue;
            }
            // Outside the editor this is null or a destroyed list, but only editor commands use
            // it, and those were refused above.
            var list = EditorPartList.Instance;
            try
            {
                switch (command[0])
                {
                    case "scene":
                        // Case is ignored, so "editor" works; an unknown name throws and is
                        // printed by the catch below.
                        var scene = Enum.Parse<GameScenes>(arg, true);
                        // A Game is made only on the first entry to the editor, and later entries
                        // keep it, so its custom settings nodes exist for the setting command.
                        if (scene == GameScenes.EDITOR && HighLogic.CurrentGame == null) HighLogic.CurrentGame = new Game();
                        HighLogic.LoadScene(scene);
                        Done("scene " + HighLogic.LoadedScene);
                        break;
                    case "type":
                        // "type" with no words gives an empty text, which clears the search and
                        // takes the list back to its category.
                        string text = string.Join(" ", command.Skip(1));
                        PartCategorizer.Instance.searchField.text = text;
                        // 60 frames of 16 ms each span about 960 ms of real time, well past the
                        // 0.3 s keystroke delay, so the debounced search has run before the result
                        // is printed.
                        Done(text.Length == 0 ? "search cleared" : "typed " + text, 60);
                        break;
                    case "category":
                        // This check is needed because SelectCategory would otherwise dereference
                        // the null that Find returns for an unknown name.
                        if (!PartCategorizer.Instance.categories.Exists(c => c.name == arg)) Console.WriteLine("unknown category " + arg);
                        else
                        {
                            PartCategorizer.Instance.SelectCategory(arg);
                            Done("category " + arg);
                        }
                        break;
                    case "custom":
                        // Unknown names are dropped without a message, and a name given twice
                        // still counts once, because each loaded part is tested only once.
                        var parts = PartLoader.LoadedPartsList.Where(p => command.Skip(1).Contains(p.name)).ToList();
                        PartCategorizer.Instance.SelectCustom(parts);
                        Done($"custom category of {parts.Count} parts");
                        break;
                    case "sort":
                        // Any word other than "cost" sorts by title.
                        list.SortBy(arg);
                        Done("sorted by " + arg);
                        break;
                    case "scroll":
                        // Sets the content's y position directly; the invariant culture makes
                        // "12.5" parse the same in every locale.
                        list.partListScrollRect.content.anchoredPosition = new Vector2(0, float.Parse(arg, CultureInfo.InvariantCulture));
                        Done("scrolled to " + arg);
                        break;
                    case "frames":
                        // A count of zero or less runs no frames and only prints; a word that is
                        // not a number throws.
                        Done("ran " + arg + " frames", int.Parse(arg));
                        break;
                    case "setting":
                        // Only the third word is used as the value, and any further words are
                        // ignored.
                        Done(Setting(arg, command[2]));
                        break;
                    case "jc":
                        // The check compares the assembly names exactly as they were typed; the
                        // state word must be exactly "on" or "off".
                        if (!mods.Contains("JanitorsCloset")) Console.WriteLine("jc: Janitor's Closet is not installed");
                        else if (command[2] != "on" && command[2] != "off") Console.WriteLine("jc: on or off, not " + command[2]);
                        else
                        {
                            SetModButton(arg, command[2] == "on");
                            Done($"mod {arg} {command[2]}");
                        }
                        break;
                    case "list":
                        var content = list.partListScrollRect.content;
                        // If the scroll content is the part grid itself, that grid alone is
                        // listed; otherwise the content's direct children that have a
                        // GridLayoutGroup are listed one by one, and its other children are
                        // skipped.
                        var grids = content == list.partGrid ? new List<RectTransform> { content }
                            : Enumerable.Range(0, content.childCount).Select(i => (RectTransform)content.GetChild(i))
                                .Where(t => t.GetComponent<GridLayoutGroup>() != null).ToList();
                        foreach (var grid in grids)
                        {
                            // Passing false leaves inactive icons out of the count.
                            var icons = grid.GetComponentsInChildren<EditorPartIcon>(false);
                            Console.WriteLine($"{grid.name}: {(grid.gameObject.activeSelf ? "shown" : "hidden")}, top {grid.GetComponent<GridLayoutGroup>().padding.top},"
                                + $" height {grid.sizeDelta.y}, {icons.Length} icons: {string.Join(" ", icons.Select(i => i.partInfo.name))}");
                        }
                        break;
                    case "status":
                        // Every public static property of both types is printed through
                        // reflection, so a property added to either type appears without a change
                        // here.
                        foreach (var type in new[] { typeof(JebJebGoStatus), typeof(MainThreadCost) })
                            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Static))
                                Console.WriteLine($"{property.Name} = {property.GetValue(null)}");
                        break;
                    case "quit":
                        // Returns from Main, which ends the program just as closed input does.
                        return;
                    default:
                        Console.WriteLine("unknown command " + command[0]);
                        break;
                }
            }
            catch (Exception e)
            {
                // Prints the exception's type name and message, e.g. a FormatException from
                // "frames x", then goes on to the next line.
                Console.WriteLine($"{command[0]}: {e.GetType().Name}: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Runs frames, then says what the command did. The sleep lets the real clock advance, as the search
    /// debounce is real time.
    /// </summary>
    static void Done(string what, int frames = 5)
    {
        // With the default of 5 frames, this loop spans about 80 ms of real time.
        for (int i = 0; i < frames; i++)
        {
            EngineHost.RunFrame();
            Thread.Sleep(16);
        }
        Console.WriteLine(what);
    }

    // Sets a field of the game's settings and applies them, as the settings dialog does.
    static string Setting(string name, string value)
    {
        // CurrentGame is created only by the scene command, so before then there are no custom
        // nodes to search.
        if (HighLogic.CurrentGame == null) return "setting: no game yet (scene EDITOR makes one)";
        // The first node with a public field of that name marked CustomParameterUI wins; a field
        // with that name but without the attribute is skipped.
        foreach (var node in HighLogic.CurrentGame.Parameters.CustomNodes)
        {
            var field = node.GetType().GetField(name);
            if (field == null || !field.IsDefined(typeof(GameParameters.CustomParameterUI))) continue;
            // The text is converted to the field's type with the invariant culture, e.g. "0.5" to
            // a float or "true" to a bool; text that does not convert throws before the field is
            // set, so the field keeps its old value.
            field.SetValue(node, Convert.ChangeType(value, field.FieldType, CultureInfo.InvariantCulture));
            // The event fires only after the field is set, so its handlers see the new value.
            GameEvents.OnGameSettingsApplied.Fire();
            // The printed value is read back from the field, so it shows what was actually stored.
            return $"setting {node.Title} {name} = {field.GetValue(node)}";
        }
        return "setting: no setting " + name;
    }

    /// <summary>
    /// In a method of its own, so that the mod's assembly is loaded only when the mod is installed: the plug-in
    /// finds the mod among the loaded assemblies.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void SetModButton(string mod, bool enabled) => JanitorsCloset.ModFilterWindow.SetModButton(mod, enabled);
}
