// Stand-in for the Unity engine's object model: a registry of live objects, GameObjects with components,
// the Transform hierarchy, Time, and the frame loop that calls Update() as the engine does. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.InputSystem;

namespace UnityEngine;

public enum HideFlags { None = 0, HideAndDontSave = 61 }

public class Object : Il2CppObjectBase
{
    internal static readonly List<Object> live = new();
    internal bool destroyed;

    string ownName = "";
    // A component's name is its GameObject's.
    public string name { get => this is Component c && c.go is { } g ? g.name : ownName; set => ownName = value; }
    public HideFlags hideFlags { get; set; }

    public Object() => live.Add(this);
    public Object(IntPtr pointer) : this() { }

    // A destroyed object compares equal to null, as in Unity.
    static bool Gone(Object o) => o is null || o.destroyed;
    public static bool operator ==(Object a, Object b) => Gone(a) || Gone(b) ? Gone(a) && Gone(b) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);

    static bool InScene(Object o) => o is GameObject g ? g.activeInHierarchy : o is not Component c || c.gameObject.activeInHierarchy;

    public static T FindObjectOfType<T>() where T : Object => live.OfType<T>().FirstOrDefault(InScene);
    public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object => new(live.OfType<T>().Where(InScene).ToArray());

    /// <summary>
    /// Destruction happens at once here: OnDestroy runs, the object leaves the hierarchy and it
    /// compares equal to null straight away. Unity instead defers destruction until after the
    /// current frame's Update loop.
    /// </summary>
    public static void Destroy(Object o)
    {
        if (o == null) return;
        if (o is GameObject g)
        {
            foreach (var child in g.transform.children.ToArray()) Destroy(child.gameObject);
            g.transform.parentT?.children.Remove(g.transform);
            foreach (var c in g.components.ToArray()) Kill(c);
            Kill(g);
        }
        else if (o is Component c and not Transform) { c.gameObject.components.Remove(c); Kill(c); }
        else if (o is not Component) Kill(o);
    }

    static void Kill(Object o)
    {
        if (o is MonoBehaviour b) Engine.Call(b, "OnDestroy");
        o.destroyed = true;
        live.Remove(o);
    }

    // A deep copy of the object's GameObject and everything under it; references inside the copy point into the copy.
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
    {
        var source = original is Component oc ? oc.gameObject : (GameObject)(Object)original;
        var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
        void Copy(GameObject g)
        {
            map[g] = g.Shallow();
            foreach (var c in g.components) map[c] = c.Shallow();
            foreach (var child in g.transform.children) Copy(child.gameObject);
        }
        Copy(source);
        foreach (var o in map.Values) o.Remap(map);
        // Unlike Unity, this stub sends no Awake to the MonoBehaviours in the copy.
        var root = (GameObject)map[source];
        root.name = source.name + "(Clone)";
        root.transform.parentT = null;
        root.transform.SetPositionAndRotation(position, rotation);
        return (T)map[original];
    }

    Object Shallow()
    {
        var o = (Object)MemberwiseClone();
        o.NewPointer();
        live.Add(o);
        return o;
    }

    void Remap(Dictionary<Object, Object> map)
    {
        for (var t = GetType(); t != typeof(Il2CppObjectBase); t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var v = f.GetValue(this);
                if (v is Object o && map.TryGetValue(o, out var copy)) f.SetValue(this, copy);
                else if (v is IList list && f.FieldType.IsGenericType && typeof(Object).IsAssignableFrom(f.FieldType.GetGenericArguments()[0]))
                {
                    var fresh = (IList)Activator.CreateInstance(f.FieldType);
                    foreach (Object item in list) fresh.Add(item != null && map.TryGetValue(item, out var c) ? c : item);
                    f.SetValue(this, fresh);
                }
            }
    }
}

public sealed class GameObject : Object
{
    internal List<Component> components = new();
    bool activeSelf = true;

    public int layer { get; set; }
    public Transform transform { get; private set; }

    public GameObject(string name)
    {
        this.name = name;
        transform = Attach(new Transform());
    }

    public bool activeInHierarchy => activeSelf && (transform.parentT == null || transform.parentT.gameObject.activeInHierarchy);
    /// <summary>
    /// Only the flag changes. Unlike Unity, this stub sends no OnEnable or OnDisable.
    /// </summary>
    public void SetActive(bool value) => activeSelf = value;

    T Attach<T>(T c) where T : Component
    {
        c.go = this;
        components.Add(c);
        return c;
    }

