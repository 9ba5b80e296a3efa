// Stand-in for Unity's engine: materials and shaders. They keep their properties and the shader
// globals; nothing is drawn. Shader.Find knows the shaders shipped under Resources/Shaders and
// Unity's built-in "Sprites/Default".
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<int, float> globalFloats = new Dictionary<int, float>();
        static readonly Dictionary<int, Vector4> globalVectors = new Dictionary<int, Vector4>();
        static readonly Dictionary<int, Vector4[]> globalVectorArrays = new Dictionary<int, Vector4[]>();

        // Null for a name that no shipped shader declares, as in Unity.
        public static Shader Find(string name)
        {
            Shader s;
            if (found.TryGetValue(name, out s) && s != null) return s;
            if (name != "Sprites/Default" && !Shipped().Contains(name)) return null;
            s = new Shader();
            s.name = name;
            found[name] = s;
            return s;
        }

        // The names declared by the `Shader "..."` line of each file in Resources/Shaders.
        static List<string> Shipped()
        {
            List<string> names = new List<string>();
            string dir = Path.Combine(AppContext.BaseDirectory, "Resources", "Shaders");
            if (!Directory.Exists(dir)) return names;
            foreach (string file in Directory.GetFiles(dir, "*.shader"))
            {
                Match m = Regex.Match(File.ReadAllText(file), "^\\s*Shader\\s+\"([^\"]+)\"", RegexOptions.Multiline);
                if (m.Success) names.Add(m.Groups[1].Value);
            }
            return names;
        }

        public static int PropertyToID(string name)
        {
            int id;
            // IDs here are 1, 2, 3 and so on, in the order names are first asked for, not the
            // numbers Unity would give. In both, an ID stays fixed for the run.
            if (!ids.TryGetValue(name, out id)) { id = ids.Count + 1; ids[name] = id; }
            return id;
        }

        public static void SetGlobalFloat(string name, float value) { globalFloats[PropertyToID(name)] = value; }

        public static void SetGlobalVector(string name, Vector4 value) { globalVectors[PropertyToID(name)] = value; }

        /// <summary>
        /// Each call stores a full copy of any length, while Unity fixes a global array's length on
        /// its first set and uses only that many elements afterwards.
        /// </summary>
        public static void SetGlobalVectorArray(int nameID, Vector4[] values) { globalVectorArrays[nameID] = (Vector4[])values.Clone(); }
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public Shader shader { get; private set; }
        public Texture mainTexture { get; set; }
        public Vector2 mainTextureOffset { get; set; }
        public Vector2 mainTextureScale { get; set; } = new Vector2(1f, 1f);
        public bool enableInstancing { get; set; }
        // The shipped shaders keep Unity's default queue, Geometry (2000).
        public int renderQueue { get; set; } = 2000;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public void SetColor(string name, Color value) { colors[name] = value; }

        // A colour never set reads as clear black.
        public Color GetColor(string name)
        {
            Color c;
            return colors.TryGetValue(name, out c) ? c : new Color(0f, 0f, 0f, 0f);
        }

        public void SetFloat(string name, float value) { floats[name] = value; }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();

        public void SetColor(string name, Color value) { colors[name] = value; }
    }
}
