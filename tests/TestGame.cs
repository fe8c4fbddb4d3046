using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using HarmonyLib;
using KSP.UI.Screens;
using UnityEngine;
using Xunit;

// Harmony patches are process-wide: the tests share one started game and run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JebJebGo.Tests
{
    /// <summary>
    /// The one started game, with both mod stand-ins installed, and the player's moves the tests make in it.
    /// </summary>
    internal static class TestGame
    {
        public static readonly List<string> Logs = new List<string>();
        static readonly AccessTools.FieldRef<EditorPartList, List<AvailablePart>> categoryList =
            AccessTools.FieldRefAccess<EditorPartList, List<AvailablePart>>("categoryList");
        static readonly AccessTools.FieldRef<BasePartCategorizer, Coroutine> searchRoutine =
            AccessTools.FieldRefAccess<BasePartCategorizer, Coroutine>("searchRoutine");

        static TestGame()
        {
            Application.logMessageReceived += (text, trace, type) => { lock (Logs) Logs.Add(text); };
            AddonLoader.StartGame(Path.Combine(AppContext.BaseDirectory, "GameData"), new[]
            {
                typeof(JebJebGoAddon).Assembly, typeof(JanitorsCloset.ModFilterWindow).Assembly,
                typeof(VABOrganizer.SubcategorySorting).Assembly
            });
            HighLogic.CurrentGame = new Game();
        }

        /// <summary>
        /// Each test starts from the defaults, with the given parts loaded, in a new editor visit, showing their category.
        /// </summary>
        public static void Enter(params AvailablePart[] parts)
        {
            JebJebGoStatus.Enabled = true;
            JebJebGoStatus.VirtualList = true;
            JebJebGoStatus.Mode = "smart";
            JebJebGoStatus.RelevanceOrder = true;
            JebJebGoStatus.JanitorsClosetFilterFix = true;
            PartLoader.LoadedPartsList.RemoveAll(p => p.partUrl.StartsWith("Test/"));
            PartLoader.LoadedPartsList.AddRange(parts);
            HighLogic.LoadScene(GameScenes.EDITOR);
            if (parts.Length > 0) PartCategorizer.Instance.SelectCategory("Cargo");
            Frames(2);
        }

        public static AvailablePart Part(string name, string title, PartCategories category = PartCategories.Cargo,
            float cost = 0, string tags = "", string config = "PART\n{\n}") =>
            new AvailablePart
            {
                name = name, title = title, category = category, cost = cost, tags = tags, manufacturer = "",
                partUrl = "Test/" + name, partConfig = ConfigNode.Parse(config)[0]
            };

        public static EditorPartList List => EditorPartList.Instance;
        public static List<AvailablePart> Shown => categoryList(List);
        public static string[] ShownNames => Shown.Select(p => p.name).ToArray();

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) EngineHost.RunFrame();
        }

        public static void Until(Func<bool> done)
        {
            var end = DateTime.UtcNow.AddSeconds(10);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                EngineHost.RunFrame();
                Thread.Sleep(5);
            }
        }

        /// <summary>Types as the player does and waits until the search routine has finished.</summary>
        public static void Search(string text)
        {
            PartCategorizer.Instance.searchField.text = text;
            Until(() => searchRoutine(PartCategorizer.Instance) == null);
            Frames(1);
        }

        /// <summary>The parts of the icons of a grid, in order.</summary>
        public static string[] Icons(Transform grid) =>
            Enumerable.Range(0, grid.childCount).Select(i => grid.GetChild(i).GetComponent<EditorPartIcon>())
                .Where(icon => icon != null).Select(icon => icon.partInfo.name).ToArray();

        public static string[] NewLogs(Action act)
        {
            int from;
            lock (Logs) from = Logs.Count;
            act();
            lock (Logs) return Logs.Skip(from).ToArray();
        }
    }
}
