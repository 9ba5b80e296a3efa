/*
 * Central graphics setup for the game. Init resolves the custom shaders once, pushes the
 * scene-wide lighting constants and generates the procedural textures; only after that can the
 * material factories be used. Lit and LitWorld hand out materials from caches keyed by their
 * parameters, so objects with equal settings share one instance. Unlit, SkyMaterial and
 * PostMaterial build a new material on every call. The object factories create renderers with
 * shadows disabled and, unless asked otherwise, without colliders, reusing the lazily built sphere
 * and cone meshes. ResetStatics runs when Unity registers subsystems and clears the init flag, the
 * mesh and material caches and the camera link.
 */
using UnityEngine;
using System.Collections.Generic;

namespace SelvoVio
{
    /// <summary>Шейдеры, материалы, базовые меши и простейшие фабрики сцены.</summary>
    public static class Gfx
    {
        public static Shader WorldShader;
        public static Shader UnlitShader;
        public static Shader SkyShader;
        public static Shader PostShader;

        // Яркость игры (0.5..2.2) — из настроек, масштабирует все глобальные световые константы.
        public static float Brightness = 1f;

        // Камера для биллбордов; ссылка проставляется снаружи.
        public static Transform CamTransform;

        /// <summary>
        /// Guards Init so that shader lookup and texture generation run once; ResetStatics clears
        /// it so they run again.
        /// </summary>
        static bool inited;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Clearing the caches only forgets the entries; the materials and meshes themselves
            // are not destroyed here.
            inited = false;
            coneMesh = null;
            sphereMesh = null;
            litCache.Clear();
            worldCache.Clear();
            texIds.Clear();
            nextTexId = 0;
            CamTransform = null;
        }

        public static void Init()
        {
            // Repeated calls return immediately, so later brightness changes go through
            // SetBrightness, which re-applies the globals itself.
            if (inited) return;
            inited = true;
            WorldShader = Shader.Find("Selvovio/World");
            UnlitShader = Shader.Find("Selvovio/Unlit");
            SkyShader = Shader.Find("Selvovio/Sky");
            PostShader = Shader.Find("Selvovio/Post");
            // Only the world and unlit shaders get a fallback because every Lit, LitWorld and
            // Unlit material is built on them. The sky and post shaders may stay null, and
            // SkyMaterial and PostMaterial then return null.
            if (WorldShader == null || UnlitShader == null)
            {
                Debug.LogError("[Тлеющая тьма] Не найдены шейдеры Selvovio/World или Selvovio/Unlit. Проверьте Assets/Resources/Shaders.");
                Shader fallback = Shader.Find("Sprites/Default");
                if (WorldShader == null) WorldShader = fallback;
                if (UnlitShader == null) UnlitShader = fallback;
            }
            // The material factories read WorldShader and UnlitShader, which are assigned here, so
            // Init has to run before any of them.
            ApplyGlobals();
            BuildTextures();
        }

        // Глобальные световые константы шейдеров; освещение масштабируется яркостью.
        public static void ApplyGlobals()
        {
            // Only exposure and the ambient, moon and fog-colour terms are multiplied by k; fog
            // density and the sky gradient stay fixed. Example: at Brightness 2, exposure becomes
            // 5.4 and the sky ambient becomes (0.36, 0.44, 0.70), while at the default of 1 the
            // values are used as written.
            float k = Brightness;
            Shader.SetGlobalFloat("_PG_Fog", 0.034f);
            Shader.SetGlobalFloat("_PG_Exposure", 2.7f * k);
            Shader.SetGlobalVector("_PG_AmbSky", new Vector4(0.18f * k, 0.22f * k, 0.35f * k, 0f));
            Shader.SetGlobalVector("_PG_AmbGround", new Vector4(0.09f * k, 0.085f * k, 0.095f * k, 0f));
            // Normalized here so the shader receives a unit direction whatever the hand-picked
            // components are.
            Vector3 moon = new Vector3(0.35f, 0.8f, -0.5f).normalized;
            Shader.SetGlobalVector("_PG_MoonDir", new Vector4(moon.x, moon.y, moon.z, 0f));
            Shader.SetGlobalVector("_PG_MoonColor", new Vector4(0.17f * k, 0.21f * k, 0.32f * k, 0f));
            Shader.SetGlobalVector("_PG_FogColor", new Vector4(0.04f * k, 0.054f * k, 0.088f * k, 0f));
            Shader.SetGlobalVector("_PG_SkyZenith", new Vector4(0.006f, 0.01f, 0.026f, 0f));
            Shader.SetGlobalVector("_PG_SkyHorizon", new Vector4(0.05f, 0.064f, 0.104f, 0f));
            Shader.SetGlobalVector("_PG_SkyGlow", new Vector4(0.95f, 0.62f, 0.32f, 0f));
            Shader.SetGlobalVector("_PG_GlowDir", new Vector4(0f, 0f, 1f, 0f));
        }

