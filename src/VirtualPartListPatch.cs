/*
 * Hooks the editor parts list with Harmony. A prefix on UpdatePartIcons hands the category list,
 * read through a field accessor set in Install, to the virtual view and skips the stock method. A
 * prefix on ClearAllItems makes the view let go of the list.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using KSP.UI.Screens;

namespace JebJebGo
{
    // Replaces EditorPartList.UpdatePartIcons with the virtual list's show. If the virtual
    // list fails, it is turned off for the session and the stock list runs instead. When the
    // parts list is cleared outside a show, the virtual list lets go of it.
    internal static class VirtualPartListPatch
    {
        static AccessTools.FieldRef<EditorPartList, List<AvailablePart>> categoryList;

        public static void Install(Harmony harmony)
        {
            categoryList = AccessTools.FieldRefAccess<EditorPartList, List<AvailablePart>>("categoryList");
            VirtualPartListView.Initialize();
            var updateIcons = AccessTools.Method(typeof(EditorPartList), "UpdatePartIcons", new[] { typeof(bool) })
                ?? throw new System.MissingMethodException("EditorPartList.UpdatePartIcons(bool) not found");
            harmony.Patch(updateIcons, prefix: new HarmonyMethod(typeof(VirtualPartListPatch), nameof(UpdatePartIconsPrefix)));
            var clear = AccessTools.Method(typeof(EditorPartList), "ClearAllItems")
                ?? throw new System.MissingMethodException("EditorPartList.ClearAllItems not found");
            harmony.Patch(clear, prefix: new HarmonyMethod(typeof(VirtualPartListPatch), nameof(ClearAllItemsPrefix)));
        }

        public static bool UpdatePartIconsPrefix(EditorPartList __instance, bool customCategory)
        {
            if (!JebJebGoStatus.Enabled || !JebJebGoStatus.VirtualList)
            {
                // When the feature is off, an existing view leaves virtual mode without a new one
                // being created, and the stock method runs.
                VirtualPartListView.Get(__instance, false)?.ExitVirtual();
                return true;
            }
            VirtualPartListView view = VirtualPartListView.Get(__instance, true);
            try
            {
                view.Show(categoryList(__instance), customCategory);
                // Returning false skips the stock UpdatePartIcons.
                return false;
            }
            catch (Exception e)
            {
                // Setting VirtualList to false sends later calls down the stock path above, and
                // the full exception text is kept in the status.
                JebJebGoStatus.VirtualList = false;
                JebJebGoStatus.LastError = e.ToString();
                Log.Error("virtual parts list failed; using the stock list for this session: " + e);
                view.ExitVirtual();
                return true;
            }
        }

        public static void ClearAllItemsPrefix(EditorPartList __instance)
        {
            VirtualPartListView view = VirtualPartListView.Get(__instance, false);
            // A clear that happens during Show is ignored, so the view exits only for clears made
            // elsewhere.
            if (view != null && !view.InShow) view.ExitVirtual();
        }
    }
}
