// Stand-in for the mod Janitor's Closet: its mod filter window's static filter state and its "Mod Filter" on the parts list.
using System.Collections.Generic;
using KSP.UI.Screens;
using UnityEngine;

namespace JanitorsCloset
{
    public class FilterButton
    {
        public bool enabledState = true;
        public bool inverse;
    }

    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class ModFilterWindow : MonoBehaviour
    {
        public static Dictionary<string, FilterButton> modButtons = new Dictionary<string, FilterButton>(),
            sizeButtons = new Dictionary<string, FilterButton>(),
            resourceButtons = new Dictionary<string, FilterButton>(),
            partModuleButtons = new Dictionary<string, FilterButton>();
        public static Dictionary<string, HashSet<AvailablePart>> modHash = new Dictionary<string, HashSet<AvailablePart>>(),
            sizeHash = new Dictionary<string, HashSet<AvailablePart>>(),
            resourceHash = new Dictionary<string, HashSet<AvailablePart>>(),
            partModuleHash = new Dictionary<string, HashSet<AvailablePart>>();

        void Awake()
        {
            DontDestroyOnLoad(gameObject);
            GameEvents.onEditorStarted.Add(OnEditorStarted);
        }

        void OnEditorStarted()
        {
            foreach (var part in PartLoader.LoadedPartsList)
            {
                string mod = ModOf(part);
                if (!modButtons.ContainsKey(mod)) modButtons[mod] = new FilterButton();
                if (!modHash.TryGetValue(mod, out var parts)) modHash[mod] = parts = new HashSet<AvailablePart>();
                parts.Add(part);
            }
            EditorPartList.Instance.ExcludeFilters.AddFilter(
                new EditorPartListFilter<AvailablePart>("Mod Filter", PartPasses, "Hidden by the mod filter"));
        }

        static string ModOf(AvailablePart part) => part.partUrl.Split('/')[0];

        static bool PartPasses(AvailablePart part)
        {
            var button = modButtons[ModOf(part)];
            return button.enabledState != button.inverse;
        }

        public static void SetModButton(string mod, bool enabled)
        {
            modButtons[mod].enabledState = enabled;
            EditorPartList.Instance.Refresh();
        }
    }
}