    // Like the engine, Awake runs as the component is added.
    public T AddComponent<T>() where T : Component
    {
        var c = Attach((T)(typeof(T).GetConstructor(Type.EmptyTypes) != null
            ? Activator.CreateInstance(typeof(T))
            : Activator.CreateInstance(typeof(T), IntPtr.Zero)));
        // Unity also sends OnEnable here and Start before the component's first Update. This stub
        // sends neither of these anywhere: Awake, Update and OnDestroy are its only messages.
        if (c is MonoBehaviour b) Engine.Call(b, "Awake");
        return c;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

    internal IEnumerable<Component> Below(bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) yield break;
        foreach (var c in components) yield return c;
        foreach (var child in transform.children)
            foreach (var c in child.gameObject.Below(includeInactive)) yield return c;
    }
}

public class Component : Object
{
    internal GameObject go;

    public Component() { }
    public Component(IntPtr pointer) : base(pointer) { }

    public GameObject gameObject => go;
    public Transform transform => go.transform;

    public T GetComponent<T>() => go.GetComponent<T>();
    public T GetComponentInChildren<T>() => go.Below(false).OfType<T>().FirstOrDefault();
    public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => new(go.Below(includeInactive).OfType<T>().ToArray());

    public T GetComponentInParent<T>()
    {
        for (var t = transform; t != null; t = t.parentT)
            if (t.gameObject.GetComponent<T>() is { } found) return found;
        return default;
    }
}

public class Behaviour : Component
{
    public Behaviour() { }
    public Behaviour(IntPtr pointer) : base(pointer) { }
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
    public MonoBehaviour() { }
    public MonoBehaviour(IntPtr pointer) : base(pointer) { }
}

public sealed class Transform : Component
{
    internal Transform parentT;
    internal List<Transform> children = new();

    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    public Transform parent => parentT;

    public Vector3 position
    {
        get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
        set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => parentT == null ? localRotation : parentT.rotation * localRotation;
        set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
    }

    public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
    public Vector3 forward => rotation * Vector3.forward;

    public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

    public Vector3 InverseTransformPoint(Vector3 p)
    {
        var l = Quaternion.Inverse(rotation) * (p - position);
        var s = lossyScale;
        static float Div(float a, float b) => b == 0f ? 0f : a / b;
        return new Vector3(Div(l.x, s.x), Div(l.y, s.y), Div(l.z, s.z));
    }

    public void SetParent(Transform p, bool worldPositionStays)
    {
        var (pos, rot, scale) = (position, rotation, lossyScale);
        parentT?.children.Remove(this);
        parentT = p;
        p?.children.Add(this);
        if (!worldPositionStays) return;
        position = pos;
        rotation = rot;
        var ps = p == null ? Vector3.one : p.lossyScale;
        localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
    }

    public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }
    public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
}

public static class Resources
{
    public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object => new(Object.live.OfType<T>().ToArray());
}

public static class Time
{
    public static float time { get; internal set; }
    /// <summary>
    /// This stub has no time scale, so unscaledTime advances exactly as time does. In Unity, time
    /// is scaled by Time.timeScale.
    /// </summary>
    public static float unscaledTime { get; internal set; }
    public static float deltaTime { get; internal set; }
    public static int frameCount { get; internal set; }
}

// Not Unity's: the stand-in's main loop, which the host program drives one frame at a time.
public static class Engine
{
    static readonly Dictionary<(Type, string), MethodInfo> messages = new();

    public static void Step(float deltaTime)
    {
        Time.deltaTime = deltaTime;
        Time.time += deltaTime;
        Time.unscaledTime += deltaTime;
        Time.frameCount++;
        Keyboard.current.StartFrame();
        foreach (var b in Object.live.OfType<MonoBehaviour>().ToArray())
            if (!b.destroyed && b.enabled && b.gameObject.activeInHierarchy) Call(b, "Update");
    }

    // Calls a message method such as Update or OnDestroy, private or not, as the engine does.
    internal static void Call(MonoBehaviour b, string message)
    {
        var type = b.GetType();
        if (!messages.TryGetValue((type, message), out var m))
        {
            for (var t = type; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
            messages[(type, message)] = m;
        }
        try { m?.Invoke(b, null); }
        catch (TargetInvocationException e) { Console.WriteLine($"{type.Name}.{message}: {e.InnerException}"); }
    }
}

public static class Random
{
    static readonly System.Random rng = new();
    /// <summary>
    /// NextDouble never returns 1, so value lies in [0, 1) and Range never reaches max. Unity's
    /// Random.value can return 1.
    /// </summary>
    public static float value => (float)rng.NextDouble();
    public static float Range(float min, float max) => min + value * (max - min);

    public static Vector2 insideUnitCircle
    {
        get
        {
            float a = value * Mathf.PI * 2f, r = Mathf.Sqrt(value);
            return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r);
        }
    }
}
