// Stand-in for UnityEngine (core): GameObject. Every GameObject carries a RectTransform, so
// `(RectTransform)go.transform` works for any object, canvas roots included.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public class GameObject : Object
{
    // Every GameObject not yet destroyed, in creation order.
    internal static readonly List<GameObject> Live = new List<GameObject>();

    internal readonly List<Component> Components = new List<Component>();
    private readonly RectTransform _transform;
    private bool _activeSelf = true;

    /// <summary>
    /// Stand-in property, not Unity's: marks a prefab asset. A prefab is in no scene
    /// (scene.IsValid() is false) and its behaviours get no Update; this holds for its children too.
    /// </summary>
    public bool IsPrefab { get; set; }

    public GameObject() : this("New Game Object")
    {
    }

    public GameObject(string name)
    {
        this.name = name;
        _transform = new RectTransform();
        Attach(_transform);
        Live.Add(this);
    }

    public GameObject(string name, params Type[] components) : this(name)
    {
        foreach (Type type in components)
            if (!typeof(Transform).IsAssignableFrom(type))
                AddComponent(type);
    }

    public Transform transform => _transform;

    public bool activeSelf => _activeSelf;

    public bool activeInHierarchy
    {
        get
        {
            if (Destroyed || !_activeSelf)
                return false;
            Transform parent = _transform.ParentRef;
            return parent is null || parent.gameObject.activeInHierarchy;
        }
    }

    public Scene scene => new Scene(!Destroyed && !InPrefab);

    internal bool InPrefab
    {
        get
        {
            if (IsPrefab)
                return true;
            Transform parent = _transform.ParentRef;
            return parent is not null && parent.gameObject.InPrefab;
        }
    }

    /// <summary>
    /// Only the flag changes in this stub; Unity also calls OnEnable or OnDisable on the object's
    /// behaviours when SetActive turns it on or off.
    /// </summary>
    public void SetActive(bool value) => _activeSelf = value;

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    // Creates the component and runs its Awake at once.
    public Component AddComponent(Type componentType)
    {
        if (componentType == null || componentType.IsAbstract || !typeof(Component).IsAssignableFrom(componentType))
            throw new ArgumentException("AddComponent needs a concrete Component type, got " + componentType);
        if (typeof(Transform).IsAssignableFrom(componentType))
            return _transform;
        var component = (Component)Activator.CreateInstance(componentType, nonPublic: true);
        Attach(component);
        // Awake runs at once here even on an inactive object, unlike Unity, which waits to run
        // Awake until the object first becomes active.
        if (component is MonoBehaviour mb)
            Messages.Invoke(mb, Messages.For(componentType).Awake);
        return component;
    }

    private void Attach(Component component)
    {
        component.Owner = this;
        Components.Add(component);
    }

    public T GetComponent<T>() => GetComponent(typeof(T)) is T found ? found : default;

    public Component GetComponent(Type type)
    {
        foreach (Component c in Components)
            if (!c.Destroyed && type.IsInstanceOfType(c))
                return c;
        return null;
    }

    // This object first, then its descendants depth first.
    public T GetComponentInChildren<T>(bool includeInactive = false)
    {
        if (!includeInactive && !activeInHierarchy)
            return default;
        return FindInChildren(typeof(T), includeInactive) is T found ? found : default;
    }

    private Component FindInChildren(Type type, bool includeInactive)
    {
        Component own = GetComponent(type);
        if (own is not null)
            return own;
        foreach (Transform child in _transform)
        {
            GameObject go = child.gameObject;
            if (!includeInactive && !go._activeSelf)
                continue;
            Component found = go.FindInChildren(type, includeInactive);
            if (found is not null)
                return found;
        }
        return null;
    }

    public T[] GetComponents<T>()
    {
        var list = new List<T>();
        foreach (Component c in Components)
            if (!c.Destroyed && c is T t)
                list.Add(t);
        return list.ToArray();
    }
}
