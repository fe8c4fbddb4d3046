// Stand-in for the game (Kerbal Space Program): add-on loading, versions, scenes, events, the current game and its settings.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using KSP.UI.Screens;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly }

    public Startup startup;
    public bool once;

    public KSPAddon(Startup startup, bool once) => (this.startup, this.once) = (startup, once);
}

public class LoadedAssembly
{
    public string name;
    public Assembly assembly;

    public LoadedAssembly(Assembly assembly) => (this.assembly, name) = (assembly, assembly.GetName().Name);
}

public static class AssemblyLoader
{
    public static List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();
}

public static class AddonLoader
{
    static readonly HashSet<Type> startedOnce = new HashSet<Type>();

    public static void StartAddons(KSPAddon.Startup startup)
    {
        foreach (var loaded in AssemblyLoader.loadedAssemblies)
            foreach (var type in loaded.assembly.GetTypes())
            {
                var addon = (KSPAddon)Attribute.GetCustomAttribute(type, typeof(KSPAddon));
                if (addon == null || addon.startup != startup || addon.once && !startedOnce.Add(type)) continue;
                new GameObject(type.Name).AddComponent(type);
            }
    }

    // Host only: what the game does from launch to the main menu.
    public static void StartGame(string gameDataFolder, IEnumerable<Assembly> plugins)
    {
        foreach (var plugin in plugins) AssemblyLoader.loadedAssemblies.Add(new LoadedAssembly(plugin));
        StartAddons(KSPAddon.Startup.Instantly);
        PartLoader.LoadParts(gameDataFolder);
        HighLogic.LoadScene(GameScenes.MAINMENU);
    }
}

public static class Versioning
{
    public const int version_major = 1, version_minor = 12, Revision = 5;
}

public enum GameScenes { LOADING, MAINMENU, SPACECENTER, EDITOR, FLIGHT }

public class EventData<T>
{
    public delegate void OnEvent(T data);

    OnEvent handlers;

    public void Add(OnEvent evt) => handlers += evt;
    public void Remove(OnEvent evt) => handlers -= evt;
    public void Fire(T data) => handlers?.Invoke(data);
}

public class EventVoid
{
    public delegate void OnEvent();

    OnEvent handlers;

    public void Add(OnEvent evt) => handlers += evt;
    public void Remove(OnEvent evt) => handlers -= evt;
    public void Fire() => handlers?.Invoke();
}

public static class GameEvents
{
    public static readonly EventData<GameScenes> onLevelWasLoadedGUIReady = new EventData<GameScenes>(),
        onGameSceneLoadRequested = new EventData<GameScenes>();
    public static readonly EventVoid onEditorStarted = new EventVoid(), OnGameSettingsApplied = new EventVoid();
}

public static class HighLogic
{
    public static Game CurrentGame { get; set; }
    public static GameScenes LoadedScene { get; private set; }
    public static bool LoadedSceneIsEditor => LoadedScene == GameScenes.EDITOR;

    /// <summary>
    /// In this stub the whole scene change, with all its events, completes inside this call; in the
    /// game, HighLogic.LoadScene only starts the load, and the new scene and its events follow in
    /// later frames.
    /// </summary>
    public static void LoadScene(GameScenes scene)
    {
        GameEvents.onGameSceneLoadRequested.Fire(scene);
        if (LoadedSceneIsEditor) EditorScene.Leave();
        EngineHost.LoadScene(scene.ToString());
        LoadedScene = scene;
        if (LoadedSceneIsEditor) EditorScene.Build();
        GameEvents.onLevelWasLoadedGUIReady.Fire(scene);
        if (!LoadedSceneIsEditor) return;
        // The mods set up their part of the editor before the list is first shown.
        GameEvents.onEditorStarted.Fire();
        EditorPartList.Instance.Refresh();
    }
}

public class Game
{
    public GameParameters Parameters = new GameParameters();

    public Game()
    {
        foreach (var loaded in AssemblyLoader.loadedAssemblies)
            foreach (var type in loaded.assembly.GetTypes())
                if (!type.IsAbstract && type.IsSubclassOf(typeof(GameParameters.CustomParameterNode)))
                    Parameters.CustomNodes.Add((GameParameters.CustomParameterNode)Activator.CreateInstance(type));
    }
}

public class GameParameters
{
    public enum GameMode { ANY }

    public IList<CustomParameterNode> CustomNodes { get; } = new List<CustomParameterNode>();

    public T CustomParams<T>() where T : CustomParameterNode => CustomNodes.OfType<T>().FirstOrDefault();

    public abstract class CustomParameterNode
    {
        public abstract string Title { get; }
        public abstract string DisplaySection { get; }
        public abstract string Section { get; }
        public abstract int SectionOrder { get; }
        public abstract GameMode GameMode { get; }
        public abstract bool HasPresets { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class CustomParameterUI : Attribute
    {
        public string title;
        public string toolTip;

        public CustomParameterUI(string title) => this.title = title;
    }
}
