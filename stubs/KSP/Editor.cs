// Stand-in for the game (Kerbal Space Program): the editor's parts list, its categorizer and search, and the editor's UI.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace KSP.UI.Screens
{
    public class EditorPartIcon : MonoBehaviour
    {
        public AvailablePart partInfo;

        /// <summary>
        /// This stub's Create only records the part, names the object after it and activates it,
        /// while the game's Create also builds the icon's model of the part.
        /// </summary>
        public void Create(EditorPartList list, AvailablePart part)
        {
            partInfo = part;
            gameObject.name = part.name;
            gameObject.SetActive(true);
        }
    }

    public class EditorPartList : MonoBehaviour
    {
        public enum State { PartsList, CustomPartList, PartSearch }

        public static EditorPartList Instance;
        public ScrollRect partListScrollRect;
        public RectTransform partGrid;
        public EditorPartIcon partPrefab;
        public EditorPartListFilterList<AvailablePart> ExcludeFilters = new EditorPartListFilterList<AvailablePart>();
        public EditorPartListFilter<AvailablePart> AmountAvailableFilter =
            new EditorPartListFilter<AvailablePart>("Amount Available", part => true, "");
        public EditorPartListFilter<AvailablePart> SearchFilterParts;
        public EditorPartListFilterList<AvailablePart> CategorizerFilters = new EditorPartListFilterList<AvailablePart>();
        List<AvailablePart> categoryList = new List<AvailablePart>();
        IComparer<AvailablePart> currentPartSorting = new PartComparer(false);
        List<EditorPartIcon> icons = new List<EditorPartIcon>();
        State state;

        public void Refresh(State state)
        {
            this.state = state;
            Refresh();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Refresh()
        {
            if (state == State.PartSearch) RefreshSearchList();
            else if (state == State.CustomPartList) RefreshCustomPartList();
            else RefreshPartList();
        }

        // Host only: the sort buttons; a new comparer each time, as the game makes.
        public void SortBy(string field)
        {
            currentPartSorting = new PartComparer(field == "cost");
            Refresh();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void RefreshPartList() => Show(CategorizerFilters.FilterList, false);

        [MethodImpl(MethodImplOptions.NoInlining)]
        void RefreshCustomPartList() => Show(CategorizerFilters.FilterList, true);

        [MethodImpl(MethodImplOptions.NoInlining)]
        void RefreshSearchList() =>
            Show(list => EditorPartListFilter<AvailablePart>.FilterList(list, SearchFilterParts.FilterCriteria), false);

        void Show(Action<List<AvailablePart>> narrow, bool customCategory)
        {
            categoryList = new List<AvailablePart>(PartLoader.LoadedPartsList);
            ExcludeFilters.FilterList(categoryList);
            EditorPartListFilter<AvailablePart>.FilterList(categoryList, AmountAvailableFilter.FilterCriteria);
            narrow(categoryList);
            categoryList.Sort(currentPartSorting);
            UpdatePartIcons(customCategory);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void UpdatePartIcons(bool customCategory)
        {
            ClearAllItems();
            foreach (var part in categoryList)
            {
                var icon = Instantiate(partPrefab);
                icon.transform.SetParent(partGrid);
                icon.Create(this, part);
                icons.Add(icon);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearAllItems()
        {
            foreach (var icon in icons) Destroy(icon.gameObject);
            icons.Clear();
        }

        sealed class PartComparer : IComparer<AvailablePart>
        {
            readonly bool byCost;

            public PartComparer(bool byCost) => this.byCost = byCost;

            public int Compare(AvailablePart a, AvailablePart b)
            {
                int order = byCost ? a.cost.CompareTo(b.cost) : StringComparer.OrdinalIgnoreCase.Compare(a.title, b.title);
                return order != 0 ? order : string.CompareOrdinal(a.name, b.name);
            }
        }
    }

    public class BasePartCategorizer : MonoBehaviour
    {
        public TMP_InputField searchField;
        public float searchKeystrokeDelay = 0.3f;
        float searchTimer;
        Image searchFieldBackground;
        Coroutine searchRoutine;
        // Where an emptied search field takes the list back to.
        internal EditorPartList.State categoryState;

        void Awake()
        {
            searchField = GetComponentsInChildren<TMP_InputField>(true)[0];
            searchFieldBackground = searchField.GetComponent<Image>();
            searchField.onValueChanged.AddListener(OnSearchChanged);
        }

        void OnSearchChanged(string text)
        {
            searchTimer = Time.realtimeSinceStartup;
            searchFieldBackground.color = Color.yellow;
            if (text.Length == 0)
            {
                StopCoroutine(searchRoutine);
                searchRoutine = null;
                searchFieldBackground.color = Color.white;
                EditorPartList.Instance.Refresh(categoryState);
            }
            else if (searchRoutine == null) searchRoutine = StartCoroutine(SearchRoutine());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        IEnumerator SearchRoutine()
        {
            while (searchTimer + searchKeystrokeDelay > Time.realtimeSinceStartup) yield return null;
            var terms = SearchTagSplit(searchField.text);
            SearchFilterResult(new EditorPartListFilter<AvailablePart>("SearchFilter_", part => PartMatchesSearch(part, terms), ""));
            searchFieldBackground.color = Color.green;
            searchRoutine = null;
        }

        void SearchFilterResult(EditorPartListFilter<AvailablePart> filter)
        {
            EditorPartList.Instance.SearchFilterParts = filter;
            EditorPartList.Instance.Refresh(EditorPartList.State.PartSearch);
        }

        bool PartMatchesSearch(AvailablePart part, string[] terms)
        {
            if (part.category == PartCategories.none) return false;
            foreach (var term in terms)
                if (!Has(part.name, term) && !Has(part.title, term) && !Has(part.tags, term) && !Has(part.manufacturer, term))
                    return false;
            return true;
        }

        static bool Has(string field, string term) => (field ?? "").IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;

        public static string[] SearchTagSplit(string text) =>
            text.ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
    }

    public class PartCategorizer : BasePartCategorizer
    {
        public static PartCategorizer Instance;
        public List<Category> categories = new List<Category>();

        public class Category
        {
            public string name;
            public PartCategories category;
            public PartCategorizerButton button;

            public void Select() => Instance.Select(Criteria, EditorPartList.State.PartsList);

            internal bool Criteria(AvailablePart part) => part.category == category;
        }

        // Host only, as the player's clicks: a category, or a custom category of these parts.
        public void SelectCategory(string name) => categories.Find(c => c.name == name).Select();

        public void SelectCustom(IEnumerable<AvailablePart> parts) =>
            Select(new HashSet<AvailablePart>(parts).Contains, EditorPartList.State.CustomPartList);

        void Select(Func<AvailablePart, bool> criteria, EditorPartList.State state)
        {
            SetFilter(criteria, state);
            // Emptying the field takes the list out of its search, back to this category.
            if (searchField.text.Length > 0) searchField.text = "";
            else EditorPartList.Instance.Refresh(state);
        }

        internal void SetFilter(Func<AvailablePart, bool> criteria, EditorPartList.State state)
        {
            var filters = new EditorPartListFilterList<AvailablePart>();
            filters.AddFilter(new EditorPartListFilter<AvailablePart>("Category", criteria, ""));
            EditorPartList.Instance.CategorizerFilters = filters;
            categoryState = state;
        }
    }

    public class PartCategorizerButton : MonoBehaviour
    {
        public PartCategorizer.Category category;

        public void OnClick() => category.Select();
    }

    /// <summary>
    /// The editor's UI as HighLogic.LoadScene builds it and takes it down.
    /// </summary>
    internal static class EditorScene
    {
        static GameObject uiMaster, editor;

        static GameObject Child(string name, GameObject parent)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform);
            return child;
        }

        internal static void Build()
        {
            if (uiMaster == null)
            {
                uiMaster = new GameObject("UIMaster");
                uiMaster.AddComponent<Canvas>();
                UnityEngine.Object.DontDestroyOnLoad(uiMaster);
            }
            editor = Child("Editor", uiMaster);

            var listObject = Child("PartList", editor);
            var list = EditorPartList.Instance = listObject.AddComponent<EditorPartList>();
            var scroll = list.partListScrollRect = listObject.AddComponent<ScrollRect>();
            var viewport = scroll.viewport = (RectTransform)Child("Viewport", listObject).transform;
            viewport.sizeDelta = new Vector2(300, 400);
            var grid = Child("partGrid", viewport.gameObject);
            var layout = grid.AddComponent<GridLayoutGroup>();
            layout.cellSize = new Vector2(64, 64);
            layout.spacing = new Vector2(4, 4);
            layout.padding = new RectOffset(4, 4, 4, 4);
            layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            layout.constraintCount = 4;
            grid.AddComponent<ContentSizeFitter>();
            scroll.content = list.partGrid = (RectTransform)grid.transform;
            list.partGrid.sizeDelta = new Vector2(300, 0);
            var prefab = Child("EditorPartIcon", listObject);
            prefab.SetActive(false);
            list.partPrefab = prefab.AddComponent<EditorPartIcon>();

            var categorizerObject = Child("Categorizer", editor);
            var field = Child("SearchField", categorizerObject);
            field.AddComponent<TMP_InputField>();
            field.AddComponent<Image>();
            var categorizer = PartCategorizer.Instance = categorizerObject.AddComponent<PartCategorizer>();
            foreach (PartCategories value in Enum.GetValues(typeof(PartCategories)))
            {
                if (value == PartCategories.none || !PartLoader.LoadedPartsList.Exists(p => p.category == value)) continue;
                var category = new PartCategorizer.Category { name = value.ToString(), category = value };
                category.button = Child(category.name, categorizerObject).AddComponent<PartCategorizerButton>();
                category.button.category = category;
                categorizer.categories.Add(category);
            }
            // The first category is chosen now but shown only after the editor has started.
            if (categorizer.categories.Count > 0)
                categorizer.SetFilter(categorizer.categories[0].Criteria, EditorPartList.State.PartsList);
        }

        internal static void Leave() => UnityEngine.Object.Destroy(editor);
    }
}