        public static void SetBrightness(float b)
        {
            // Out-of-range input is clamped, so 3 becomes 2.2 and 0.1 becomes 0.5. Cached
            // materials need no update because the changed values are shader globals.
            Brightness = Mathf.Clamp(b, 0.5f, 2.2f);
            ApplyGlobals();
        }

        // Создаёт материал на освещённом шейдере.
        // Материалы кэшируются по упакованному RGB: узлы одного цвета делят один материал.
        static readonly Dictionary<int, Material> litCache = new Dictionary<int, Material>();
        public static Material Lit(Color c)
        {
            // Each channel is scaled to 0..255 and truncated into its own byte, so (1, 0.5, 0)
            // packs to 255<<16 | 127<<8 | 0. Colours that differ by less than one step, or only in
            // alpha, map to the same key and get the first material made for it, with that
            // material's exact colour.
            int key = ((int)(c.r * 255f) << 16) | ((int)(c.g * 255f) << 8) | (int)(c.b * 255f);
            Material m;
            // The null check uses Unity's destroyed-object comparison, so a cached material
            // destroyed elsewhere is rebuilt and overwrites the stale entry.
            if (litCache.TryGetValue(key, out m) && m != null) return m;
            m = new Material(WorldShader);
            m.SetColor("_Color", c);
            m.SetFloat("_Gloss", 0.08f);
            // Инстансинг позволяет рисовать узлы с общим материалом пачками.
            m.enableInstancing = true;
            litCache[key] = m;
            return m;
        }

        // Освещённый материал с мировой текстурой (дома): _WorldTile = размер квадрата текстуры в юнитах.
        static readonly Dictionary<string, Material> worldCache = new Dictionary<string, Material>();
        // Стабильный инкрементальный номер текстуры для ключа кэша.
        static readonly Dictionary<Texture2D, int> texIds = new Dictionary<Texture2D, int>();
        static int nextTexId;
        static int TexId(Texture2D tex)
        {
            // Null maps to 0 while real textures start at 1, so a material without a texture never
            // shares a key with a textured one.
            if (tex == null) return 0;
            int id;
            if (!texIds.TryGetValue(tex, out id))
            {
                // Ids only grow, so a texture registered again after ReleaseWorldTexture gets a
                // fresh id and cannot hit a key left by the released one.
                id = ++nextTexId;
                texIds[tex] = id;
            }
            return id;
        }

        public static void ReleaseWorldTexture(Texture2D texture)
        {
            if (texture == null) return;
            // Keys are gathered into the shared list first and removed afterwards, because
            // removing from a Dictionary while enumerating it throws.
            retiredKeys.Clear();
            foreach (KeyValuePair<string, Material> item in worldCache)
            {
                if (item.Value != null && item.Value.mainTexture == texture)
                {
                    // Each cached material that references the texture is destroyed; the texture
                    // itself is left to its owner.
                    Object.Destroy(item.Value);
                    retiredKeys.Add(item.Key);
                }
            }
            for (int i = 0; i < retiredKeys.Count; i++)
                worldCache.Remove(retiredKeys[i]);
            // Dropping the id removes the last reference this class keeps to the texture; a later
            // LitWorld call with it assigns a new id.
            texIds.Remove(texture);
        }

        static readonly List<string> retiredKeys = new List<string>();

