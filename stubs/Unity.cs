// Stand-in for the Unity engine, which can't run here: objects, components, positions and the math
// the plugin and the other stand-ins call. Adding a component wakes it (Awake); Instantiate copies
// an object with its components and wakes the copies; SendMessage calls a method by name.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    public string name;

    /// <summary>
    /// Objects are never destroyed here, so an object is true whenever it exists.
    /// </summary>
    public static implicit operator bool(Object o) => o is not null;

    /// <summary>
    /// Components are shallow copies, so a field that refers to another component of the original
    /// keeps pointing there until the copy's Awake reassigns it; Unity instead remaps such
    /// references to the clone's own components.
    /// </summary>
    public static GameObject Instantiate(GameObject original)
    {
        GameObject copy = new(original.name + "(Clone)");
        copy.transform.position = original.transform.position;
        foreach (Component component in original.components)
            if (component is not Transform) copy.Attach(component.Copy());
        copy.SendMessage("Awake");
        return copy;
    }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> components = new();

    public GameObject(string name)
    {
        this.name = name;
        transform = (Transform)Attach(new Transform());
    }

    public Transform transform { get; }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        Component component = Attach((Component)Activator.CreateInstance(type));
        Call(component, "Awake");
        return component;
    }

    public T GetComponent<T>()
    {
        foreach (Component component in components)
            if (component is T found) return found;
        return default;
    }

    public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) is not null;

    /// <summary>
    /// A method name that no component answers is skipped in silence here, unlike Unity, whose
    /// default SendMessage logs an error when nothing receives it.
    /// </summary>
    public void SendMessage(string methodName)
    {
        foreach (Component component in components.ToArray()) Call(component, methodName);
    }

    internal Component Attach(Component component)
    {
        component.gameObject = this;
        components.Add(component);
        return component;
    }

    private static void Call(Component component, string methodName)
        => component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(component, null);
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
    internal Component Copy() => (Component)MemberwiseClone();
}

public class MonoBehaviour : Component
{
}

public sealed class Transform : Component
{
    public Vector3 position;
}

public struct Vector3(float x, float y, float z)
{
    public float x = x, y = y, z = z;
    public readonly float sqrMagnitude => x * x + y * y + z * z;
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
}

public static class Mathf
{
    public static float Min(float a, float b) => a < b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Sqrt(float f) => MathF.Sqrt(f);
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static int FloorToInt(float f) => (int)MathF.Floor(f);
}
