using System.Collections;
using KSP.UI.Screens;

namespace JebJebGo
{
    /// <summary>
    /// Replaces the editor search coroutine. The stock coroutine lives on
    /// BasePartCategorizer, so the replacement only runs when the concrete categorizer
    /// is the editor's PartCategorizer.
    /// </summary>
    internal static class SearchRoutinePatch
    {
        /// <summary>
        /// Returning false skips the stock coroutine, and __result supplies the replacement
        /// enumerator. A disabled mod or another categorizer keeps the stock routine.
        /// </summary>
        public static bool Prefix(BasePartCategorizer __instance, ref IEnumerator __result)
        {
            if (!JebJebGoStatus.Enabled || !(__instance is PartCategorizer))
            {
                return true;
            }

            __result = SearchCoordinator.Run(__instance);
            return false;
        }
    }
}
