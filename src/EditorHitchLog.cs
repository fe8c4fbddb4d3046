/*
 * Measures editor frames and logs a detailed line when one runs long, then adds patch and canvas
 * reports each time the editor scene is reached. An outermost prefix and postfix pair on
 * EditorPartList.Refresh records the longest Refresh of each frame in static fields. FramePhases
 * timestamps phase boundaries from two components at the extreme execution orders, an end-of-frame
 * coroutine and the canvas render callback. At the start of the next frame, Tick reads and clears
 * all of these. The static fields are shared by the patch methods and the one component instance,
 * and Install must run before the editor is reached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using HarmonyLib;
using KSP.UI.Screens;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.UI;

namespace JebJebGo
{
    /// Diagnostic for slow editor frames. Pass -jebjebgo-no-hitch-log to turn it off.
    ///
    /// A frame at least 100 ms long writes one log line (at most 300 per session,
    /// at most one every half second). The line says how long JebJebGo's own main
    /// thread work took this frame. It gives the time of the parts list's stock
    /// Refresh(), including any other mods' patches that ran inside it. It also
    /// gives the frame phases, garbage collections, and icons created and pending.
    /// Each time the editor scene is reached, it also lists the Harmony patches on
    /// the parts list and categorizer, the methods patched since the previous
    /// visit, and the large persistent UI canvases. It runs just after FramePhases.First and
    /// before other scripts, so a line counts all the work of the frame it measures.
    [DefaultExecutionOrder(-31999)]
    internal sealed class EditorHitchLog : MonoBehaviour
    {
        /// <summary>
        /// Compared with the unscaled frame time, so a 99.9 ms frame is never logged.
        /// </summary>
        const double ThresholdMs = 100;
        const float MinSecondsBetweenLines = 0.5f;
        const int MaxLinesPerSession = 300;
        /// <summary>
        /// Only limits how many new methods are described; the logged count still covers all of
        /// them.
        /// </summary>
        const int MaxNewPatchLines = 40;

        /// <summary>
        /// Matched by exact declaring type, so a patched method declared on a subclass is not
        /// listed.
        /// </summary>
        static readonly Type[] WatchedTypes =
        {
            typeof(EditorPartList), typeof(EditorPartIcon),
            typeof(PartCategorizer), typeof(BasePartCategorizer),
            typeof(PartCategorizerButton), typeof(PartCategorizer.Category)
        };

        /// <summary>
        /// Read once from the command line; it can't change during a session.
        /// </summary>
        public static bool Enabled { get; } =
            Array.IndexOf(Environment.GetCommandLineArgs(), "-jebjebgo-no-hitch-log") < 0;

        /// <summary>
        /// Stopwatch ticks at entry to the outermost Refresh call.
        /// </summary>
        static long refreshStart;
        /// <summary>
        /// Nesting depth, so a Refresh that calls Refresh is timed once, from the outermost entry
        /// to the outermost exit.
        /// </summary>
        static int refreshDepth;
        /// <summary>
        /// Longest outermost Refresh of the current frame in ms; several refreshes in one frame
        /// keep the maximum, not the sum.
        /// </summary>
        static double refreshFrameMaxMs;
        /// <summary>
        /// Null until the first editor visit, so that visit writes no "patched since" line.
        /// </summary>
        static HashSet<MethodBase> patchedAtLastVisit;

        int lastGcCount;
        int lastIconsCreated;
        /// <summary>
        /// Starts well in the past so the first slow frame passes the half-second spacing check.
        /// </summary>
        float lastLineTime = -10f;
        int linesWritten;
        int flightsLoaded;
        int editorVisits;
        bool inEditor;
        /// <summary>
        /// Counts frames since the latest arrival in the editor; only incremented while in the
        /// editor.
        /// </summary>
        int frameInEditor;

        /// <summary>
        /// Priority.First on the prefix and Priority.Last on the postfix make the timed span
        /// enclose other mods' patches on Refresh. Throws when Refresh is missing; the caller's
        /// catch handles it.
        /// </summary>
        public static void Install(Harmony harmony, GameObject host)
        {
            MethodInfo refresh = AccessTools.Method(typeof(EditorPartList), "Refresh", Type.EmptyTypes)
                                 ?? throw new MissingMethodException("EditorPartList.Refresh() not found");
            harmony.Patch(refresh,
                prefix: new HarmonyMethod(typeof(EditorHitchLog), nameof(RefreshFirst)) { priority = Priority.First },
                postfix: new HarmonyMethod(typeof(EditorHitchLog), nameof(RefreshLast)) { priority = Priority.Last });
            FramePhases.Install(host);
            host.AddComponent<EditorHitchLog>();
        }

        public static void RefreshFirst()
        {
            // Only the 0-to-1 step starts the timer: nested calls take depth from 1 to 2 and leave
            // refreshStart alone.
            if (refreshDepth++ == 0) refreshStart = Stopwatch.GetTimestamp();
        }

        public static void RefreshLast()
        {
            // A postfix with no matching prefix, for example after OnSceneReady zeroed the depth
            // mid-call, must not drive the depth negative.
            if (refreshDepth <= 0) return;
            if (--refreshDepth == 0)
            {
                // Ticks to ms: 2,000,000 ticks at a Frequency of 10,000,000 gives 200 ms.
                double ms = (Stopwatch.GetTimestamp() - refreshStart) * 1000.0 / Stopwatch.Frequency;
                if (ms > refreshFrameMaxMs) refreshFrameMaxMs = ms;
            }
        }

        void Awake()
        {
            GameEvents.onLevelWasLoadedGUIReady.Add(scene => OnSceneReady(scene));
        }

        void OnSceneReady(GameScenes scene)
        {
            // A depth left above zero would stop RefreshFirst from ever restarting the timer, so
            // each scene starts from zero.
            refreshDepth = 0;
            if (scene == GameScenes.FLIGHT) flightsLoaded++;
            inEditor = scene == GameScenes.EDITOR;
            if (!inEditor) return;

            editorVisits++;
            // Restarts the count so the first frames after each arrival are skipped again.
            frameInEditor = 0;
            // A failure here only skips these reports; per-frame logging stays on.
            try
            {
                LogPatches();
                LogCanvases();
            }
            catch (Exception e)
            {
                Log.Warning($"editor diagnostics failed: {e.Message}");
            }
        }

        void Update()
        {
            try
            {
                Tick();
            }
            catch (Exception e)
            {
                // Disabling the component stops Unity from calling Update, so one error ends hitch
                // logging for the session.
                enabled = false;
                Log.Warning($"editor hitch log stopped after an error: {e.Message}");
            }
        }

        void Tick()
        {
            double deltaMs = Time.unscaledDeltaTime * 1000;
            // These read-and-reset steps run on every frame, before the early returns, so a logged
            // line never carries maxima from earlier frames or other scenes.
            double costMs = MainThreadCost.FrameMaxMs;
            string costWhere = MainThreadCost.FrameMaxWhere;
            MainThreadCost.ResetFrame();
            double refreshMaxMs = refreshFrameMaxMs;
            refreshFrameMaxMs = 0;

            // Generation 0 count; the delta is the number of collections since the previous Tick.
            int gcCount = GC.CollectionCount(0);
            int gcDelta = gcCount - lastGcCount;
            lastGcCount = gcCount;
            int iconsDelta = JebJebGoStatus.IconsCreated - lastIconsCreated;
            lastIconsCreated = JebJebGoStatus.IconsCreated;

            if (!inEditor || HighLogic.LoadedScene != GameScenes.EDITOR) return;
            // The pre-increment makes the tenth frame in the editor the first one that can be
            // logged.
            if (++frameInEditor < 10 || deltaMs < ThresholdMs) return;
            // With a line at 12.0 s, a slow frame at 12.3 s is skipped and one at 12.5 s is
            // written.
            if (linesWritten >= MaxLinesPerSession
                || Time.realtimeSinceStartup - lastLineTime < MinSecondsBetweenLines) return;

            lastLineTime = Time.realtimeSinceStartup;
            linesWritten++;
            JebJebGoStatus.HitchesLogged = linesWritten;
            // Heap figures use integer division by 1048576, so they are whole MB rounded down.
            Log.Info(
                $"editor hitch {deltaMs:0} ms: JebJebGo main thread {costMs:0.0} ms"
                + (costWhere != null ? $" ({costWhere})" : string.Empty)
                + $", stock refresh incl. all mods {refreshMaxMs:0.0} ms (last exclude filters pass "
                + $"{JebJebGoStatus.LastExcludeFiltersMs:0.0} ms), phases ms [{FramePhases.Describe()}]"
                + $", GC +{gcDelta} (heap {Profiler.GetMonoUsedSizeLong() / 1048576}/{Profiler.GetMonoHeapSizeLong() / 1048576} MB)"
                + $", icons created {iconsDelta}, pending {JebJebGoStatus.PendingIcons}"
                + $", enabled {JebJebGoStatus.Enabled}, virtual list {JebJebGoStatus.VirtualList}"
                + $", editor visit {editorVisits}, flights so far {flightsLoaded}"
                + (linesWritten == MaxLinesPerSession ? " (last hitch line this session)" : string.Empty));
        }

        void LogPatches()
        {
            // Snapshot of methods patched by every Harmony instance, not only this mod's.
            var methods = new HashSet<MethodBase>(Harmony.GetAllPatchedMethods());
            var listed = new StringBuilder();
            foreach (MethodBase m in methods)
            {
                if (Array.IndexOf(WatchedTypes, m.DeclaringType) >= 0)
                    listed.Append("\n  ").Append(Describe(m));
            }
            Log.Info($"editor visit {editorVisits} (flights so far {flightsLoaded}): {methods.Count} methods patched by Harmony; on the parts list and categorizer:{listed}");

            // Only additions since the previous visit are reported; methods that were unpatched
            // are not.
            if (patchedAtLastVisit != null)
            {
                var added = new StringBuilder();
                int count = 0;
                foreach (MethodBase m in methods)
                {
                    if (patchedAtLastVisit.Contains(m)) continue;
                    // Post-increment: counts 0 through 39 are described, so the first 40 new
                    // methods appear.
                    if (count++ < MaxNewPatchLines) added.Append("\n  ").Append(Describe(m));
                }
                Log.Info($"methods patched since the previous editor visit: {count}"
                         + (count > MaxNewPatchLines ? $" (first {MaxNewPatchLines})" : string.Empty) + added);
            }
            // Kept for the next visit's comparison.
            patchedAtLastVisit = methods;
        }

        static string Describe(MethodBase method)
        {
            // A null info leaves just "Type.Method:"; each patch adds "kind=owner", where owner is
            // the Harmony id that applied it.
            Patches info = Harmony.GetPatchInfo(method);
            // A null declaring type gives a StringBuilder that starts empty.
            var text = new StringBuilder(method.DeclaringType?.Name).Append('.').Append(method.Name).Append(':');
            Append(text, "prefix", info?.Prefixes);
            Append(text, "postfix", info?.Postfixes);
            Append(text, "transpiler", info?.Transpilers);
            Append(text, "finalizer", info?.Finalizers);
            return text.ToString();
        }

        static void Append(StringBuilder text, string kind, IEnumerable<Patch> patches)
        {
            if (patches == null) return;
            foreach (Patch p in patches) text.Append(' ').Append(kind).Append('=').Append(p.owner);
        }

        void LogCanvases()
        {
            var text = new StringBuilder($"persistent UI canvases (editor visit {editorVisits}):");
            // FindObjectsOfType returns only active canvases.
            foreach (Canvas c in FindObjectsOfType<Canvas>())
            {
                // Only root canvases in the DontDestroyOnLoad scene, which outlive scene changes,
                // are reported.
                if (!c.isRootCanvas || c.gameObject.scene.name != "DontDestroyOnLoad") continue;
                // Counts inactive transforms too, so a large hidden hierarchy still passes the
                // 100-object cutoff.
                int objects = c.GetComponentsInChildren<Transform>(true).Length;
                if (objects < 100) continue;
                // Only active graphics are counted, unlike the object count above.
                int graphics = c.GetComponentsInChildren<Graphic>(false).Length;
                text.Append(' ').Append(c.name).Append(" (").Append(objects).Append(" objects, ").Append(graphics).Append(" active graphics)");
            }
            Log.Info(text.ToString());
        }
    }

    /// Splits a frame into Update(), the coroutines after it, LateUpdate(),
    /// the canvas rebuild, rendering and the gap between frames.
    internal static class FramePhases
    {
        /// <summary>
        /// Stopwatch ticks; zero means unset, which Ms turns into a 0 ms phase.
        /// </summary>
        static long updateStart, updateEnd, lateStart, lateEnd, canvasDone;

        /// <summary>
        /// Runs before every other Update. Gap runs from the previous frame's end-of-frame time to
        /// this frame's start.
        /// </summary>
        [DefaultExecutionOrder(-32000)]
        sealed class First : MonoBehaviour
        {
            void Update()
            {
                long now = Stopwatch.GetTimestamp();
                Gap = frameEnd < 0 ? 0 : Ms(frameEnd, now);
                updateStart = now;
            }

            void LateUpdate() => lateStart = Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Runs after every other Update and LateUpdate, closing those phases.
        /// </summary>
        [DefaultExecutionOrder(32000)]
        sealed class Last : MonoBehaviour
        {
            readonly WaitForEndOfFrame endOfFrame = new WaitForEndOfFrame();

            /// <summary>
            /// Started once; the loop resumes after each frame's rendering for the rest of the
            /// component's life.
            /// </summary>
            void Start() => StartCoroutine(EndOfFrame());

            void Update()
            {
                updateEnd = Stopwatch.GetTimestamp();
                // Qualified because inside this class Update names the method, not the property.
                FramePhases.Update = Ms(updateStart, updateEnd);
            }

            void LateUpdate() => lateEnd = Stopwatch.GetTimestamp();

            IEnumerator EndOfFrame()
            {
                while (true)
                {
                    yield return endOfFrame;
                    FrameDone(Stopwatch.GetTimestamp());
                }
            }
        }

        /// <summary>
        /// -1 means no frame has ended yet, so the first Gap is 0.
        /// </summary>
        static long frameEnd = -1;

        public static double Gap { get; private set; }
        public static double Update { get; private set; }
        public static double Coroutines { get; private set; }
        public static double LateUpdate { get; private set; }
        public static double Canvas { get; private set; }
        public static double Render { get; private set; }

        public static void Install(GameObject host)
        {
            host.AddComponent<First>();
            host.AddComponent<Last>();
            // Fires before canvases render, marking the end of the canvas rebuild.
            UnityEngine.Canvas.willRenderCanvases += () => canvasDone = Stopwatch.GetTimestamp();
        }

        public static string Describe()
        {
            return $"update {Update:0}, coroutines {Coroutines:0}, late {LateUpdate:0}, canvas {Canvas:0}, render {Render:0}, between frames {Gap:0}";
        }

        static double Ms(long from, long to)
        {
            // Returns 0 when the start is unset or the stamps are out of order.
            return from <= 0 || to < from ? 0 : (to - from) * 1000.0 / Stopwatch.Frequency;
        }

        static void FrameDone(long now)
        {
            // If the canvas callback has not fired since LateUpdate ended (canvasDone 500, lateEnd
            // 800), canvasEnd is 800, Canvas is 0 and Render starts at lateEnd.
            long canvasEnd = canvasDone >= lateEnd ? canvasDone : lateEnd;
            // From the end of the last Update to the first LateUpdate, where coroutines resumed by
            // yield null run.
            Coroutines = Ms(updateEnd, lateStart);
            LateUpdate = Ms(lateStart, lateEnd);
            Canvas = Ms(lateEnd, canvasEnd);
            Render = Ms(canvasEnd, now);
            frameEnd = now;
        }
    }
}
