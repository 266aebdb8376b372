/*
 * Captures the visible, rendered meshes of a character into a gzip-compressed binary specimen
 * file, and rebuilds that file into an inactive GameObject. Collect walks the renderers chosen by
 * CaptureRenderers and converts each triangle submesh into a Part in the actor's local space.
 * Along the way it snapshots each material and its 2D textures through CaptureSurface and
 * ReadTexture, which share one texture cache and one pixel-byte budget. WriteParts must run after
 * collection: SaveCopy first stores each texture as a PNG named by its hash, because WriteSurface
 * and the part records embed those names. Load reads the current format and the older, poorer
 * legacy format, caches materials and textures, and merges parts that share a material into
 * combined meshes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Security.Cryptography;
using System.Diagnostics;
using UnityEngine;

namespace SolmeLin
{
    public static class ModelArchive
    {
        /// <summary>
        /// Format markers written as the first int of the decompressed stream. Load accepts both;
        /// only Magic files carry material snapshots, tangents, a second UV set and vertex colours.
        /// </summary>
        private const int Magic = 0x41464732;
        private const int LegacyMagic = 0x41464731;
        /// <summary>
        /// Limits total source vertices per capture in Collect and vertices per part in Load; Load
        /// allows the sum over all parts to reach eight times this.
        /// </summary>
        private const int VertexBudget = 2000000;
        /// <summary>
        /// Maximum part count, enforced both while collecting and when reading a file's header.
        /// </summary>
        private const int PartBudget = 2048;
        /// <summary>
        /// Longest edge, in pixels, of any texture copy; larger textures are scaled down
        /// proportionally in ReadTexture.
        /// </summary>
        private const int MaxTextureEdge = 2048;
        /// <summary>
        /// Total bytes of raw RGBA32 pixels (4 bytes per pixel) that one Collect run may hold
        /// across all texture copies; once it is spent, further textures are stored as null.
        /// </summary>
        private const int TextureByteBudget = 100663296;
        /// <summary>
        /// Material state as read from a live Material; Bytes holds its serialized form after the
        /// first WriteSurface, so a material shared by many parts is encoded once and written
        /// identically each time.
        /// </summary>
        private sealed class MaterialSnapshot
        {
            internal string Shader;
            internal string[] Keywords;
            internal int Queue;
            internal byte[] Bytes;
            internal readonly List<MaterialProperty> Properties = new List<MaterialProperty>();
        }
        /// <summary>
        /// One shader property; Kind 0 is a float in Value.x, 1 a colour, 2 a vector, 3 a 2D
        /// texture with scale, offset and wrap modes.
        /// </summary>
        private sealed class MaterialProperty
        {
            internal string Name;
            internal byte Kind;
            internal Vector4 Value;
            internal TextureCopy Texture;
            internal Vector2 Scale;
            internal Vector2 Offset;
            internal int WrapU;
            internal int WrapV;
        }
        /// <summary>
        /// Raw pixels of a downscaled texture; after SaveCopy, Filename is set and Pixels is
        /// released, and a set Filename marks the copy as already saved.
        /// </summary>
        private sealed class TextureCopy
        {
            internal byte[] Pixels;
            internal int Width;
            internal int Height;
            internal UnityEngine.Experimental.Rendering.GraphicsFormat Format;
            internal string Filename;
            internal bool Linear;
        }
        /// <summary>
        /// One triangle submesh. The vertex arrays are the same array objects for every submesh of
        /// a renderer, while Triangles is per submesh. Color, Emission and Texture feed the legacy
        /// fields of each record.
        /// </summary>
        private sealed class Part
        {
            internal Vector3[] Vertices;
            internal Vector3[] Normals;
            internal Vector2[] UV;
            internal Vector2[] UV2;
            internal Vector4[] Tangents;
            internal Color32[] Colors;
            internal int[] Triangles;
            internal Color Color;
            internal Color Emission;
            internal TextureCopy Texture;
            internal MaterialSnapshot Surface;
        }


        /// <summary>
        /// Keeps renderers that are enabled, on active objects and not shadows-only, and drops any
        /// renderer that appears only in LOD levels above 0. Example: a group with LOD0 {A} and
        /// LOD1 {A, B} hides B but keeps A.
        /// </summary>
        private static Renderer[] CaptureRenderers(Character actor)
        {
            HashSet<Renderer> hidden = new HashSet<Renderer>();
            foreach (LODGroup group in actor.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = group.GetLODs();
                // A group with a single level has nothing to hide.
                if (lods.Length < 2) continue;
                HashSet<Renderer> lodZero = new HashSet<Renderer>(lods[0].renderers);
                for (int lod = 1; lod < lods.Length; lod++)
                    foreach (Renderer renderer in lods[lod].renderers)
                        if (renderer && !lodZero.Contains(renderer)) hidden.Add(renderer);
            }
            List<Renderer> rendered = new List<Renderer>();
            foreach (Renderer renderer in actor.GetComponentsInChildren<Renderer>(false))
            {
                if (!renderer.enabled || renderer.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly || hidden.Contains(renderer)) continue;
                rendered.Add(renderer);
            }
            return rendered.ToArray();
        }

        /// <summary>
        /// Iterates the shader's declared properties and records colours, vectors, floats and
        /// ranges, plus 2D textures with their tiling and wrap modes. Texture copies are shared
        /// through the textures dictionary, and the byte counter passed by ref is the same budget
        /// Collect uses.
        /// </summary>
        private static MaterialSnapshot CaptureSurface(Material material, Dictionary<Texture, TextureCopy> textures, ref int bytes)
        {
            Shader shader = material.shader;
            MaterialSnapshot snapshot = new MaterialSnapshot { Shader = shader.name, Keywords = material.shaderKeywords, Queue = material.renderQueue };
            // At most 512 properties are captured, the same cap ReadSurface enforces on load.
            int count = Mathf.Min(512, shader.GetPropertyCount());
            for (int index = 0; index < count; index++)
            {
                string name = shader.GetPropertyName(index);
                UnityEngine.Rendering.ShaderPropertyType propertyType = shader.GetPropertyType(index);
                MaterialProperty property = new MaterialProperty { Name = name };
                switch (propertyType)
                {
                    case UnityEngine.Rendering.ShaderPropertyType.Color:
                        property.Kind = 1;
                        property.Value = material.GetColor(name);
                        break;
                    case UnityEngine.Rendering.ShaderPropertyType.Vector:
                        property.Kind = 2;
                        property.Value = material.GetVector(name);
                        break;
                    case UnityEngine.Rendering.ShaderPropertyType.Float:
                    case UnityEngine.Rendering.ShaderPropertyType.Range:
                        property.Kind = 0;
                        property.Value = new Vector4(material.GetFloat(name), 0f, 0f, 0f);
                        break;
                    case UnityEngine.Rendering.ShaderPropertyType.Texture:
                        // A continue inside this switch continues the for loop, so a non-2D
                        // texture property is never added.
                        if (shader.GetPropertyTextureDimension(index) != UnityEngine.Rendering.TextureDimension.Tex2D) continue;
                        property.Kind = 3;
                        property.Scale = material.GetTextureScale(name);
                        property.Offset = material.GetTextureOffset(name);
                        Texture texture = material.GetTexture(name);
                        // When the slot is empty or holds a non-2D texture, the property is still
                        // added with Kind 3 and a null Texture, which WriteSurface writes as an
                        // empty file name.
                        if (texture && texture.dimension == UnityEngine.Rendering.TextureDimension.Tex2D)
                        {
                            // A null result is cached as well, so a texture that did not fit the
                            // budget is not read again for later materials.
                            if (!textures.TryGetValue(texture, out TextureCopy copy))
                            {
                                copy = ReadTexture(texture, TextureByteBudget - bytes);
                                textures.Add(texture, copy);
                                if (copy != null) bytes += copy.Pixels.Length;
                            }
                            property.Texture = copy;
                            property.WrapU = (int)texture.wrapModeU;
                            property.WrapV = (int)texture.wrapModeV;
                        }
                        break;
                    default:
                        continue;
                }
                snapshot.Properties.Add(property);
            }
            return snapshot;
        }

        /// <summary>
        /// Encodes the pixels as PNG and names the file by the lowercase hex SHA-256 of those PNG
        /// bytes, which gives 64 hex characters plus ".png", the pattern both loaders require.
        /// Copies already saved or null are skipped.
        /// </summary>
        private static void SaveCopy(TextureCopy copy, string folder)
        {
            if (copy == null || copy.Filename != null) return;
            byte[] encoded = ImageConversion.EncodeArrayToPNG(copy.Pixels, copy.Format, (uint)copy.Width, (uint)copy.Height, 0u);
            using (SHA256 sha = SHA256.Create())
                copy.Filename = BitConverter.ToString(sha.ComputeHash(encoded)).Replace("-", "").ToLowerInvariant() + ".png";
            string texturePath = Path.Combine(folder, copy.Filename);
            // A file with the same name holds the same encoded bytes, so an existing one is reused
            // across captures instead of rewritten.
            if (!File.Exists(texturePath)) GuideStore.AtomicWrite(texturePath, encoded);
            // Dropping the pixels frees memory once the PNG is on disk; the Filename test above
            // keeps the copy from being encoded twice.
            copy.Pixels = null;
        }
        /// <summary>
        /// Writes the snapshot as a length-prefixed block and caches the serialized bytes on the
        /// first call. Texture file names are baked into that cache, so SaveCopy has to run before
        /// the first call.
        /// </summary>
        private static void WriteSurface(BinaryWriter writer, MaterialSnapshot surface)
        {
            if (surface.Bytes == null)
            {
                using (MemoryStream surfaceStream = new MemoryStream())
                {
                    // The stream is left open so its contents can still be read once the writer is
                    // disposed, which also flushes it.
                    using (BinaryWriter surfaceWriter = new BinaryWriter(surfaceStream, System.Text.Encoding.UTF8, true))
                    {
                        surfaceWriter.Write(surface.Shader);
                        surfaceWriter.Write(surface.Queue);
                        surfaceWriter.Write(surface.Keywords.Length);
                        foreach (string keyword in surface.Keywords) surfaceWriter.Write(keyword);
                        surfaceWriter.Write(surface.Properties.Count);
                        foreach (MaterialProperty property in surface.Properties)
                        {
                            surfaceWriter.Write(property.Name);
                            surfaceWriter.Write(property.Kind);
                            if (property.Kind == 3)
                            {
                                // An empty name fails the loader's file-name pattern, so the slot
                                // loads with no texture.
                                surfaceWriter.Write(property.Texture != null ? property.Texture.Filename : "");
                                surfaceWriter.Write(property.Texture != null && property.Texture.Linear);
                                surfaceWriter.Write(property.Scale.x); surfaceWriter.Write(property.Scale.y);
                                surfaceWriter.Write(property.Offset.x); surfaceWriter.Write(property.Offset.y);
                                surfaceWriter.Write(property.WrapU); surfaceWriter.Write(property.WrapV);
                            }
                            else { surfaceWriter.Write(property.Value.x); surfaceWriter.Write(property.Value.y); surfaceWriter.Write(property.Value.z); surfaceWriter.Write(property.Value.w); }
                        }
                    }
                    surface.Bytes = surfaceStream.ToArray();
                }
            }
            // ReadSurface rejects lengths outside 1 to 1048576 bytes.
            writer.Write(surface.Bytes.Length);
            writer.Write(surface.Bytes);
        }

        /// <summary>
        /// Reads one material block and hashes its bytes into a cache key, so identical snapshots
        /// map to one Material. When the saved shader is missing or unsupported, it falls back to
        /// Standard: keywords and queue are dropped, names pass through FallbackProperty, and each
        /// value is applied only where the material has that property.
        /// </summary>
        private static Material ReadSurface(BinaryReader reader, string folder, Dictionary<string, Texture2D> textures, Dictionary<string, Material> materials, List<UnityEngine.Object> owned)
        {
            int length = reader.ReadInt32();
            if (length < 1 || length > 1048576) throw new InvalidDataException("Invalid material snapshot size");
            byte[] bytes = reader.ReadBytes(length);
            // ReadBytes returns fewer bytes at end of stream instead of throwing, so a short read
            // is turned into an error here.
            if (bytes.Length != length) throw new EndOfStreamException();
            string key;
            // The key is uppercase hex with dashes and goes into material.name; Load's batching
            // depends on that "Archived material " prefix to group parts.
            using (SHA256 sha = SHA256.Create()) key = BitConverter.ToString(sha.ComputeHash(bytes));
            // The whole block has already been consumed, so returning the cached material leaves
            // the outer reader correctly positioned.
            if (materials.TryGetValue(key, out Material cachedMaterial)) return cachedMaterial;
            using (BinaryReader surfaceReader = new BinaryReader(new MemoryStream(bytes)))
            {
                string shaderName = surfaceReader.ReadString();
                if (shaderName.Length > 512) throw new InvalidDataException("Invalid material shader");
                Shader shader = Shader.Find(shaderName);
                bool compatible = shader && shader.isSupported;
                // The material is added to owned before further parsing, so the caller can still
                // destroy it if a later check throws.
                Material material = new Material(compatible ? shader : Shader.Find("Standard"));
                owned.Add(material); material.name = "Archived material " + key;
                int queue = surfaceReader.ReadInt32();
                int keywordCount = surfaceReader.ReadInt32();
                if (keywordCount < 0 || keywordCount > 256) throw new InvalidDataException("Invalid material keywords");
                string[] keywords = new string[keywordCount];
                for (int keyword = 0; keyword < keywordCount; keyword++) keywords[keyword] = surfaceReader.ReadString();
                // Keywords and render queue belong to the saved shader and are applied only when
                // that shader was found.
                if (compatible) { material.shaderKeywords = keywords; material.renderQueue = queue; }
                int propertyCount = surfaceReader.ReadInt32();
                if (propertyCount < 0 || propertyCount > 512) throw new InvalidDataException("Invalid material properties");
                for (int index = 0; index < propertyCount; index++)
                {
                    string name = surfaceReader.ReadString();
                    // Every field of a property is read whether or not it is applied, keeping the
                    // block reader aligned with the writer's layout.
                    byte kind = surfaceReader.ReadByte();
                    if (name.Length > 256) throw new InvalidDataException("Invalid material property");
                    string target = compatible ? name : FallbackProperty(name);
                    if (kind == 3)
                    {
                        string file = surfaceReader.ReadString();
                        bool linear = surfaceReader.ReadBoolean();
                        Vector2 scale = new Vector2(surfaceReader.ReadSingle(), surfaceReader.ReadSingle());
                        Vector2 offset = new Vector2(surfaceReader.ReadSingle(), surfaceReader.ReadSingle());
                        int wrapU = surfaceReader.ReadInt32(), wrapV = surfaceReader.ReadInt32();
                        if (material.HasProperty(target))
                        {
                            Texture2D texture = LoadSurfaceTexture(folder, file, linear, wrapU, wrapV, textures, owned);
                            material.SetTexture(target, texture);
                            material.SetTextureScale(target, scale);
                            material.SetTextureOffset(target, offset);
                            // Standard samples the normal map only with _NORMALMAP enabled, so a
                            // texture remapped onto _BumpMap needs it.
                            if (!compatible && texture && target == "_BumpMap") material.EnableKeyword("_NORMALMAP");
                        }
                    }
                    else
                    {
                        Vector4 value = new Vector4(surfaceReader.ReadSingle(), surfaceReader.ReadSingle(), surfaceReader.ReadSingle(), surfaceReader.ReadSingle());
                        // The four floats are already read, so skipping an unknown property leaves
                        // the stream aligned.
                        if (!material.HasProperty(target)) continue;
                        if (kind == 0) material.SetFloat(target, value.x);
                        else if (kind == 1) material.SetColor(target, value);
                        else if (kind == 2) material.SetVector(target, value);
                        else throw new InvalidDataException("Invalid material property kind");
                    }
                }
                // The material is cached only after a full parse; a throw before this point leaves
                // it out of the cache.
                materials.Add(key, material);
                return material;
            }
        }

        /// <summary>
        /// Accepts only 64-hex-digit PNG names, so paths cannot leave the folder and empty names
        /// return null. The cache key includes colour space and wrap modes, for example
        /// "&lt;hash&gt;.png/True/0/1", because one PNG may need separate textures with different
        /// settings.
        /// </summary>
        private static Texture2D LoadSurfaceTexture(string folder, string file, bool linear, int wrapU, int wrapV, Dictionary<string, Texture2D> textures, List<UnityEngine.Object> owned)
        {
            if (!Regex.IsMatch(file, "^[a-f0-9]{64}\\.png$")) return null;
            string textureKey = file + "/" + linear + "/" + wrapU + "/" + wrapV;
            if (textures.TryGetValue(textureKey, out Texture2D existing)) return existing;
            string path = Path.Combine(folder, file);
            // A missing file, or one of 33554432 bytes or more, leaves the slot empty instead of
            // failing the load.
            if (!File.Exists(path) || new FileInfo(path).Length >= 33554432L) return null;
            // The 2×2 size is a placeholder that LoadImage replaces; mipmaps are requested, and
            // the linear flag restores the colour space recorded at capture.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
            // Passing true to LoadImage marks the texture non-readable once uploaded; a failed
            // decode destroys the placeholder so nothing leaks.
            if (!texture.LoadImage(File.ReadAllBytes(path), true)) { UnityEngine.Object.Destroy(texture); return null; }
            texture.name = file;
            texture.filterMode = FilterMode.Trilinear; texture.anisoLevel = 4;
            // Values 0 to 3 are Unity's Repeat, Clamp, Mirror and MirrorOnce; anything else keeps
            // the default.
            if (wrapU >= 0 && wrapU <= 3) texture.wrapModeU = (TextureWrapMode)wrapU;
            if (wrapV >= 0 && wrapV <= 3) texture.wrapModeV = (TextureWrapMode)wrapV;
            owned.Add(texture); textures.Add(textureKey, texture);
            return texture;
        }
        /// <summary>
        /// Used only after a fallback to Standard, to map two names onto Standard's slots; other
        /// names pass through and apply only if Standard has them.
        /// </summary>
        private static string FallbackProperty(string name)
        {
            if (name == "_NormTex") return "_BumpMap";
            if (name == "_EmissionTex") return "_EmissionMap";
            return name;
        }

        /// <summary>
        /// Hashes a versioned prefix plus, for each rendered mesh renderer, its canonical renderer
        /// name, canonical mesh name, vertex count and submesh count. It reads shared meshes rather
        /// than baked ones, so a change of pose does not change the value, while changing the
        /// prefix changes every fingerprint.
        /// </summary>
        internal static string Fingerprint(Character actor)
        {
            StringBuilder value = new StringBuilder();
            value.Append("native-materials-lod-v3;");
            foreach (Renderer renderer in CaptureRenderers(actor))
            {
                // Uses the same renderer-type exclusions as Collect.
                if (!renderer.enabled || renderer is ParticleSystemRenderer || renderer is LineRenderer || renderer is TrailRenderer) continue;
                Mesh mesh = null;
                if (renderer is SkinnedMeshRenderer skinned) mesh = skinned.sharedMesh;
                else
                {
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    if (filter) mesh = filter.sharedMesh;
                }
                if (!mesh) continue;
                // Fields are separated by '|' and entries by ';' so that adjacent values cannot
                // run together.
                value.Append(GuideBook.Canonical(renderer.name)).Append('|').Append(GuideBook.Canonical(mesh.name)).Append('|').Append(mesh.vertexCount).Append('|').Append(mesh.subMeshCount).Append(';');
            }
            return GuideBook.Hash(value.ToString());
        }

        /// <summary>
        /// Runs the whole collection in one call on the calling thread, then writes; returns false
        /// and writes nothing when no part was collected.
        /// </summary>
        public static bool Capture(Character actor, string key, string folder)
        {
            List<Part> parts = new List<Part>();
            IEnumerator collector = Collect(actor, folder, parts);
            while (collector.MoveNext()) { }
            if (parts.Count == 0) return false;
            WriteParts(key, folder, parts);
            return true;
        }
        /// <summary>
        /// Coroutine form of Capture. Each frame it advances Collect until 3 ms have passed, then
        /// yields; Collect yields once per processed renderer, so that is the smallest step.
        /// WriteParts then runs on a thread-pool thread while the coroutine polls each frame.
        /// completed receives false if the actor was destroyed or nothing was collected; an error
        /// from the writer is rethrown and completed is not called.
        /// </summary>
        public static IEnumerator CaptureAsync(Character actor, string key, string folder, Action<bool> completed)
        {
            List<Part> parts = new List<Part>();
            IEnumerator collector = Collect(actor, folder, parts);
            Stopwatch frame = new Stopwatch();
            bool advanced = true;
            while (advanced)
            {
                frame.Restart();
                // The do-while advances at least one step per frame even when one renderer alone
                // takes longer than 3 ms.
                do advanced = collector.MoveNext();
                while (advanced && frame.ElapsedMilliseconds < 3);
                if (!advanced) break;
                yield return null;
            }
            // Unity's object truthiness reports a destroyed actor as false.
            if (!actor || parts.Count == 0) { completed(false); yield break; }
            WorkResult work = new WorkResult();
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    WriteParts(key, folder, parts);
                }
                catch (Exception error) { work.Error = error; }
                finally { work.Done = true; }
            });
            while (!work.Done) yield return null;
            // The error is rethrown here so it surfaces on the coroutine rather than being lost on
            // the worker thread.
            if (work.Error != null) throw work.Error;
            completed(true);
        }

        /// <summary>
        /// Done is volatile, so the coroutine's poll sees the worker's write, and Error is assigned
        /// before Done so it is visible once Done reads true.
        /// </summary>
        private sealed class WorkResult
        {
            internal volatile bool Done;
            internal Exception Error;
        }

        /// <summary>
        /// Iterator that fills parts and yields after each renderer it processes; renderers skipped
        /// by continue do not yield. The texture cache, material cache and byte budget are shared
        /// across all renderers so repeated materials and textures are captured once.
        /// </summary>
        private static IEnumerator Collect(Character actor, string folder, List<Part> parts)
        {
            Dictionary<Texture, TextureCopy> textures = new Dictionary<Texture, TextureCopy>();
            Dictionary<Material, MaterialSnapshot> surfaces = new Dictionary<Material, MaterialSnapshot>();
            int usedTextureBytes = 0;
            int totalVertices = 0;
            foreach (Renderer renderer in CaptureRenderers(actor))
            {
                // During async capture the actor may be destroyed between frames, which ends
                // collection early.
                if (!actor) yield break;
                // Renderers whose nearest Character parent is a different Character are left out.
                if (!renderer || !renderer.enabled || renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer || renderer.GetComponentInParent<Character>() != actor) continue;
                // Read per renderer because the actor may move between async steps.
                Matrix4x4 localSpace = actor.transform.worldToLocalMatrix;
                Mesh source = null;
                bool temporary = false;
                try
                {
                    // BakeMesh gives the current skinned pose; the mesh it fills is temporary and
                    // is destroyed in finally.
                    if (renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh)
                    {
                        source = new Mesh();
                        temporary = true;
                        skinned.BakeMesh(source);
                    }
                    else
                    {
                        MeshFilter filter = renderer.GetComponent<MeshFilter>();
                        if (filter) source = filter.sharedMesh;
                    }
                    // A renderer that would push the total past the budget is skipped whole, but
                    // later smaller ones may still fit. Example: with 1,900,000 used, a
                    // 150,000-vertex mesh is skipped and a following 50,000-vertex mesh is kept.
                    if (!source || source.vertexCount == 0 || totalVertices + source.vertexCount > VertexBudget || parts.Count >= PartBudget) continue;
                    Vector3[] vertices = source.vertices;
                    Vector3[] normals = source.normals;
                    Vector2[] uv = source.uv;
                    Vector2[] uv2 = source.uv2;
                    Vector4[] tangents = source.tangents;
                    Color32[] colors = source.colors32;
                    // Maps the renderer's local space into the actor's local space, so the archive
                    // is independent of where the actor stands.
                    Matrix4x4 local = localSpace * renderer.localToWorldMatrix;
                    // Normals use the inverse transpose so they stay perpendicular to surfaces
                    // under non-uniform scale.
                    Matrix4x4 normal = local.inverse.transpose;
                    for (int index = 0; index < vertices.Length; index++)
                    {
                        vertices[index] = local.MultiplyPoint3x4(vertices[index]);
                        // A missing attribute comes back as an empty array, so each one is
                        // transformed only when its length matches the vertex count.
                        if (normals.Length == vertices.Length) normals[index] = normal.MultiplyVector(normals[index]).normalized;
                        if (tangents.Length == vertices.Length)
                        {
                            Vector4 tangent = tangents[index];
                            Vector3 transformed = local.MultiplyVector(new Vector3(tangent.x, tangent.y, tangent.z)).normalized;
                            // Under a mirroring transform the bitangent sign in w is flipped to
                            // match the reversed winding.
                            tangents[index] = new Vector4(transformed.x, transformed.y, transformed.z, tangent.w * (local.determinant < 0f ? -1 : 1));
                        }
                    }
                    Material[] materials = renderer.sharedMaterials;
                    // Submeshes beyond the number of materials are dropped, since they have no
                    // material to snapshot.
                    for (int submesh = 0; submesh < source.subMeshCount && submesh < materials.Length; submesh++)
                    {
                        Material material = materials[submesh];
                        // Line and point submeshes are skipped because the loader builds triangle
                        // meshes only.
                        if (!material || source.GetTopology(submesh) != MeshTopology.Triangles || parts.Count >= PartBudget) continue;
                        Part part = new Part
                        {
                            Vertices = vertices, Normals = normals, UV = uv, UV2 = uv2, Tangents = tangents, Colors = colors,
                            Triangles = source.GetTriangles(submesh),
                            Color = material.HasProperty("_Color") ? material.GetColor("_Color") : Color.white,
                            Emission = material.HasProperty("_EmissionColor") ? material.GetColor("_EmissionColor") : Color.black
                        };
                        // A mirroring transform also turns the faces inside out, so their winding
                        // is reversed to keep the front faces outward.
                        if (local.determinant < 0f)
                            for (int corner = 0; corner + 2 < part.Triangles.Length; corner += 3)
                            {
                                int swap = part.Triangles[corner + 1];
                                part.Triangles[corner + 1] = part.Triangles[corner + 2];
                                part.Triangles[corner + 2] = swap;
                            }
                        // One snapshot per Material, so every part using it shares the cached
                        // bytes written by WriteSurface.
                        if (!surfaces.TryGetValue(material, out MaterialSnapshot surface))
                        {
                            surface = CaptureSurface(material, textures, ref usedTextureBytes);
                            surfaces.Add(material, surface);
                        }
                        part.Surface = surface;
                        // The _MainTex copy fills the legacy texture-name field and goes through
                        // the same cache and budget as the material's textures.
                        Texture sourceTexture = material.HasProperty("_MainTex") ? material.GetTexture("_MainTex") : null;
                        if (sourceTexture)
                        {
                            if (!textures.TryGetValue(sourceTexture, out TextureCopy copy))
                            {
                                copy = ReadTexture(sourceTexture, TextureByteBudget - usedTextureBytes);
                                textures.Add(sourceTexture, copy);
                                if (copy != null) usedTextureBytes += copy.Pixels.Length;
                            }
                            part.Texture = copy;
                        }
                        parts.Add(part);
                    }
                    // Counted once per renderer, although each part writes the full vertex arrays
                    // again.
                    totalVertices += source.vertexCount;
                }
                catch (Exception error)
                {
                    // A failing renderer is reported and skipped, and collection goes on with the
                    // next one.
                    if (Plugin.Instance) Plugin.Instance.Report(new InvalidOperationException("Cannot archive mesh " + renderer.name + ": " + error.Message));
                }
                finally
                {
                    // Runs on continue and on exceptions as well, so the baked mesh is not leaked.
                    if (temporary && source) UnityEngine.Object.Destroy(source);
                }
                yield return null;
            }
        }

        /// <summary>
        /// Saves every texture first so the names exist, then writes the gzip stream: the marker,
        /// the part count, and for each part its colours, main-texture name, material block, vertex
        /// count and tangent flag. Each vertex takes 60 bytes (14 floats and 4 colour bytes),
        /// followed by the indices; 1,000 vertices give 60,000 bytes before compression.
        /// </summary>
        private static void WriteParts(string key, string folder, List<Part> parts)
        {
            foreach (Part part in parts)
            {
                SaveCopy(part.Texture, folder);
                foreach (MaterialProperty property in part.Surface.Properties) SaveCopy(property.Texture, folder);
            }
            byte[] bytes;
            using (MemoryStream raw = new MemoryStream())
            {
                // The gzip stream leaves raw open, and disposing it before ToArray flushes the
                // compressed trailer.
                using (GZipStream gzip = new GZipStream(raw, CompressionMode.Compress, true))
                using (BinaryWriter writer = new BinaryWriter(gzip))
                {
                    writer.Write(Magic);
                    writer.Write(parts.Count);
                    foreach (Part part in parts)
                    {
                        Write(writer, part.Color); Write(writer, part.Emission);
                        writer.Write(part.Texture != null ? part.Texture.Filename : ""); WriteSurface(writer, part.Surface);
                        // The flag tells Load whether to use the stored tangents or recalculate
                        // them.
                        writer.Write(part.Vertices.Length); writer.Write(part.Tangents.Length == part.Vertices.Length);
                        for (int i = 0; i < part.Vertices.Length; i++)
                        {
                            Write(writer, part.Vertices[i]);
                            // Missing attributes are written as defaults (normal up, zero UVs,
                            // tangent (1,0,0,1), white) so every vertex record keeps the same
                            // size.
                            Write(writer, part.Normals.Length == part.Vertices.Length ? part.Normals[i] : Vector3.up);
                            Vector2 t = part.UV.Length == part.Vertices.Length ? part.UV[i] : Vector2.zero;
                            writer.Write(t.x); writer.Write(t.y);
                            Vector4 tangent = part.Tangents.Length == part.Vertices.Length ? part.Tangents[i] : new Vector4(1f, 0f, 0f, 1f);
                            writer.Write(tangent.x); writer.Write(tangent.y); writer.Write(tangent.z); writer.Write(tangent.w);
                            Vector2 uv2 = part.UV2.Length == part.Vertices.Length ? part.UV2[i] : Vector2.zero;
                            writer.Write(uv2.x); writer.Write(uv2.y);
                            Color32 color = part.Colors.Length == part.Vertices.Length ? part.Colors[i] : new Color32(255, 255, 255, 255);
                            writer.Write(color.r); writer.Write(color.g); writer.Write(color.b); writer.Write(color.a);
                        }
                        writer.Write(part.Triangles.Length);
                        foreach (int index in part.Triangles) writer.Write(index);
                    }
                }
                bytes = raw.ToArray();
            }
            // Written through GuideStore.AtomicWrite as key plus ".afg", the name Load looks for.
            GuideStore.AtomicWrite(Path.Combine(folder, key + ".afg"), bytes);
        }

        /// <summary>
        /// Fits the texture under MaxTextureEdge, then halves both sides until 4 bytes per pixel
        /// fits the remaining budget, returning null when fewer than 4 bytes remain. Example:
        /// 4096×1024 scales to 2048×512 (4,194,304 bytes); with 3,000,000 left it halves to
        /// 1024×256. Pixels are read back through a temporary render texture.
        /// </summary>
        private static TextureCopy ReadTexture(Texture texture, int remainingBytes)
        {
            if (remainingBytes < 4) return null;
            float scale = Mathf.Min(1f, (float)MaxTextureEdge / Mathf.Max(texture.width, texture.height));
            int width = Mathf.Max(1, Mathf.RoundToInt(texture.width * scale));
            int height = Mathf.Max(1, Mathf.RoundToInt(texture.height * scale));
            while ((long)width * height * 4L > remainingBytes) { width = Mathf.Max(1, width / 2); height = Mathf.Max(1, height / 2); }
            RenderTexture previous = RenderTexture.active;
            // sRGB sources use an sRGB target and everything else a linear one; Linear records the
            // choice for loading.
            bool linear = !UnityEngine.Experimental.Rendering.GraphicsFormatUtility.IsSRGBFormat(texture.graphicsFormat);
            RenderTexture temporary = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, linear ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB);
            Texture2D copy = null;
            try
            {
                // Blitting on the GPU before ReadPixels means the source texture does not need to
                // be CPU-readable.
                Graphics.Blit(texture, temporary); RenderTexture.active = temporary;
                copy = new Texture2D(width, height, TextureFormat.RGBA32, false, linear);
                copy.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
                return new TextureCopy { Width = width, Height = height, Format = copy.graphicsFormat, Pixels = copy.GetRawTextureData(), Linear = linear };
            }
            finally { RenderTexture.active = previous; RenderTexture.ReleaseTemporary(temporary); if (copy) UnityEngine.Object.Destroy(copy); }
        }

        /// <summary>
        /// Component order (x, y, z and r, g, b, a) must match ReadVector and ReadColor.
        /// </summary>
        private static void Write(BinaryWriter writer, Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
        private static void Write(BinaryWriter writer, Color c) { writer.Write(c.r); writer.Write(c.g); writer.Write(c.b); writer.Write(c.a); }
        private static Vector3 ReadVector(BinaryReader r) { return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }
        private static Color ReadColor(BinaryReader r) { return new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); }

        /// <summary>
        /// Returns null when no file exists; otherwise builds an inactive root on layer 31 that the
        /// caller must activate. Every mesh, material and texture created is added to owned for the
        /// caller to destroy. On any error the root is destroyed and the exception rethrown, while
        /// owned keeps what was already made.
        /// </summary>
        public static GameObject Load(string folder, string key, List<UnityEngine.Object> owned)
        {
            string path = Path.Combine(folder, key + ".afg");
            if (!File.Exists(path)) return null;
            GameObject root = new GameObject("Field Guide Visual Specimen");
            root.layer = 31;
            // Inactive, so nothing renders while the parts are assembled.
            root.SetActive(false);
            try
            {
                Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
                Dictionary<string, Material> materials = new Dictionary<string, Material>();
                // Sharing read, write and delete lets another writer replace or remove the file
                // while it is being read.
                using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (GZipStream gzip = new GZipStream(file, CompressionMode.Decompress))
                using (BinaryReader reader = new BinaryReader(gzip))
                {
                    int format = reader.ReadInt32();
                    if (format != Magic && format != LegacyMagic) throw new InvalidDataException("Unsupported specimen format");
                    bool rich = format == Magic;
                    int partCount = reader.ReadInt32();
                    // Between 1 and PartBudget parts, matching what Collect can produce.
                    if (partCount < 1 || partCount > PartBudget) throw new InvalidDataException("Invalid specimen part count");
                    int expectedVertices = 0;
                    for (int partIndex = 0; partIndex < partCount; partIndex++)
                    {
                        Color color = ReadColor(reader);
                        Color emission = ReadColor(reader);
                        string textureFile = reader.ReadString();
                        Material material = null;
                        // Legacy records have no material block, so the material stays null and is
                        // built below from colour and emission.
                        if (rich) material = ReadSurface(reader, folder, textures, materials, owned);
                        int vertexCount = reader.ReadInt32();
                        expectedVertices += vertexCount;
                        if (vertexCount < 1 || vertexCount > VertexBudget || expectedVertices > VertexBudget * 8) throw new InvalidDataException("Specimen vertex budget exceeded");
                        // Short-circuiting means no flag byte is read from legacy files, which do
                        // not contain one.
                        bool explicitTangents = rich && reader.ReadBoolean();
                        Vector3[] vertices = new Vector3[vertexCount];
                        Vector3[] normals = new Vector3[vertexCount];
                        Vector2[] uv = new Vector2[vertexCount];
                        Vector4[] tangents = new Vector4[vertexCount];
                        Vector2[] uv2 = new Vector2[vertexCount];
                        Color32[] colors = new Color32[vertexCount];
                        for (int index = 0; index < vertexCount; index++)
                        {
                            vertices[index] = ReadVector(reader); normals[index] = ReadVector(reader); uv[index] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                            // Legacy vertex records hold only position, normal and UV.
                            if (rich)
                            {
                                tangents[index] = new Vector4(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
                                uv2[index] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
                                colors[index] = new Color32(reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte());
                            }
                        }
                        int triangleCount = reader.ReadInt32();
                        // The count must be a multiple of three, capped at 18 times VertexBudget.
                        if (triangleCount < 0 || triangleCount > VertexBudget * 18 || triangleCount % 3 != 0) throw new InvalidDataException("Invalid specimen topology");
                        int[] triangles = new int[triangleCount];
                        // Each index is checked against this part's vertex count before the mesh
                        // is built.
                        for (int i = 0; i < triangles.Length; i++) { triangles[i] = reader.ReadInt32(); if (triangles[i] < 0 || triangles[i] >= vertexCount) throw new InvalidDataException("Invalid specimen index"); }
                        // Parts with more than 65535 vertices get 32-bit indices.
                        Mesh mesh = new Mesh { name = "Archived specimen mesh", indexFormat = vertexCount > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
                        owned.Add(mesh); mesh.vertices = vertices; mesh.normals = normals; mesh.uv = uv; mesh.triangles = triangles; mesh.RecalculateBounds();
                        // Without stored tangents, rich parts get tangents recalculated from
                        // normals and UVs; legacy parts get neither tangents nor colours.
                        if (rich) { mesh.uv2 = uv2; mesh.colors32 = colors; if (explicitTangents) mesh.tangents = tangents; else mesh.RecalculateTangents(); }
                        // ReadSurface returns a material in every case, so this branch runs only
                        // for legacy files.
                        if (!material)
                        {
                            material = new Material(Shader.Find("Standard"));
                            owned.Add(material); material.color = color; material.SetFloat("_Glossiness", 0.25f); material.SetColor("_EmissionColor", emission); material.EnableKeyword("_EMISSION");
                        }
                        // Only legacy records use the separate texture name, since rich ones load
                        // textures through the material block; the pattern keeps the path inside
                        // the folder.
                        if (!rich && Regex.IsMatch(textureFile, "^[a-f0-9]{64}\\.png$"))
                        {
                            if (!textures.TryGetValue(textureFile, out Texture2D texture))
                            {
                                string texturePath = Path.Combine(folder, textureFile);
                                if (File.Exists(texturePath) && new FileInfo(texturePath).Length < 33554432L)
                                {
                                    texture = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                                    if (!texture.LoadImage(File.ReadAllBytes(texturePath), true)) { UnityEngine.Object.Destroy(texture); texture = null; }
                                    else { texture.filterMode = FilterMode.Trilinear; texture.anisoLevel = 4; owned.Add(texture); textures.Add(textureFile, texture); }
                                }
                            }
                            if (texture) material.mainTexture = texture;
                        }
                        // Parts sit at the identity transform because their vertices are already
                        // in the actor's local space.
                        GameObject part = new GameObject("Visual part", typeof(MeshFilter), typeof(MeshRenderer));
                        part.layer = 31; part.transform.SetParent(root.transform, false);
                        part.GetComponent<MeshFilter>().sharedMesh = mesh;
                        MeshRenderer visual = part.GetComponent<MeshRenderer>();
                        visual.sharedMaterial = material;
                        visual.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                        visual.receiveShadows = false;
                        visual.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                    }
                }
                // Merges parts into one mesh per batch key: archived materials by name, which
                // carries the content hash, and legacy ones by texture instance plus colours
                // rounded to three decimals. The first material seen for a key serves the whole
                // group, and the original part renderers are disabled but kept.
                Dictionary<string, List<CombineInstance>> groups = new Dictionary<string, List<CombineInstance>>();
                Dictionary<string, Material> representatives = new Dictionary<string, Material>();
                foreach (MeshRenderer visual in root.GetComponentsInChildren<MeshRenderer>(true))
                {
                    Material material = visual.sharedMaterial;
                    string batchKey = material.name.StartsWith("Archived material ") ? material.name : (material.mainTexture ? material.mainTexture.GetInstanceID().ToString() : "none") + "|" + material.color.ToString("F3") + "|" + material.GetColor("_EmissionColor").ToString("F3");
                    if (!groups.TryGetValue(batchKey, out List<CombineInstance> meshes)) { meshes = new List<CombineInstance>(); groups.Add(batchKey, meshes); representatives.Add(batchKey, material); }
                    // The identity transform is correct because every part sits at the root's
                    // origin.
                    meshes.Add(new CombineInstance { mesh = visual.GetComponent<MeshFilter>().sharedMesh, transform = Matrix4x4.identity });
                    visual.enabled = false;
                }
                foreach (KeyValuePair<string, List<CombineInstance>> group in groups)
                {
                    Mesh combined = new Mesh { indexFormat = UnityEngine.Rendering.IndexFormat.UInt32, name = "Combined visual specimen" };
                    // mergeSubMeshes is true, so each group becomes a single submesh, and the
                    // 32-bit index format allows more than 65535 combined vertices.
                    owned.Add(combined); combined.CombineMeshes(group.Value.ToArray(), true, true); combined.RecalculateBounds();
                    GameObject combinedPart = new GameObject("Combined specimen surface", typeof(MeshFilter), typeof(MeshRenderer));
                    combinedPart.layer = 31; combinedPart.transform.SetParent(root.transform, false);
                    combinedPart.GetComponent<MeshFilter>().sharedMesh = combined;
                    MeshRenderer visual = combinedPart.GetComponent<MeshRenderer>();
                    visual.sharedMaterial = representatives[group.Key];
                    visual.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    visual.receiveShadows = false;
                    visual.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                    visual.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                }
                // The root is returned still inactive.
                return root;
            }
            catch { UnityEngine.Object.Destroy(root); throw; }
        }
    }
}
