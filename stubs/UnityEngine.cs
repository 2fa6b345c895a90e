// Stand-in for the Unity engine: objects, components and their hierarchy, engine messages, time,
// keys and the math types the plug-in uses. Engine.Step runs one frame.
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using UnityEngine.UI;

namespace UnityEngine;

public enum FindObjectsSortMode { None }

public enum KeyCode
{
    None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt
}

public class Object
{
    /// <summary>Components not yet destroyed, in the order they were made.</summary>
    internal static readonly List<Component> Live = new();
    private bool destroyed;

    public static implicit operator bool([NotNullWhen(true)] Object? value) => value is not null && !value.destroyed;

    /// <summary>
    /// Destroys at once: a game object takes its children and components with it; each
    /// destroyed behaviour gets OnDestroy.
    /// </summary>
    public static void Destroy(Object? value)
    {
        if (!value) return;
        if (value is GameObject gameObject)
        {
            foreach (Transform child in gameObject.transform.children.ToArray()) Destroy(child.gameObject);
            gameObject.transform.SetParent(null, false);
            foreach (Component component in gameObject.components.ToArray()) Destroy(component);
        }
        else if (value is Component component)
        {
            Send(component, "OnDestroy");
            component.gameObject.components.Remove(component);
            Live.Remove(component);
        }
        value!.destroyed = true;
    }

    /// <summary>Live objects of the type on active game objects.</summary>
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
        Live.OfType<T>().Where(found => (found as Component)!.gameObject.activeInHierarchy).ToArray();

    /// <summary>Calls an engine message such as Awake on a component, public or not.</summary>
    internal static void Send(Component component, string message) =>
        component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            Type.EmptyTypes)?.Invoke(component, null);
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();
    public string name;

    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        transform = (Transform)AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
        foreach (Type type in components)
            if (type != typeof(RectTransform)) AddComponent(type);
    }

    public Transform transform { get; }
    public bool activeSelf { get; private set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value) => activeSelf = value;

    /// <summary>Adds a component and sends it Awake.</summary>
    public Component AddComponent(Type type)
    {
        Component component = (Component)Activator.CreateInstance(type, true)!;
        component.gameObject = this;
        components.Add(component);
        Live.Add(component);
        Send(component, "Awake");
        return component;
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault()!;
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;
    public Transform transform => gameObject.transform;

    public T GetComponent<T>() => gameObject.GetComponent<T>();
}

public class MonoBehaviour : Component
{
}

public class Transform : Component
{
    internal readonly List<Transform> children = new();
    public Vector3 position;
    public Quaternion localRotation;

    public Transform? parent { get; private set; }

    public void SetParent(Transform? parent, bool worldPositionStays)
    {
        this.parent?.children.Remove(this);
        this.parent = parent;
        parent?.children.Add(this);
    }

    public Transform? Find(string name) => children.Find(child => child.gameObject.name == name);
}

public sealed class RectTransform : Transform
{
    public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta, offsetMin, offsetMax;
}

public static class Time
{
    public static float unscaledTime { get; private set; }

    internal static void Advance(float seconds) => unscaledTime += seconds;
}

public static class Input
{
    /// <summary>Keys pressed in the current frame; emptied when the frame ends.</summary>
    public static readonly HashSet<KeyCode> keysDown = new();
}

/// <summary>The engine's frame loop.</summary>
public static class Engine
{
    /// <summary>
    /// One frame: time moves on, active behaviours get Update then LateUpdate, the canvas builds
    /// the meshes of active graphics, and the frame's key presses end.
    /// </summary>
    public static void Step(float seconds)
    {
        Time.Advance(seconds);
        foreach (string message in new[] { "Update", "LateUpdate" })
            foreach (MonoBehaviour behaviour in Object.Live.OfType<MonoBehaviour>().ToArray())
                if (behaviour && behaviour.gameObject.activeInHierarchy) Object.Send(behaviour, message);
        foreach (Graphic graphic in Object.FindObjectsByType<Graphic>(FindObjectsSortMode.None)) graphic.Rebuild();
        Input.keysDown.Clear();
    }
}

public class Sprite : Object
{
}

public class Material : Object
{
}

public struct Vector2
{
    public float x, y;

    public Vector2(float x, float y)
    {
        this.x = x;
        this.y = y;
    }

    public static Vector2 zero => new(0f, 0f);
    public static Vector2 one => new(1f, 1f);

    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
    public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
}

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public float sqrMagnitude => x * x + y * y + z * z;

    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
}

public struct Quaternion
{
    public float x, y, z, w;

    /// <summary>Rotation by the angles in degrees, about z, then x, then y.</summary>
    public static Quaternion Euler(float x, float y, float z)
    {
        double half = Math.PI / 360.0;
        double cx = Math.Cos(x * half), sx = Math.Sin(x * half), cy = Math.Cos(y * half), sy = Math.Sin(y * half);
        double cz = Math.Cos(z * half), sz = Math.Sin(z * half);
        return new Quaternion
        {
            x = (float)(sx * cy * cz + cx * sy * sz),
            y = (float)(cx * sy * cz - sx * cy * sz),
            z = (float)(cx * cy * sz - sx * sy * cz),
            w = (float)(cx * cy * cz + sx * sy * sz)
        };
    }
}

public struct Color
{
    public float r, g, b, a;

    public Color(float r, float g, float b, float a = 1f)
    {
        this.r = r;
        this.g = g;
        this.b = b;
        this.a = a;
    }
}

public struct Color32
{
    public byte r, g, b, a;

    public Color32(byte r, byte g, byte b, byte a)
    {
        this.r = r;
        this.g = g;
        this.b = b;
        this.a = a;
    }
}
