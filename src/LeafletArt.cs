/*
 * Turns an embedded image into a texture and sprite, then rebuilds a mock object's largest visible
 * mesh into a thin box printed with that image. The constructor decodes the artwork once, and the
 * resulting texture backs both the UI Icon and every material that Apply creates. Apply picks a
 * renderer through FindRenderer and swaps in a mesh from MakeBooklet, sized to the old mesh's
 * bounds. It then gives the renderer a fresh white material showing the cover and hides every
 * other renderer under the model.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace CoolStuffMod;

/// <summary>Prints a per-leaflet booklet artwork onto a target mock object.</summary>
internal sealed class LeafletArt
{
    /// <summary>
    /// Indexed 0, 1, 2 like Bounds components, so a sorted component index can be turned back into
    /// its direction vector.
    /// </summary>
    static readonly Vector3[] Axes = { Vector3.right, Vector3.up, Vector3.forward };
    readonly Texture2D cover;

    internal LeafletArt(string artworkResource)
    {
        // The resource name must match the assembly's manifest name exactly; a missing resource
        // throws here instead of producing a blank texture.
        using var source = typeof(LeafletArt).Assembly.GetManifestResourceStream(artworkResource)
                          ?? throw new InvalidOperationException($"Missing embedded artwork {artworkResource}.");
        using var memory = new MemoryStream();
        source.CopyTo(memory);
        // The 2×2 size is only a placeholder that LoadImage resizes. Clamp wrapping keeps the edge
        // sample at u = 0.02 from wrapping to the opposite side.
        cover = new Texture2D(2, 2, TextureFormat.RGBA32, true)
        {
            name = artworkResource,
            wrapMode = TextureWrapMode.Clamp
        };
        // markNonReadable drops the CPU-side pixel copy after upload, so scripts cannot read
        // pixels from this texture afterwards.
        if (!cover.LoadImage(memory.ToArray(), markNonReadable: true))
            throw new InvalidOperationException($"Could not decode {artworkResource}.");
        // The sprite covers the whole image with a centred pivot at 100 pixels per unit.
        Icon = Sprite.Create(cover, new Rect(0, 0, cover.width, cover.height),
            new Vector2(.5f, .5f), 100f, 0, SpriteMeshType.FullRect);
        Icon.name = artworkResource;
    }

    /// <summary>The same artwork, exposed as a UI sprite.</summary>
    internal Sprite Icon { get; }

    /// <summary>The mock's visible mesh, or null when it has none.</summary>
    internal static MeshRenderer FindRenderer(GameObject model, MeshRenderer preferred = null)
    {
        // The preferred renderer wins only when it has a MeshFilter holding a mesh; Unity's bool
        // conversion also rejects a destroyed renderer.
        if (preferred && GetMesh(preferred)) return preferred;
        // Inactive children are searched too, but disabled renderers are skipped. The winner has
        // the largest local mesh bounds diagonal, and the result is null when none qualify.
        return model.GetComponentsInChildren<MeshRenderer>(true)
                    .Where(renderer => renderer.enabled && GetMesh(renderer))
                    .OrderByDescending(renderer => GetMesh(renderer).bounds.size.sqrMagnitude)
                    .FirstOrDefault();
    }

    /// <summary>Replace the mock's display mesh with the printed booklet and hide the model's other renderers.</summary>
    internal void Apply(GameObject model, MeshRenderer preferred = null)
    {
        var renderer = FindRenderer(model, preferred)
                       ?? throw new InvalidOperationException($"No display mesh found on {model.name}.");
        // FindRenderer only returns renderers with a MeshFilter, so filter is non-null. The new
        // mesh fits the old mesh's local bounds, and each call allocates another mesh.
        var filter = renderer.GetComponent<MeshFilter>();
        filter.sharedMesh = MakeBooklet(filter.sharedMesh.bounds);

        var shader = Shader.Find("Standard");
        // When the Standard shader cannot be found, a copy of the renderer's current material is
        // used, so its shader and other settings carry over.
        var material = shader ? new Material(shader) : new Material(renderer.sharedMaterial);
        material.name = "Skill leaflet print";
        material.mainTexture = cover;
        material.mainTextureScale = Vector2.one;
        material.mainTextureOffset = Vector2.zero;
        // Each HasProperty guard lets the same code work on shaders that name their tint or
        // surface properties differently.
        if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Color.white);
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.2f);
        // One material for the booklet's single submesh; any other materials the renderer had are
        // dropped.
        renderer.sharedMaterials = new[] { material };
        renderer.enabled = true;

        // forceRenderingOff hides the other renderers without disabling them, and the search
        // includes inactive children.
        foreach (var sibling in model.GetComponentsInChildren<Renderer>(true))
            if (sibling != renderer) sibling.forceRenderingOff = true;
    }

    /// <summary>
    /// Builds a 24-vertex, six-face box. The two cover faces span the middle and largest bound axes
    /// at the image's aspect ratio, and the smallest axis sets the depth.
    /// </summary>
    Mesh MakeBooklet(Bounds bounds)
    {
        // The thinnest mock dimension becomes the booklet thickness. The cover
        // receives the largest remaining face at the image's own aspect ratio.
        var axes = Enumerable.Range(0, 3).OrderBy(axis => bounds.size[axis]).ToArray();
        var thickness = bounds.extents[axes[2]];
        var height = bounds.extents[axes[1]];
        var aspect = (float)cover.width / cover.height;
        // Example: extents (0.05, 0.3, 0.4) with aspect 0.5 give thickness min(0.4, 0.6) = 0.4 and
        // height 0.2, so the cover is 0.4 × 0.8. With aspect 2 the result is 0.6 × 0.3.
        thickness = Mathf.Min(thickness, height / aspect);
        height = thickness * aspect;
        var horizontalAxis = Axes[axes[1]] * height;
        var verticalAxis = Axes[axes[2]] * thickness;
        // The cross product of two basis directions is ± the remaining axis. Its length is the
        // smallest extent but at least thickness/40, so a flat source mesh still yields some
        // depth.
        var faceNormal = Vector3.Cross(horizontalAxis.normalized, verticalAxis.normalized)
                         * Mathf.Max(bounds.extents[axes[0]], thickness / 40f);
        var center = bounds.center;

        var vertices = new List<Vector3>(24);
        var triangles = new List<int>(36);
        var uv = new List<Vector2>(24);

        // Each face is its own quad with two triangles, using half-extent vectors; its indices
        // start at the current vertex count so faces can be appended in any order.
        void Face(Vector3 faceCenter, Vector3 horizontal, Vector3 vertical, bool printCover)
        {
            var start = vertices.Count;
            vertices.Add(faceCenter - horizontal - vertical);
            vertices.Add(faceCenter + horizontal - vertical);
            vertices.Add(faceCenter + horizontal + vertical);
            vertices.Add(faceCenter - horizontal + vertical);
            triangles.AddRange(new[]
            {
                start, start + 1, start + 2,
                start, start + 2, start + 3
            });
            if (printCover)
            {
                // The vertices run (−h,−v), (+h,−v), (+h,+v), (−h,+v), so u runs 1 to 0 along the
                // horizontal vector and v runs 0 to 1 along the vertical one.
                uv.AddRange(new[]
                {
                    Vector2.right, Vector2.zero, Vector2.up, Vector2.one
                });
            }
            else
            {
                // A tiny sample from the artwork's clamped edge.
                uv.AddRange(Enumerable.Repeat(new Vector2(.02f, .5f), 4));
            }
        }

        // The two large faces carry the cover; the narrow sides use the edge sample.
        Face(center + faceNormal, horizontalAxis, verticalAxis, true);
        // Negating the horizontal vector reverses u relative to the front, so each cover shows the
        // print the same way round when seen from its own side.
        Face(center - faceNormal, -horizontalAxis, verticalAxis, true);
        // The side faces reuse the scaled normal as a half-extent, so they exactly close the gap
        // between the two covers.
        Face(center + horizontalAxis, -faceNormal, verticalAxis, false);
        Face(center - horizontalAxis,  faceNormal, verticalAxis, false);
        Face(center + verticalAxis,  horizontalAxis, -faceNormal, false);
        Face(center - verticalAxis,  horizontalAxis,  faceNormal, false);

        var mesh = new Mesh { name = "Skill leaflet booklet" };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.SetUVs(0, uv);
        // Because no vertices are shared between faces, the recalculated normals are flat per face
        // and the edges stay sharp.
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    static Mesh GetMesh(MeshRenderer renderer)
        => renderer.TryGetComponent(out MeshFilter filter) ? filter.sharedMesh : null;
}
