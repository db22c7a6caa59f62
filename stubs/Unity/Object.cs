// Stand-in for UnityEngine (core): Object, the base of everything the engine owns. A destroyed
// object compares equal to null, as in Unity; Destroy here is immediate, not deferred to the end
// of the frame.
using System;
using System.Runtime.CompilerServices;

namespace UnityEngine;

public class Object
{
    private static int _nextId;

    private readonly int _id = ++_nextId;
    private string _name = "";
    internal bool Destroying;
    internal bool Destroyed;

    public string name
    {
        get => GetName();
        set => SetName(value);
    }

    // A component's name is its GameObject's.
    internal virtual string GetName() => _name;
    internal virtual void SetName(string value) => _name = value;

    public int GetInstanceID() => _id;

    public static bool operator ==(Object a, Object b)
    {
        bool aNull = IsNull(a), bNull = IsNull(b);
        return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);

    public static implicit operator bool(Object obj) => !IsNull(obj);

    public override bool Equals(object other) => ReferenceEquals(this, other);

    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

    private static bool IsNull(Object obj) => obj is null || obj.Destroyed;

    // A GameObject takes its components (OnDestroy first) and then its children with it.
    public static void Destroy(Object obj)
    {
        if (obj == null || obj.Destroying)
            return;
        if (obj is GameObject go)
            DestroyGameObject(go);
        else if (obj is Component component)
            DestroyComponent(component);
        else
            obj.Destroyed = true;
    }

    private static void DestroyGameObject(GameObject go)
    {
        if (go.Destroying)
            return;
        go.Destroying = true;
        Transform transform = go.transform;
        foreach (Component c in go.Components.ToArray())
            if (!ReferenceEquals(c, transform))
                DestroyComponentCore(c);
        foreach (Transform child in transform)   // the enumerator walks a copy
            DestroyGameObject(child.gameObject);
        transform.SetParent(null);
        GameObject.Live.Remove(go);
        go.Components.Clear();
        transform.Destroyed = true;
        go.Destroyed = true;
    }

    private static void DestroyComponent(Component c)
    {
        if (c is Transform)
        {
            Debug.LogError("Destroying a Transform is not allowed; destroy its GameObject instead.");
            return;
        }
        DestroyComponentCore(c);
        c.gameObject?.Components.Remove(c);
    }

    private static void DestroyComponentCore(Component c)
    {
        if (c.Destroying)
            return;
        c.Destroying = true;
        if (c is MonoBehaviour mb)
            Messages.Invoke(mb, Messages.For(mb.GetType()).OnDestroy);
        c.Destroyed = true;
    }
}
