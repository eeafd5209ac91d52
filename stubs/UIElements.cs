// Plain stand-in for Unity's UI Toolkit: a working element tree with class lists, plain styles
// and events that the host sends to an element with SendEvent.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum DisplayStyle { Flex, None }
    public enum FlexDirection { Column, Row }
    public enum Wrap { NoWrap, Wrap }
    public enum Align { Auto, Center }
    public enum Justify { FlexStart, Center }
    public enum Position { Relative, Absolute }
    public enum PickingMode { Position, Ignore }

    public struct StyleBackground
    {
        public StyleBackground(Sprite sprite) => this.sprite = sprite;
        public Sprite sprite;
    }

    public sealed class Style
    {
        public DisplayStyle display;
        public FlexDirection flexDirection;
        public Wrap flexWrap;
        public Align alignItems;
        public Justify justifyContent;
        public Position position;
        public float width, height, left, right, top, bottom, flexShrink, fontSize;
        public float marginTop, marginBottom, marginRight, paddingTop, paddingBottom, paddingLeft, paddingRight;
        public float borderTopWidth, borderBottomWidth, borderLeftWidth, borderRightWidth;
        public Color color, backgroundColor, borderBottomColor;
        public FontStyle unityFontStyleAndWeight;
        public TextAnchor unityTextAlign;
        public StyleBackground backgroundImage;
    }

    public class EventBase { }
    public sealed class ClickEvent : EventBase { }
    public sealed class NavigationSubmitEvent : EventBase { }

    public class VisualElement
    {
        private readonly List<VisualElement> _children = new();
        private readonly HashSet<string> _classes = new();
        private readonly List<Action<EventBase>> _callbacks = new();

        public string name;
        public PickingMode pickingMode;
        public readonly Style style = new();
        public VisualElement parent { get; private set; }

        public void Add(VisualElement child) => Insert(_children.Count, child);

        public void Insert(int index, VisualElement child)
        {
            child.RemoveFromHierarchy();
            _children.Insert(index, child);
            child.parent = this;
        }

        public int IndexOf(VisualElement child) => _children.IndexOf(child);
        public IEnumerable<VisualElement> Children() => _children;

        public void Clear()
        {
            foreach (var child in _children) child.parent = null;
            _children.Clear();
        }

        public void RemoveFromHierarchy()
        {
            parent?._children.Remove(this);
            parent = null;
        }

        public void AddToClassList(string className) => _classes.Add(className);
        public void RemoveFromClassList(string className) => _classes.Remove(className);
        public bool ClassListContains(string className) => _classes.Contains(className);

        public void RegisterCallback<T>(Action<T> callback) where T : EventBase => _callbacks.Add(e => { if (e is T typed) callback(typed); });

        /// <summary>Runs this element's callbacks for the event; the host's way to click or submit.</summary>
        public void SendEvent(EventBase e)
        {
            // Only this element's own callbacks run: unlike UI Toolkit, the event does not trickle
            // down from or bubble up through its ancestors, so a click must be sent to the very
            // element that registered for it.
            foreach (var callback in _callbacks.ToArray()) callback(e);
        }

        /// <summary>This element and every descendant of type T, depth first.</summary>
        public UQueryBuilder<T> Query<T>() where T : VisualElement => new UQueryBuilder<T>(this);

        public T Q<T>(string name) where T : VisualElement => Query<T>().ToList().Find(e => e.name == name);

        public readonly struct UQueryBuilder<T> where T : VisualElement
        {
            private readonly VisualElement _root;
            public UQueryBuilder(VisualElement root) => _root = root;

            public List<T> ToList()
            {
                var found = new List<T>();
                Collect(_root, found);
                return found;
            }

            private static void Collect(VisualElement element, List<T> found)
            {
                if (element is T match) found.Add(match);
                foreach (var child in element._children) Collect(child, found);
            }
        }
    }

    public class TextElement : VisualElement
    {
        public string text;
    }

    public class Label : TextElement
    {
        public Label(string text = "") => this.text = text;
    }

    public class Button : TextElement
    {
        /// <summary>A click on the button runs the given action.</summary>
        public Button(Action clickEvent)
        {
            AddToClassList("unity-button");
            RegisterCallback<ClickEvent>(_ => clickEvent?.Invoke());
        }
    }

    public class UIDocument : MonoBehaviour
    {
        public VisualElement rootVisualElement { get; } = new VisualElement();
    }

    /// <summary>A template that clones one element per listed name into its target.</summary>
    public class VisualTreeAsset : Object
    {
        private readonly string[] _elementNames;
        public VisualTreeAsset(params string[] elementNames) => _elementNames = elementNames;

        public void CloneTree(VisualElement target)
        {
            // Adds one empty element per name and nothing more, whereas a real VisualTreeAsset
            // clones the typed, styled tree of its UXML.
            foreach (var elementName in _elementNames) target.Add(new VisualElement { name = elementName });
        }
    }
}
