// Stand-in for UnityEngine (core): Component, Behaviour and MonoBehaviour. The messages
// (Awake, Start, FixedUpdate, Update, OnDestroy) are found by reflection, public or not, declared
// on the type or a base type, and sent by GameObject.AddComponent, Object.Destroy and HostLoop.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public class Component : Object
{
    internal GameObject Owner;

    public GameObject gameObject => Owner;

    public Transform transform => Owner?.transform;

    internal override string GetName() => Owner is null ? base.GetName() : Owner.name;

    internal override void SetName(string value)
    {
        if (Owner is null)
            base.SetName(value);
        else
            Owner.name = value;
    }

    public T GetComponent<T>() => gameObject.GetComponent<T>();

    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

    public T[] GetComponents<T>() => gameObject.GetComponents<T>();
}

public class Behaviour : Component
{
    public bool enabled { get; set; } = true;

    public bool isActiveAndEnabled => enabled && !Destroyed && Owner is not null && Owner.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    internal bool Started;
}

// The message methods of one MonoBehaviour type, looked up once.
internal sealed class Messages
{
    private static readonly Dictionary<Type, Messages> Cache = new Dictionary<Type, Messages>();

    public MethodInfo Awake;
    public MethodInfo Start;
    public MethodInfo FixedUpdate;
    public MethodInfo Update;
    public MethodInfo OnDestroy;

    public static Messages For(Type type)
    {
        if (!Cache.TryGetValue(type, out Messages m))
        {
            m = new Messages
            {
                Awake = Find(type, "Awake"),
                Start = Find(type, "Start"),
                FixedUpdate = Find(type, "FixedUpdate"),
                Update = Find(type, "Update"),
                OnDestroy = Find(type, "OnDestroy"),
            };
            Cache[type] = m;
        }
        return m;
    }

    // The most derived parameterless method of that name wins.
    private static MethodInfo Find(Type type, string name)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
        {
            MethodInfo method = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
            if (method != null)
                return method;
        }
        return null;
    }

    // As in Unity, an exception from a message is logged and the caller goes on.
    public static void Invoke(MonoBehaviour target, MethodInfo method)
    {
        if (method == null)
            return;
        try
        {
            method.Invoke(target, null);
        }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            Debug.LogError(e.InnerException.GetType().Name + ": " + e.InnerException.Message);
        }
    }
}