        // tile — размер квадрата текстуры в юнитах.
        // roofFlat — проекция для горизонтальной крыши.
        public static Material LitWorld(Texture2D tex, float tile, float emission, float gloss, bool roofFlat)
        {
            // This overload produces the same key as the six-argument form with glossFromAlpha
            // false, so both overloads share cached materials.
            return LitWorld(tex, tile, emission, gloss, roofFlat, false);
        }

        public static Material LitWorld(Texture2D tex, float tile, float emission, float gloss, bool roofFlat, bool glossFromAlpha)
        {
            // The key joins every parameter as text, so a material is shared only when all six
            // values match as printed. For example, texture id 3 with tile 4 gives a key starting
            // with 3|4|.
            string key = TexId(tex) + "|" + tile + "|" + emission + "|" + gloss + "|" + roofFlat + "|" + glossFromAlpha;
            Material m;
            if (worldCache.TryGetValue(key, out m) && m != null) return m;
            m = new Material(WorldShader);
            m.mainTexture = tex;
            m.SetColor("_Color", Color.white);
            m.SetFloat("_WorldTile", tile);
            m.SetFloat("_Emission", emission);
            m.SetFloat("_Gloss", gloss);
            m.SetFloat("_RoofFlat", roofFlat ? 1f : 0f);
            m.SetFloat("_GlossAlpha", glossFromAlpha ? 1f : 0f);
            worldCache[key] = m;
            return m;
        }

        public static Material Unlit(Color c, Texture2D tex = null, bool additive = false, bool alpha = false, float fog = 0f)
        {
            // Not cached: every call returns a new material that the caller owns.
            var m = new Material(UnlitShader);
            m.SetColor("_Color", c);
            if (tex != null) m.mainTexture = tex;
            m.SetFloat("_FogAmount", fog);
            m.SetFloat("_Cull", 0f);       // Cull.Off
            // additive takes precedence when both flags are set; the blend numbers are
            // UnityEngine.Rendering.BlendMode values.
            if (additive)
            {
                m.SetFloat("_SrcBlend", 5f); m.SetFloat("_DstBlend", 1f);   // SrcAlpha, One
                m.SetFloat("_ZWrite", 0f);
                // Queue 3100 draws additive glows after ordinary transparent objects at 3000, and
                // turning ZWrite off keeps them from hiding what lies behind.
                m.renderQueue = 3100;
            }
            else if (alpha)
            {
                m.SetFloat("_SrcBlend", 5f); m.SetFloat("_DstBlend", 10f);  // SrcAlpha, OneMinusSrcAlpha
                m.SetFloat("_ZWrite", 0f);
                m.renderQueue = 3000;
            }
            else
            {
                // One, Zero overwrites the target with the source colour. With depth writes on and
                // no queue set, the material stays in the shader's default queue.
                m.SetFloat("_SrcBlend", 1f); m.SetFloat("_DstBlend", 0f);
                m.SetFloat("_ZWrite", 1f);
            }
            return m;
        }

        // Сумеречное небо: зенит, горизонт и ореол берутся из глобальных констант шейдера.
        public static Material SkyMaterial()
        {
            if (SkyShader == null) return null;
            var m = new Material(SkyShader);
            // Queue 1000 is Unity's Background queue, so the sky draws before all geometry.
            m.renderQueue = 1000;
            return m;
        }

        // Материал постобработки экрана; null, если шейдер не найден.
        public static Material PostMaterial()
        {
            if (PostShader == null) return null;
            return new Material(PostShader);
        }

        // ---------- примитивы / фабрики ----------
        public static GameObject Prim(PrimitiveType type, Transform parent, Vector3 localPos, Vector3 localScale,
                                      Material mat, bool keepCollider = false)
        {
            GameObject go;
            // Spheres take the shared-mesh path; any other primitive, or a sphere that must keep
            // its collider, comes from CreatePrimitive.
            if (type == PrimitiveType.Sphere && !keepCollider)
            {
                // CreatePrimitive добавил бы SphereCollider; общий меш обходится без коллайдера.
                go = new GameObject("Sphere");
                go.AddComponent<MeshFilter>().sharedMesh = SphereMesh();
                go.AddComponent<MeshRenderer>();
            }
            else
            {
                go = GameObject.CreatePrimitive(type);
                if (!keepCollider)
                {
                    Collider col = go.GetComponent<Collider>();
                    // Object.Destroy is deferred to the end of the frame, so the collider still
                    // exists during the frame the object is made.
                    if (col != null) Object.Destroy(col);
                }
            }
            Transform t = go.transform;
            // worldPositionStays false makes localPos and localScale relative to the parent; with
            // no parent they are world values.
            if (parent != null) t.SetParent(parent, false);
            t.localPosition = localPos;
            t.localScale = localScale;
            Renderer r = go.GetComponent<Renderer>();
            // sharedMaterial assigns the given instance without copying, so materials cached by
            // Lit stay shared.
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return go;
        }

