// Host API of the Unity engine stand-in (not part of Unity's API): what Unity's player does around the game's scripts.
// The host (examples/ArenaGameHost, the tests) sets the paths and screen, runs the [RuntimeInitializeOnLoadMethod] methods,
// builds the scene's objects and calls Tick once per frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class StandInPlayerLoop
    {
        public const string DefaultSceneName = "SampleScene";

        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<Exception> exceptions = new List<Exception>();
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> messageCache = new Dictionary<Type, Dictionary<string, MethodInfo>>();
        private static readonly Dictionary<Type, int> executionOrders = new Dictionary<Type, int>();
        private static string pendingSceneLoad;
        private static LoadSceneMode pendingSceneMode;

        // ---- settings the host gives (Application, Screen, Resources, PlayerPrefs and SceneManager read them) ----

        public static string DataPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "Data");

        public static string StreamingAssetsPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "Data", "StreamingAssets");

        public static string PersistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "UnityEngineStandIn", "persistent");

        public static string TemporaryCachePath { get; set; } = Path.Combine(Path.GetTempPath(), "UnityEngineStandIn", "cache");

        // Folder that Resources.Load reads ("Resources/<path>.<ext>"); null means nothing loads.
        public static string ResourcesFolder { get; set; }

        // File PlayerPrefs.Save writes (and Reset/first use reads); null keeps PlayerPrefs in memory only.
        public static string PlayerPrefsPath { get; set; }

        public static bool IsPlaying { get; set; } = true;

        public static bool IsEditor { get; set; }

        public static bool IsBatchMode { get; set; }

        public static bool IsFocused { get; set; } = true;

        public static bool IsDebugBuild { get; set; }

        public static RuntimePlatform Platform { get; set; } = DefaultPlatform();

        public static int ScreenWidth { get; set; } = 1280;

        public static int ScreenHeight { get; set; } = 720;

        public static int DisplayWidth { get; set; } = 1920;

        public static int DisplayHeight { get; set; } = 1080;

        // Name of the active scene (SceneManager.GetActiveScene().name).
        public static string ActiveSceneName { get; set; } = DefaultSceneName;

        // Called by SceneManager.LoadScene (at the end of the frame, after the old scene's objects are destroyed) to build
        // the named scene's objects; the stand-in has no scene files.
        public static Action<string> SceneBuilder { get; set; }

        // Set by Application.Quit.
        public static bool QuitRequested { get; internal set; }

        // Exceptions thrown by messages, coroutines and [RuntimeInitializeOnLoadMethod] methods (Unity logs them and goes on).
        public static IReadOnlyList<Exception> Exceptions
        {
            get { return exceptions; }
        }

        // ---- the loop ----

        // Runs the [RuntimeInitializeOnLoadMethod] static methods of one load type, found in the given assemblies.
        public static void RunRuntimeInitializeMethods(RuntimeInitializeLoadType loadType, params Assembly[] assemblies)
        {
            foreach (var assembly in assemblies)
            {
                foreach (var type in LoadableTypes(assembly))
                {
                    foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attribute == null || attribute.loadType != loadType || method.GetParameters().Length != 0 || method.ContainsGenericParameters)
                        {
                            continue;
                        }

                        try
                        {
                            method.Invoke(null, null);
                        }
                        catch (TargetInvocationException exception)
                        {
                            ReportException(exception.InnerException ?? exception);
                        }
                    }
                }
            }
        }

        // Unity's order before the first scene: SubsystemRegistration, AfterAssembliesLoaded, BeforeSplashScreen, BeforeSceneLoad.
        public static void RunRuntimeInitializeMethodsBeforeSceneLoad(params Assembly[] assemblies)
        {
            RunRuntimeInitializeMethods(RuntimeInitializeLoadType.SubsystemRegistration, assemblies);
            RunRuntimeInitializeMethods(RuntimeInitializeLoadType.AfterAssembliesLoaded, assemblies);
            RunRuntimeInitializeMethods(RuntimeInitializeLoadType.BeforeSplashScreen, assemblies);
            RunRuntimeInitializeMethods(RuntimeInitializeLoadType.BeforeSceneLoad, assemblies);
        }

        // After the first scene's objects exist (and have had Awake/OnEnable).
        public static void RunRuntimeInitializeMethodsAfterSceneLoad(params Assembly[] assemblies)
        {
            RunRuntimeInitializeMethods(RuntimeInitializeLoadType.AfterSceneLoad, assemblies);
        }

        // One frame: Time advances; Start; trigger messages and WaitForFixedUpdate coroutines (the fixed step); Update;
        // coroutines waiting a frame; LateUpdate; OnGUI once with Event.current as the caller set it; then the Destroy calls
        // that are due, a scene load asked for in the frame, and Input's end of frame (key-down edges cleared).
        public static void Tick(float deltaTime)
        {
            Time.BeginFrame(deltaTime);
            AudioSource.AdvanceAll(deltaTime);
            RunStarts();
            Physics.DispatchTriggerMessages();
            RunCoroutines(Coroutine.WaitFixedStep);
            foreach (var behaviour in OrderedBehaviours())
            {
                if (behaviour.startCalled && behaviour.isActiveAndEnabled)
                {
                    SendUnityMessage(behaviour, "Update");
                }
            }

            RunCoroutines(Coroutine.WaitNextFrame);
            foreach (var behaviour in OrderedBehaviours())
            {
                if (behaviour.startCalled && behaviour.isActiveAndEnabled)
                {
                    SendUnityMessage(behaviour, "LateUpdate");
                }
            }

            RunOnGUI();
            EndOfFrame();
            Input.StandInEndFrame();
        }

        // Calls OnGUI on every enabled MonoBehaviour that declares it (Tick calls it once; a host may call it again with
        // another Event.current, as Unity does for each input event).
        public static void RunOnGUI()
        {
            // Event.current is never null inside OnGUI: without one from the caller, a plain new Event is used for the pass.
            bool noEvent = Event.current == null;
            if (noEvent)
            {
                Event.current = new Event();
            }

            foreach (var behaviour in OrderedBehaviours())
            {
                if (behaviour.isActiveAndEnabled)
                {
                    SendUnityMessage(behaviour, "OnGUI");
                }
            }

            if (noEvent)
            {
                Event.current = null;
            }
        }

        // Destroys the objects whose Destroy is due and loads a scene asked for with SceneManager.LoadScene.
        public static void EndOfFrame()
        {
            // Objects destroyed in OnDestroy go in the same frame.
            for (int pass = 0; pass < 16 && Object.ProcessPendingDestroy(Time.timeAsDouble) > 0; pass++)
            {
            }

            if (pendingSceneLoad != null)
            {
                var sceneName = pendingSceneLoad;
                pendingSceneLoad = null;
                if (pendingSceneMode == LoadSceneMode.Single)
                {
                    foreach (var candidate in Object.SnapshotLiveObjects())
                    {
                        // Unity keeps HideFlags.DontSave objects across scene loads.
                        if (candidate is GameObject gameObject && !gameObject.isDestroyed && gameObject.transform.parent == null
                            && (gameObject.hideFlags & HideFlags.DontSave) != HideFlags.DontSave)
                        {
                            gameObject.DestroyNow();
                        }
                    }

                    ActiveSceneName = sceneName;
                }

                SceneBuilder?.Invoke(sceneName);
            }
        }

        // The window gains or loses focus: Application.isFocused changes and every MonoBehaviour gets OnApplicationFocus(hasFocus)
        // (Unity sends OnApplicationFocus(true) once after the first scene starts).
        public static void SendApplicationFocus(bool hasFocus)
        {
            IsFocused = hasFocus;
            foreach (var behaviour in OrderedBehaviours())
            {
                SendUnityMessage(behaviour, "OnApplicationFocus", hasFocus);
            }
        }

        // The player is paused or resumed: every MonoBehaviour gets OnApplicationPause(paused).
        public static void SendApplicationPause(bool paused)
        {
            foreach (var behaviour in OrderedBehaviours())
            {
                SendUnityMessage(behaviour, "OnApplicationPause", paused);
            }
        }

        // Application quit: OnApplicationQuit to every MonoBehaviour, then every object is destroyed (OnDisable, OnDestroy).
        public static void Shutdown()
        {
            foreach (var behaviour in OrderedBehaviours())
            {
                SendUnityMessage(behaviour, "OnApplicationQuit");
            }

            foreach (var candidate in Object.SnapshotLiveObjects())
            {
                if (candidate is GameObject gameObject && !gameObject.isDestroyed && gameObject.transform.parent == null)
                {
                    gameObject.DestroyNow();
                }
            }
        }

        // For tests: forgets every object (without messages), coroutine, PlayerPrefs value, loaded resource, Time, Input
        // state, Event.current, the scene name and the quit request. The host settings above stay.
        public static void Reset()
        {
            Object.ResetRegistry();
            behaviours.Clear();
            coroutines.Clear();
            exceptions.Clear();
            pendingSceneLoad = null;
            QuitRequested = false;
            Physics.ResetState();
            Camera.ResetState();
            AudioSource.ResetState();
            PlayerPrefs.ResetState();
            Resources.ResetState();
            Time.ResetClock();
            Input.StandInReset();
            Event.current = null;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            EventSystems.EventSystem.current = null;
            ActiveSceneName = DefaultSceneName;
        }

        // ---- stand-in internals ----

        internal static void RegisterBehaviour(MonoBehaviour behaviour)
        {
            behaviours.Add(behaviour);
        }

        internal static void UnregisterBehaviour(MonoBehaviour behaviour)
        {
            behaviours.Remove(behaviour);
        }

        internal static void RegisterCoroutine(Coroutine coroutine)
        {
            coroutines.Add(coroutine);
        }

        internal static void RequestSceneLoad(string sceneName, LoadSceneMode mode)
        {
            pendingSceneLoad = sceneName;
            pendingSceneMode = mode;
        }

        internal static void ReportException(Exception exception)
        {
            exceptions.Add(exception);
            Debug.LogException(exception);
        }

        // Calls the named message (private or public instance method without parameters) if the object's class declares it.
        internal static bool SendUnityMessage(Object target, string methodName)
        {
            return SendUnityMessage(target, methodName, null);
        }

        // With an argument: the method may take it (one parameter) or not (none), as Unity allows.
        internal static bool SendUnityMessage(Object target, string methodName, object argument)
        {
            var method = FindMessage(target.GetType(), methodName);
            if (method == null)
            {
                return false;
            }

            try
            {
                var result = method.Invoke(target, method.GetParameters().Length == 0 ? null : new[] { argument });
                if (result is IEnumerator routine && target is MonoBehaviour behaviour)
                {
                    behaviour.StartCoroutine(routine);
                }
            }
            catch (TargetInvocationException exception)
            {
                ReportException(exception.InnerException ?? exception);
            }

            return true;
        }

        private static MethodInfo FindMessage(Type type, string methodName)
        {
            if (!messageCache.TryGetValue(type, out var methods))
            {
                methods = new Dictionary<string, MethodInfo>();
                messageCache[type] = methods;
            }

            if (methods.TryGetValue(methodName, out var found))
            {
                return found;
            }

            for (var current = type; current != null && current.Assembly != typeof(Object).Assembly; current = current.BaseType)
            {
                foreach (var method in current.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (method.Name == methodName && method.GetParameters().Length <= 1 && !method.ContainsGenericParameters)
                    {
                        if (found == null || method.GetParameters().Length < found.GetParameters().Length)
                        {
                            found = method;
                        }
                    }
                }

                if (found != null)
                {
                    break;
                }
            }

            methods[methodName] = found;
            return found;
        }

        private static List<MonoBehaviour> OrderedBehaviours()
        {
            return behaviours.Where(behaviour => !behaviour.isDestroyed).OrderBy(behaviour => ExecutionOrder(behaviour.GetType())).ToList();
        }

        private static int ExecutionOrder(Type type)
        {
            if (!executionOrders.TryGetValue(type, out var order))
            {
                var attribute = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
                order = attribute != null ? attribute.order : 0;
                executionOrders[type] = order;
            }

            return order;
        }

        private static void RunStarts()
        {
            foreach (var behaviour in OrderedBehaviours())
            {
                if (!behaviour.startCalled && behaviour.enableCalled && behaviour.isActiveAndEnabled)
                {
                    behaviour.startCalled = true;
                    SendUnityMessage(behaviour, "Start");
                }
            }
        }

        private static void RunCoroutines(int waitKind)
        {
            coroutines.RemoveAll(coroutine => coroutine.finished);
            foreach (var coroutine in coroutines.ToArray())
            {
                if (coroutine.finished || coroutine.waitKind != waitKind || coroutine.waitFrame >= Time.frameCount)
                {
                    continue;
                }

                if (coroutine.owner.isDestroyed || !coroutine.owner.gameObject.activeInHierarchy)
                {
                    coroutine.Stop();
                    continue;
                }

                coroutine.Step();
            }
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException exception)
            {
                return exception.Types.Where(type => type != null);
            }
        }

        private static RuntimePlatform DefaultPlatform()
        {
            if (OperatingSystem.IsWindows())
            {
                return RuntimePlatform.WindowsPlayer;
            }

            return OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        }
    }
}
