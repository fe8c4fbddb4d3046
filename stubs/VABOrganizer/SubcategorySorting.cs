// Stand-in for the mod VAB Organizer: its subcategories, each with its own grid in the editor's parts list.
using System;
using System.Collections.Generic;
using KSP.UI.Screens;
using UnityEngine;
using UnityEngine.UI;

namespace VABOrganizer
{
    public static class SubcategorySorting
    {
        public static List<Subcategory> Subcategories = new List<Subcategory>();
    }

    public class Subcategory
    {
        public Subcategory(string name) => Name = name;

        public string Name { get; }
        public Transform gridTransform;

        public void SetCategoryVisible(bool visible) => gridTransform.gameObject.SetActive(visible);
    }

    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class VABOrganizerAddon : MonoBehaviour
    {
        void Awake()
        {
            DontDestroyOnLoad(gameObject);
            GameEvents.onEditorStarted.Add(OnEditorStarted);
        }

        void OnEditorStarted()
        {
            SubcategorySorting.Subcategories.Clear();
            var names = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var part in PartLoader.LoadedPartsList)
            {
                string name = part.partConfig?.GetNode("VABORGANIZER")?.GetValue("organizerSubcategory");
                if (name != null) names.Add(name);
            }
            if (names.Count == 0) return;

            var list = EditorPartList.Instance;
            var stock = list.partGrid.GetComponent<GridLayoutGroup>();
            var content = (RectTransform)new GameObject("OrganizerContent").transform;
            content.SetParent(list.partListScrollRect.viewport);
            foreach (string name in names)
            {
                var grid = new GameObject(name);
                grid.transform.SetParent(content);
                var layout = grid.AddComponent<GridLayoutGroup>();
                layout.cellSize = stock.cellSize;
                layout.spacing = stock.spacing;
                layout.padding = new RectOffset(stock.padding.left, stock.padding.right, stock.padding.top, stock.padding.bottom);
                layout.constraint = stock.constraint;
                layout.constraintCount = stock.constraintCount;
                grid.AddComponent<ContentSizeFitter>();
                SubcategorySorting.Subcategories.Add(new Subcategory(name) { gridTransform = grid.transform });
            }
            list.partGrid.SetParent(content);
            list.partListScrollRect.content = content;
        }
    }
}