        public static GameObject Sprite(Transform parent, Vector3 localPos, Vector2 size, Material mat, bool yawOnly = false)
        {
            // A quad with a Z scale of 1; Billboard is added afterwards and yawOnly is passed
            // straight to its YawOnly field.
            GameObject go = Prim(PrimitiveType.Quad, parent, localPos, new Vector3(size.x, size.y, 1f), mat, false);
            Billboard b = go.AddComponent<Billboard>();
            b.YawOnly = yawOnly;
            return go;
        }

        // Игровой объект с мешем, без коллайдера и теней.
        public static GameObject MeshObject(Transform parent, Mesh mesh, Material mat, string name)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            // The mesh is assigned as sharedMesh, so the caller keeps ownership and one mesh may
            // back many objects.
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return go;
        }

        // Невидимое статичное тело: стены, дома, ящики. center и size — мировые.
        public static GameObject StaticBox(Transform parent, Vector3 center, Vector3 size, string name, float yawDeg)
        {
            GameObject go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            // Position is set in world space after parenting, so center stays a world point even
            // under a moved parent.
            go.transform.position = center;
            // With zero yaw the box keeps its parent's rotation; any other angle sets an absolute
            // world yaw about Y.
            if (yawDeg != 0f) go.transform.rotation = Quaternion.Euler(0f, yawDeg, 0f);
            // No renderer is added, so the box only collides and is never drawn.
            BoxCollider c = go.AddComponent<BoxCollider>();
            c.size = size;
            return go;
        }

        public static GameObject StaticBox(Transform parent, Vector3 center, Vector3 size, string name)
        {
            return StaticBox(parent, center, size, name, 0f);
        }

        /// <summary>Общий UV-шар радиусом 0.5, без коллайдера.</summary>
        static Mesh sphereMesh;
        public static Mesh SphereMesh()
        {
            // Built once and shared by every sphere Prim makes without a collider. Its radius of
            // 0.5 matches the built-in sphere, so a given scale means the same on both paths.
            if (sphereMesh != null) return sphereMesh;
            const int lat = 6, lon = 10;
            // A 7 x 11 grid of 77 vertices: each row repeats its first vertex at x = lon with u =
            // 1, which gives the texture a seam instead of wrapping back to u = 0.
            var vertices = new Vector3[(lat + 1) * (lon + 1)];
            var normals = new Vector3[vertices.Length];
            var uvs = new Vector2[vertices.Length];
            for (int y = 0; y <= lat; y++)
                for (int x = 0; x <= lon; x++)
                {
                    // theta runs from 0 at the top pole (y = +0.5) to pi at the bottom, and phi
                    // goes once around. The unit direction serves as the normal and, halved, as
                    // the position.
                    float theta = Mathf.PI * y / lat;
                    float phi = Mathf.PI * 2f * x / lon;
                    var normal = new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi), Mathf.Cos(theta),
                                             Mathf.Sin(theta) * Mathf.Sin(phi));
                    int index = y * (lon + 1) + x;
                    vertices[index] = normal * 0.5f;
                    normals[index] = normal;
                    uvs[index] = new Vector2(x / (float)lon, 1f - y / (float)lat);
                }
            var triangles = new List<int>();
            for (int y = 0; y < lat; y++)
                for (int x = 0; x < lon; x++)
                {
                    int column = x + 1;
                    int a = y * (lon + 1) + x;
                    int b = (y + 1) * (lon + 1) + x;
                    int c = (y + 1) * (lon + 1) + column;
                    int d = y * (lon + 1) + column;
                    // Row 0 touches the top pole and row lat-1 the bottom one; there, one of each
                    // quad's two triangles would collapse to a line, so it is skipped. That leaves
                    // 10 + 4·20 + 10 = 100 triangles.
                    if (y < lat - 1) { triangles.Add(a); triangles.Add(c); triangles.Add(b); }
                    if (y > 0) { triangles.Add(a); triangles.Add(d); triangles.Add(c); }
                }
            sphereMesh = new Mesh();
            sphereMesh.name = "PG_Sphere";
            sphereMesh.vertices = vertices;
            sphereMesh.normals = normals;
            sphereMesh.uv = uvs;
            sphereMesh.triangles = triangles.ToArray();
            sphereMesh.RecalculateBounds();
            return sphereMesh;
        }

        // Открытый вниз конус луча фонаря: вершина в нуле, основание на y = -1.
        static Mesh coneMesh;
        public static Mesh ConeMesh()
        {
            if (coneMesh != null) return coneMesh;
            // Twenty segments give 40 vertices and 20 triangles. With a base radius of 1 at one
            // unit down, the cone opens at 45 degrees to its axis.
            int seg = 20;
            var v = new Vector3[seg * 2];
            var n = new Vector3[seg * 2];
            var c = new Color32[seg * 2];
            for (int i = 0; i < seg; i++)
            {
                float a = i * Mathf.PI * 2f / seg;
                // (cos a, 1, sin a) is perpendicular to the side line (cos a, -1, sin a), so it is
                // the outward surface normal of that slice.
                Vector3 dir = new Vector3(Mathf.Cos(a), 1f, Mathf.Sin(a)).normalized;
                // Each segment gets its own copy of the apex so it can carry that segment's
                // normal. Apex alpha 150 and base alpha 0 make the beam fade toward its open end.
                v[i] = Vector3.zero; n[i] = dir; c[i] = new Color32(255, 255, 255, 150);
                v[seg + i] = new Vector3(Mathf.Cos(a), -1f, Mathf.Sin(a)); n[seg + i] = dir;
                c[seg + i] = new Color32(255, 255, 255, 0);
            }
            var tris = new int[seg * 3];
            for (int i = 0; i < seg; i++)
            {
                // The modulo joins the last segment back to base vertex seg, closing the ring;
                // there is no cap triangle, so the base stays open.
                tris[i * 3] = i; tris[i * 3 + 1] = seg + i; tris[i * 3 + 2] = seg + (i + 1) % seg;
            }
            Mesh m = new Mesh();
            m.name = "PG_LightCone";
            m.vertices = v; m.normals = n; m.colors32 = c; m.triangles = tris;
            m.RecalculateBounds();
            coneMesh = m;
            return coneMesh;
        }

        // ---------- текстуры ----------
        public static readonly Texture2D[] TexFacade = new Texture2D[4];
        public static Texture2D TexAsphalt;
        public static Texture2D TexPavement;
        public static Texture2D TexGrass;
        public static Texture2D TexHalo;
        public static Texture2D TexVignette;
        public static Texture2D TexHorizon;
        public static Texture2D TexRing;

        static Color32 C32(float r, float g, float b, float a)
        {
            // Clamping before the byte cast keeps out-of-range inputs from wrapping; fractions are
            // truncated, so 254.9 becomes 254.
            return new Color32((byte)Mathf.Clamp(r, 0, 255), (byte)Mathf.Clamp(g, 0, 255),
                               (byte)Mathf.Clamp(b, 0, 255), (byte)Mathf.Clamp(a, 0, 255));
        }

        static Texture2D MakeTex(int w, int h, bool mips, TextureWrapMode wrap, FilterMode filter,
                                 System.Func<int, int, Color32> f)
        {
            // The generator is called row by row with y = 0 as the bottom row, which is where
            // SetPixels32 starts.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, mips);
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) px[y * w + x] = f(x, y);
            t.SetPixels32(px);
            t.wrapMode = wrap; t.filterMode = filter;
            // Apply uploads the pixels and, when mips is true, also builds the mip chain; the
            // pixel data stays readable on the CPU.
            t.Apply(mips);
            return t;
        }

        // Расстояние от точки до отрезка.
        static float SegDist(float px, float py, float ax, float ay, float bx, float by)
        {
            float dx = bx - ax, dy = by - ay;
            float len2 = dx * dx + dy * dy;
            float t = 0f;
            // t is the projection of p onto the segment, clamped to 0..1, and a segment shorter
            // than 0.01 is treated as its start point. Example: p (1,1), a (0,0) and b (2,0) give
            // t 0.5, closest point (1,0) and distance 1.
            if (len2 > 0.0001f) t = Mathf.Clamp01(((px - ax) * dx + (py - ay) * dy) / len2);
            float ex = ax + dx * t - px, ey = ay + dy * t - py;
            return Mathf.Sqrt(ex * ex + ey * ey);
        }

        static void BuildTextures()
        {
            // TexGen.BuildAll runs first; the four textures below are made here and kept in the
            // static fields.
            TexGen.BuildAll();
            TexHalo = MakeHalo();
            TexVignette = MakeVignette();
            TexHorizon = MakeHorizon();
            TexRing = MakeRing();
        }

        // Мягкий круглый ореол.
        static Texture2D MakeHalo()
        {
            return MakeTex(64, 64, false, TextureWrapMode.Clamp, FilterMode.Bilinear, (x, y) =>
            {
                // Pixel centres map to -1..1, so d is the distance from the texture centre in
                // half-widths. The alpha (1 - d)² is about 0.96 at the centre pixels and 0 from d
                // = 1 outward, including the corners.
                float u = (x + 0.5f) / 32f - 1f, v = (y + 0.5f) / 32f - 1f;
                float d = Mathf.Sqrt(u * u + v * v);
                float a = Mathf.Clamp01(1f - d);
                a = a * a;
                return C32(255, 255, 255, a * 255);
            });
        }

        // Кольцо наведения.
        static Texture2D MakeRing()
        {
            return MakeTex(64, 64, false, TextureWrapMode.Clamp, FilterMode.Bilinear, (x, y) =>
            {
                float u = (x + 0.5f) / 32f - 1f, v = (y + 0.5f) / 32f - 1f;
                float d = Mathf.Sqrt(u * u + v * v);
                float a = 0f;
                // Full alpha fills the band 0.70 < d < 0.84. The arm test adds a cross 0.12 wide
                // across the gap between d 0.46 and 0.70, leaving the middle open.
                if (d > 0.70f && d < 0.84f) a = 1f;
                // перекрестие внутри кольца
                if ((Mathf.Abs(u) < 0.06f || Mathf.Abs(v) < 0.06f) && d > 0.46f && d < 0.70f) a = 1f;
                // An outer feather fades from 0.5 at d 0.84 to 0 at 0.92; at d = 0.88 that is
                // 0.25, stored as alpha 63.
                if (d > 0.84f && d < 0.92f) a = Mathf.Max(a, (0.92f - d) / 0.08f * 0.5f);
                return C32(255, 255, 255, a * 255);
            });
        }

        // Виньетка: прозрачный центр, чёрные углы.
        static Texture2D MakeVignette()
        {
            return MakeTex(128, 128, false, TextureWrapMode.Clamp, FilterMode.Bilinear, (x, y) =>
            {
                float u = (x + 0.5f) / 64f - 1f, v = (y + 0.5f) / 64f - 1f;
                float d = Mathf.Sqrt(u * u + v * v);
                // Fully transparent out to d = 0.35, then smoothstepped toward opaque black at d =
                // 1.15. Corners at d ≈ 1.41 are fully black, and edge midpoints at d ≈ 0.99 reach
                // about 0.9.
                float a = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((d - 0.35f) / 0.8f));
                return C32(0, 0, 0, a * 255);
            });
        }

        // Свечение у горизонта, исчезающее кверху.
        static Texture2D MakeHorizon()
        {
            return MakeTex(4, 64, false, TextureWrapMode.Clamp, FilterMode.Bilinear, (x, y) =>
            {
                // Only 4 pixels wide because the value depends on y alone. The alpha (1 - t)^1.7
                // is about 0.99 at the bottom row and near 0 at the top, in a fixed warm tint.
                float t = (y + 0.5f) / 64f;          // 0 низ — 1 верх
                float a = Mathf.Pow(1f - t, 1.7f);
                return C32(255, 238, 190, a * 255);
            });
        }

    }
}
