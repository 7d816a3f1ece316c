/*
 * Stand-in of the engine's objects: game objects with their components, the transform hierarchy
 * (local and world position and rotation, no scale), skinned meshes, textures and sprites, and the
 * frame loop. AddComponent runs Awake at once, and Engine.RunFrame gives every live component its
 * Update and then its LateUpdate, as the engine does. Nothing is rendered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine;

public class Object
{
    public virtual string name { get; set; } = "";
    /// <summary>False for null, so a missing object reads as false in a condition.</summary>
    public static implicit operator bool(Object o) => o is not null;
}

public sealed class GameObject : Object
{
    private readonly List<Component> _components = new List<Component>();
    public Transform transform { get; }
    public bool activeSelf { get; private set; } = true;

    /// <summary>With typeof(RectTransform) among the components, the transform is a RectTransform.</summary>
    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
        transform.gameObject = this;
        _components.Add(transform);
        foreach (Type type in components)
            if (type != typeof(RectTransform)) AddComponent(type);
    }

    public void SetActive(bool value) => activeSelf = value;
    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        var component = (Component)Activator.CreateInstance(type);
        component.gameObject = this;
        _components.Add(component);
        if (component is MonoBehaviour behaviour) Engine.Add(behaviour);
        return component;
    }

    public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
}

public class MonoBehaviour : Component { }

public class Transform : Component, IEnumerable
{
    private Transform _parent;
    private readonly List<Transform> _children = new List<Transform>();
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Transform parent => _parent;

    public Vector3 position
    {
        get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
        set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => _parent == null ? localRotation : _parent.rotation * localRotation;
        set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }

    public Vector3 right => rotation * new Vector3(1f, 0f, 0f);
    public Matrix4x4 worldToLocalMatrix => Matrix4x4.WorldToLocal(position, rotation);
    public Vector3 TransformPoint(Vector3 point) => position + rotation * point;
    public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
    public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);

    /// <summary>The direct child of that name, or null.</summary>
    public Transform Find(string childName) => _children.FirstOrDefault(c => c.name == childName);
    public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

    public void SetParent(Transform parent, bool worldPositionStays)
    {
        Vector3 pos = position;
        Quaternion rot = rotation;
        _parent?._children.Remove(this);
        _parent = parent;
        parent?._children.Add(this);
        if (!worldPositionStays) return;
        position = pos;
        rotation = rot;
    }

    public void SetAsLastSibling()
    {
        if (_parent == null) return;
        _parent._children.Remove(this);
        _parent._children.Add(this);
    }
}

/// <summary>A UI transform; rect is sizeDelta around the pivot (no anchor layout).</summary>
public class RectTransform : Transform
{
    public Vector2 anchorMin, anchorMax, pivot = new Vector2(0.5f, 0.5f), sizeDelta, anchoredPosition;
    public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);
}

public class SkinnedMeshRenderer : Component
{
    public Transform[] bones;
    public Mesh sharedMesh;
}

public class Mesh : Object
{
    /// <summary>One per bone: the bone's world-to-local matrix in the rest pose.</summary>
    public Matrix4x4[] bindposes;
}

public enum TextureFormat { RGBA32 }
public enum FilterMode { Point, Bilinear }
public enum TextAnchor { UpperLeft, UpperCenter }
public enum HorizontalWrapMode { Wrap, Overflow }
public class Font : Object { }

public class Texture2D : Object
{
    public int width, height;
    public FilterMode filterMode;
    public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
}

public static class ImageConversion
{
    /// <summary>Takes the PNG's own width and height from its header; the pixels are not kept.</summary>
    public static bool LoadImage(this Texture2D tex, byte[] data)
    {
        if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
        tex.width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
        tex.height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
        return true;
    }
}

public class Sprite : Object
{
    public Texture2D texture;
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
}

public static class Time
{
    public static float deltaTime { get; internal set; }
}

/// <summary>
/// The engine's frame loop, which the host drives: each frame sets Time.deltaTime, calls Update on
/// every live component of an active object, then LateUpdate, then lets go of the keys pressed in it.
/// </summary>
public static class Engine
{
    private static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();

    internal static void Add(MonoBehaviour behaviour)
    {
        Live.Add(behaviour);
        Send(behaviour, "Awake");
    }

    public static void RunFrame(float deltaTime)
    {
        Time.deltaTime = deltaTime;
        MonoBehaviour[] live = Live.Where(b => b.gameObject.activeSelf).ToArray();
        foreach (MonoBehaviour b in live) Send(b, "Update");
        foreach (MonoBehaviour b in live) Send(b, "LateUpdate");
        Keyboard.current.EndFrame();
    }

    /// <summary>Drops every object of the last scene, so that a new one starts empty.</summary>
    public static void NewScene() => Live.Clear();

    /// <summary>Calls the component's own method of that name, public or not, as the engine does.</summary>
    private static void Send(MonoBehaviour b, string message)
    {
        MethodInfo method = b.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        method?.Invoke(b, null);
    }
}
