/*
 * Runs once at game start and keeps its object alive across scenes. It logs version information,
 * then installs every patch under one Harmony id in a single try. Patched is set before the
 * optional Janitor's Closet fix and hitch log are installed. Any exception in that block marks the
 * mod unpatched and disabled, leaving stock search in place.
 */
using System;
using System.Reflection;
using HarmonyLib;
using KSP.UI.Screens;
using UnityEngine;

namespace JebJebGo
{
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class JebJebGoAddon : MonoBehaviour
    {
        /// <summary>
        /// Shown as the owner of this mod's patches in the hitch log's patch listings.
        /// </summary>
        internal const string HarmonyId = "jebjebgo";

        void Awake()
        {
            // Keeps this object, and the hitch log components added to it, alive across scene
            // loads.
            DontDestroyOnLoad(gameObject);
            // Only used for the log line.
            bool retooled = Type.GetType("KSP.Retooled.MCP.McpHost, Assembly-CSharp") != null;
            Log.Info($"v{JebJebGoStatus.Version} on KSP {Versioning.version_major}.{Versioning.version_minor}.{Versioning.Revision}"
                     + (retooled ? " Retooled" : string.Empty) + $", Unity {Application.unityVersion}"
                     + (JebJebGoStatus.Enabled ? string.Empty : " (disabled by -jebjebgo-disable)"));

            try
            {
                var harmony = new Harmony(HarmonyId);
                MethodInfo search = AccessTools.Method(typeof(BasePartCategorizer), "SearchRoutine")
                                    ?? throw new MissingMethodException("BasePartCategorizer.SearchRoutine not found");
                harmony.Patch(
                    search,
                    prefix: new HarmonyMethod(typeof(SearchRoutinePatch), nameof(SearchRoutinePatch.Prefix)));
                SearchCoordinator.Initialize();
                VirtualPartListPatch.Install(harmony);
                ListRefreshPatch.Install(harmony);
                JebJebGoStatus.Patched = true;
                JanitorsClosetFilterFix.Install(harmony);
                if (EditorHitchLog.Enabled) EditorHitchLog.Install(harmony, gameObject);
                Log.Info("patched BasePartCategorizer.SearchRoutine and EditorPartList.UpdatePartIcons,"
                         + " ClearAllItems, RefreshSearchList, RefreshPartList, RefreshCustomPartList; mode " + JebJebGoStatus.Mode
                         + $", virtual list {(JebJebGoStatus.VirtualList ? "on" : "off")}");
            }
            catch (Exception exception)
            {
                JebJebGoStatus.Patched = false;
                // Turning Enabled off after a failure keeps the rest of the mod from acting on
                // partly installed patches.
                JebJebGoStatus.Enabled = false;
                JebJebGoStatus.LastError = exception.ToString();
                Log.Error("could not install search patches; stock search stays active: " + exception);
            }
        }
    }
}
