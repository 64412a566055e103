// Stand-in for BoneLib, the game's modding library: the player's rig, the level events and the
// in-game menu, with the host's part of raising the events and of using the menu.
using Il2CppSLZ.Marrow;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoneLib
{
    /// <summary>The player's rig; the host sets it.</summary>
    public static class Player
    {
        public static RigManager RigManager { get; set; }
        public static PhysicsRig PhysicsRig { get; set; }
        public static Hand LeftHand { get; set; }
        public static Hand RightHand { get; set; }
        public static GameObject GetObjectInHand(Hand hand) => hand ? hand.attachedObject : null;
    }

    /// <summary>The level that loads; the mod only passes it on.</summary>
    public readonly struct LevelInfo { }

    public static class Hooking
    {
        static bool inLevel;

        public static event Action<LevelInfo> OnLevelLoading;
        public static event Action<LevelInfo> OnLevelLoaded;
        public static event Action OnLevelUnloaded;

        /// <summary>
        /// The host loads a level in the game's order: the level before it goes, loading is raised,
        /// the scene loads and build fills it, then loaded is raised.
        /// </summary>
        public static void LoadLevel(string title, Action build = null)
        {
            UnloadLevel();
            LevelInfo info = new();
            OnLevelLoading?.Invoke(info);
            SceneManager.LoadScene(title);
            build?.Invoke();
            inLevel = true;
            OnLevelLoaded?.Invoke(info);
        }

        /// <summary>Raises unloaded, then unloads the level scene.</summary>
        public static void UnloadLevel()
        {
            if (!inLevel) return;
            inLevel = false;
            OnLevelUnloaded?.Invoke();
            SceneManager.UnloadScene(SceneManager.GetActiveScene());
        }
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element(string name)
    {
        public string ElementName { get; set; } = name;
        public string ElementTooltip { get; set; }
    }

    /// <summary>Pressing it runs Callback.</summary>
    public sealed class FunctionElement(string name, Action callback) : Element(name)
    {
        public Action Callback { get; set; } = callback;
        public void Press() => Callback?.Invoke();
    }

    /// <summary>Flipping it sets Value and calls back with it; setting Value from code calls nothing.</summary>
    public sealed class BoolElement(string name, bool value, Action<bool> callback) : Element(name)
    {
        public bool Value { get; set; } = value;
        public void Flip() { Value = !Value; callback(Value); }
    }

    /// <summary>A step moves Value by the increment within min..max and calls back with it; setting Value from code calls nothing.</summary>
    public sealed class FloatElement(string name, float value, float increment, float min, float max, Action<float> callback) : Element(name)
    {
        public float Value { get; set; } = value;
        public void Step(bool up) { Value = Math.Clamp(Value + (up ? increment : -increment), min, max); callback(Value); }
    }

    public sealed class Page(string name) : Element(name)
    {
        readonly List<Element> elements = [];
        public static Page Root { get; } = new("Root");
        /// <summary>The pages and controls here, as a player sees them.</summary>
        public IReadOnlyList<Element> Elements => elements;

        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true) => Add(new Page(name));
        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, callback));
        public BoolElement CreateBool(string name, Color color, bool startingValue, Action<bool> callback) => Add(new BoolElement(name, startingValue, callback));
        public FloatElement CreateFloat(string name, Color color, float startingValue, float increment, float minValue, float maxValue, Action<float> callback) =>
            Add(new FloatElement(name, startingValue, increment, minValue, maxValue, callback));

        /// <summary>The newest element or page of that name here, as a player finds it.</summary>
        public T Find<T>(string name) where T : Element => elements.OfType<T>().LastOrDefault(e => e.ElementName == name);

        T Add<T>(T element) where T : Element { elements.Add(element); return element; }
    }
}
