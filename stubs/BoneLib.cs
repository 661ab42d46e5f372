// Stand-in for the menu library BoneLib: the level-load hook, the player's head and a working
// BoneMenu whose elements the host presses as a player would.
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib
{
    public static class Hooking
    {
        public static event System.Action<string> OnLevelLoaded;

        /// <summary>
        /// For the host: announces that a level has finished loading.
        /// </summary>
        public static void RaiseLevelLoaded(string levelName)
        {
            OnLevelLoaded?.Invoke(levelName);
        }
    }

    public static class Player
    {
        /// <summary>
        /// The player's head, set by the host; null while no rig is loaded.
        /// </summary>
        public static Transform Head { get; set; }
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        /// <summary>
        /// The colour only tints the element in game, so it is not kept.
        /// </summary>
        protected Element(string name, Color color)
        {
            ElementName = name;
        }

        public string ElementName { get; set; }
    }

    /// <summary>
    /// A page lists its elements, sub-pages among them, in the order they were made.
    /// </summary>
    public class Page : Element
    {
        public Page(string name, Color color) : base(name, color) { }

        public static Page Root { get; } = new("Root", Color.white);

        public List<Element> Elements { get; } = new();

        /// <summary>
        /// The element named so, or null.
        /// </summary>
        public T Find<T>(string name) where T : Element
        {
            return Elements.Find(e => e.ElementName == name) as T;
        }

        /// <summary>
        /// A page made again under the same name replaces the old one, as when a mod restarts.
        /// </summary>
        public Page CreatePage(string name, Color color)
        {
            Elements.RemoveAll(e => e is Page && e.ElementName == name);
            return Add(new Page(name, color));
        }

        public BoolElement CreateBool(string name, Color color, bool startValue, System.Action<bool> callback)
        {
            return Add(new BoolElement(name, color, startValue, callback));
        }

        public IntElement CreateInt(string name, Color color, int startValue, int increment, int minValue, int maxValue, System.Action<int> callback)
        {
            return Add(new IntElement(name, color, startValue, increment, minValue, maxValue, callback));
        }

        public FloatElement CreateFloat(string name, Color color, float startValue, float increment, float minValue, float maxValue, System.Action<float> callback)
        {
            return Add(new FloatElement(name, color, startValue, increment, minValue, maxValue, callback));
        }

        public FunctionElement CreateFunction(string name, Color color, System.Action callback)
        {
            return Add(new FunctionElement(name, color, callback));
        }

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }
    }

    public class BoolElement : Element
    {
        private readonly System.Action<bool> _callback;

        public BoolElement(string name, Color color, bool value, System.Action<bool> callback) : base(name, color)
        {
            Value = value;
            _callback = callback;
        }

        public bool Value { get; private set; }

        /// <summary>
        /// Flips the value and hands on the new one.
        /// </summary>
        public void Press()
        {
            Value = !Value;
            _callback?.Invoke(Value);
        }
    }

    /// <summary>
    /// Steps up or down by its increment, kept within its minimum and maximum, and hands on the
    /// new value.
    /// </summary>
    public abstract class NumberElement<T> : Element where T : System.Numerics.INumber<T>
    {
        private readonly T _increment, _min, _max;
        private readonly System.Action<T> _callback;

        protected NumberElement(string name, Color color, T value, T increment, T min, T max, System.Action<T> callback) : base(name, color)
        {
            Value = value;
            _increment = increment;
            _min = min;
            _max = max;
            _callback = callback;
        }

        public T Value { get; private set; }

        public void Increase() { Step(_increment); }
        public void Decrease() { Step(-_increment); }

        private void Step(T by)
        {
            Value = T.Clamp(Value + by, _min, _max);
            _callback?.Invoke(Value);
        }
    }

    public class IntElement : NumberElement<int>
    {
        public IntElement(string name, Color color, int value, int increment, int min, int max, System.Action<int> callback)
            : base(name, color, value, increment, min, max, callback) { }
    }

    public class FloatElement : NumberElement<float>
    {
        public FloatElement(string name, Color color, float value, float increment, float min, float max, System.Action<float> callback)
            : base(name, color, value, increment, min, max, callback) { }
    }

    public class FunctionElement : Element
    {
        private readonly System.Action _callback;

        public FunctionElement(string name, Color color, System.Action callback) : base(name, color)
        {
            _callback = callback;
        }

        public void Press()
        {
            _callback?.Invoke();
        }
    }
}
