// Stand-in for UnityEngine (core): Transform and RectTransform. Only the parent/child tree and the
// 2D rect layout of uGUI are modelled; there is no world position, rotation or scale. A GameObject
// holding a Canvas is the whole screen; a rect with no canvas above it is laid out in a zero-size
// parent at the origin.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component, IEnumerable
{
    private Transform _parent;
    private readonly List<Transform> _children = new List<Transform>();

    internal Transform()
    {
    }

    internal Transform ParentRef => _parent;

    public Transform parent
    {
        get => _parent;
        set => SetParent(value);
    }

    // worldPositionStays changes nothing here: world positions are not modelled.
    public void SetParent(Transform parent, bool worldPositionStays = true)
    {
        if (ReferenceEquals(parent, _parent))
            return;
        for (Transform p = parent; p is not null; p = p._parent)
            if (ReferenceEquals(p, this))
                throw new InvalidOperationException("SetParent would make " + name + " its own ancestor.");
        _parent?._children.Remove(this);
        _parent = parent;
        parent?._children.Add(this);
    }

    // Enumerates a copy, so children can be reparented or destroyed along the way.
    public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();
}

public class RectTransform : Transform
{
    internal RectTransform()
    {
    }

    public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
    public Vector2 anchoredPosition { get; set; }
    public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

    // Lower-left corner relative to the lower-left anchor; setting it keeps offsetMax where it is.
    public Vector2 offsetMin
    {
        get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
        set
        {
            Vector2 max = offsetMax;
            sizeDelta = max - value;
            anchoredPosition = value + Vector2.Scale(sizeDelta, pivot);
        }
    }

    // Upper-right corner relative to the upper-right anchor; setting it keeps offsetMin where it is.
    public Vector2 offsetMax
    {
        get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
        set
        {
            Vector2 min = offsetMin;
            sizeDelta = value - min;
            anchoredPosition = min + Vector2.Scale(sizeDelta, pivot);
        }
    }

    // In local space: the pivot is the origin.
    public Rect rect
    {
        get
        {
            Rect r = CanvasRect(out _);
            return new Rect(-pivot.x * r.width, -pivot.y * r.height, r.width, r.height);
        }
    }

    // Screen space, origin bottom-left: [0] bottom-left, [1] top-left, [2] top-right, [3] bottom-right.
    public void GetWorldCorners(Vector3[] fourCorners)
    {
        if (fourCorners == null || fourCorners.Length < 4)
            throw new ArgumentException("GetWorldCorners needs an array of at least four elements.");
        Rect r = CanvasRect(out float scale);
        float x0 = r.xMin * scale, x1 = r.xMax * scale, y0 = r.yMin * scale, y1 = r.yMax * scale;
        fourCorners[0] = new Vector3(x0, y0, 0f);
        fourCorners[1] = new Vector3(x0, y1, 0f);
        fourCorners[2] = new Vector3(x1, y1, 0f);
        fourCorners[3] = new Vector3(x1, y0, 0f);
    }

    // The rect in canvas units from the screen's bottom-left corner, and the scale factor of the
    // canvas it sits in (1 without one).
    internal Rect CanvasRect(out float scale)
    {
        Canvas canvas = gameObject is null ? null : gameObject.GetComponent<Canvas>();
        if (canvas is not null)
        {
            scale = canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
            return new Rect(0f, 0f, Screen.width / scale, Screen.height / scale);
        }
        Rect p = new Rect(0f, 0f, 0f, 0f);
        scale = 1f;
        if (ParentRef is RectTransform parentRect)
            p = parentRect.CanvasRect(out scale);
        Vector2 min = offsetMin, max = offsetMax;
        float xMin = p.x + anchorMin.x * p.width + min.x;
        float yMin = p.y + anchorMin.y * p.height + min.y;
        float xMax = p.x + anchorMax.x * p.width + max.x;
        float yMax = p.y + anchorMax.y * p.height + max.y;
        return new Rect(xMin, yMin, xMax - xMin, yMax - yMin);
    }
}
