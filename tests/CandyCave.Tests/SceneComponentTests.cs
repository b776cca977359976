/*
 * Checks three scene components on objects built by hand: a parent that merges its children's
 * meshes, a ground pointer with animated segments, and a frame-rate counter. Child and Animated
 * build those objects. CombineChildren and FrameRate run after a bare Engine.Reset, while the
 * pointer runs in a started cave. Engine.Step and Game.Run advance frames so each component's
 * start-up and per-frame work happen before the checks.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

// Scene components CombineChildren, DestructablePointer and FrameRate.
public class SceneComponentTests
{
    /// <summary>
    /// Sets the child's world position, and adds a MeshFilter only when vertices are given, so a
    /// child without a mesh can also be built.
    /// </summary>
    static GameObject Child(GameObject parent, string name, Vector3 position, params Vector3[] vertices)
    {
        GameObject go = new GameObject(name);
        go.transform.parent = parent.transform;
        go.transform.position = position;
        if (vertices.Length > 0)
        {
            go.AddComponent<MeshFilter>().mesh = new Mesh { vertices = vertices };
        }
        return go;
    }

    static Animation Animated(GameObject go, float length, WrapMode mode)
    {
        Animation a = go.AddComponent<Animation>();
        a.clip = new AnimationClip { name = go.name, wrapMode = mode };
        // The curve stays at 0 from start to length, so the clip lasts length seconds without
        // moving anything.
        a.clip.SetCurve("", typeof(Transform), "localPosition.y", AnimationCurve.Linear(0, 0, length, 0));
        return a;
    }

    [Fact]
    public void CombineChildrenJoinsChildMeshesInWorldSpace()
    {
        Engine.Reset();
        GameObject parent = new GameObject("Rocks");
        parent.AddComponent<CombineChildren>();
        GameObject a = Child(parent, "A", new Vector3(1, 2, 3), Vector3.right, Vector3.up);
        a.transform.rotation = Quaternion.Euler(0, 90, 0);
        a.transform.localScale = new Vector3(2, 2, 2);
        Child(parent, "B", new Vector3(0, 0, -1), Vector3.zero);
        Child(parent, "NoMesh", Vector3.one);
        // One step lets CombineChildren do its work.
        Engine.Step(1 / 60f);

        MeshFilter[] filters = parent.GetComponents<MeshFilter>();
        Assert.Single(filters);
        // A's (1,0,0) is scaled to (2,0,0), turned 90° about Y to (0,0,-2), and moved by (1,2,3)
        // to (1,2,1). Its (0,1,0) becomes (0,2,0) and then (1,4,3). B's origin lands at (0,0,-1),
        // and NoMesh adds nothing.
        Vector3[] expected = { new Vector3(1, 2, 1), new Vector3(1, 4, 3), new Vector3(0, 0, -1) };
        Vector3[] got = filters[0].mesh.vertices;
        Assert.Equal(expected.Length, got.Length);
        for (int i = 0; i < got.Length; i++)
        {
            // The small tolerance absorbs float error from the rotation.
            Assert.True(Vector3.Distance(expected[i], got[i]) < 1e-4f, "vertex " + i + ": " + got[i]);
        }
    }

    [Fact]
    public void DestructablePointerSitsOnTheGroundColoursAndAnimatesItsSegments()
    {
        Game.StartCave();
        GameObject root = new GameObject("Pointer");
        // The pointer is built inactive and activated only after its segments and scaler are
        // assigned.
        root.SetActive(false);
        DestructablePointer pointer = root.AddComponent<DestructablePointer>();
        pointer.segments = new List<GameObject>();
        for (int i = 0; i < 3; i++)
        {
            GameObject s = Child(root, "Segment" + i, Vector3.zero, Vector3.zero, Vector3.up, Vector3.right);
            s.AddComponent<MeshRenderer>();
            Animated(s, 0.2f, WrapMode.Once);
            pointer.segments.Add(s);
        }
        pointer.scaler = Child(root, "Scaler", Vector3.zero);
        Animation scaler = Animated(pointer.scaler, 1, WrapMode.Loop);
        root.SetActive(true);

        pointer.Place(new Vector3(2, 3, 4));
        // Place keeps x and z, puts y at 0.05 whatever height it is given, and turns forward to
        // point up.
        Assert.True(Vector3.Distance(new Vector3(2, 0.05f, 4), root.transform.position) < 1e-4f);
        Assert.True(Vector3.Distance(Vector3.up, root.transform.forward) < 1e-4f);

        Engine.Step(1 / 60f);
        foreach (GameObject s in pointer.segments)
        {
            Color32[] colors = s.GetComponent<MeshFilter>().mesh.colors32;
            Assert.Equal(3, colors.Length);
            // Each of a segment's three vertices gets the same colour.
            Assert.All(colors, c => Assert.Equal((204, 84, 0, 255), (c.r, c.g, c.b, c.a)));
        }
        Assert.True(scaler.isPlaying);
        Assert.True(pointer.segments[0].animation.isPlaying);
        // The segments play one at a time, starting with the first.
        Assert.False(pointer.segments[1].animation.isPlaying);
        // 0.35 s is past the first segment's 0.2 s clip, so the second has taken over.
        Game.Run(0.35f);
        Assert.False(pointer.segments[0].animation.isPlaying);
        Assert.True(pointer.segments[1].animation.isPlaying);

        pointer.Hide();
        Assert.All(pointer.segments, s => Assert.False(s.renderer.enabled));
        Assert.False(scaler.isPlaying);
        Game.Run(0.5f);
        // After Hide, no segment starts again while time passes.
        Assert.All(pointer.segments, s => Assert.False(s.animation.isPlaying));

        pointer.Show();
        Assert.All(pointer.segments, s => Assert.True(s.renderer.enabled));
        Assert.True(scaler.isPlaying);
        // Show starts the sequence again from the first segment.
        Assert.True(pointer.segments[0].animation.isPlaying);
    }

    [Fact]
    public void FrameRateCountsFramesPerSecondOfGameTime()
    {
        Engine.Reset();
        // The counter is made with new and updated by hand, not added to a scene object.
        FrameRate rate = new FrameRate();
        rate.Update();
        // Before any time has passed there is no rate yet, shown as -1.
        Assert.Equal(-1, rate.GetRate());
        for (int i = 0; i < 10; i++)
        {
            Engine.Step(0.05f);
        }
        rate.Update();
        // Ten frames over 10 × 0.05 = 0.5 s of game time give 20, checked to two decimals.
        Assert.Equal(20, rate.GetRate(), 2);
    }
}
