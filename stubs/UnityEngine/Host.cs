// Part of the stand-in for Unity's player: the boot and the frame loop, shared by stubs/Player and the tests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace UnityEngine
{
    public static class Host
    {
        // Scripts in Update order: DefaultExecutionOrder, then creation. Those added during a frame join the next.
        static readonly List<MonoBehaviour> scripts = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> added = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> withOnGUI = new List<MonoBehaviour>();

        public static bool QuitRequested { get; internal set; }
        public static int ExitCode { get; internal set; }
        public static IReadOnlyList<string> ScreenText { get { return GUIDriver.ScreenText; } }

        // Fresh engine state, then the game's [RuntimeInitializeOnLoadMethod] statics in load-type order.
        public static void Boot(Assembly game)
        {
            Shutdown();
            Random.Reset();
            List<MethodInfo> inits = new List<MethodInfo>();
            foreach (Type type in game.GetTypes())
                foreach (MethodInfo m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute))) inits.Add(m);
            // OrderBy is stable: within a load type, the order of the assembly.
            foreach (MethodInfo init in inits.OrderBy(m => m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>().loadType))
            {
                try
                {
                    init.Invoke(null, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException);
                }
            }
        }

        public static void Frame()
        {
            Input.Apply();
            Time.Advance();
            foreach (MonoBehaviour b in added)
            {
                if (b.destroyed) continue;
                int i = scripts.Count;
                while (i > 0 && scripts[i - 1].messages.Order > b.messages.Order) i--;
                scripts.Insert(i, b);
            }
            added.Clear();
            int count = scripts.Count;
            for (int i = 0; i < count; i++)
            {
                MonoBehaviour b = scripts[i];
                if (b.started || !b.awake || !b.isActiveAndEnabled) continue;
                b.started = true;
                IEnumerator routine = Call(b, b.messages.Start) as IEnumerator;
                if (routine != null) Coroutine.Start(b, routine);
            }
            RunAll(b => b.messages.Update);
            Coroutine.StepAll();
            RunAll(b => b.messages.LateUpdate);
            AudioSource.Tick();
            withOnGUI.Clear();
            for (int i = 0; i < count; i++)
            {
                MonoBehaviour b = scripts[i];
                if (b.started && b.messages.OnGUI != null && b.isActiveAndEnabled) withOnGUI.Add(b);
            }
            GUIDriver.Frame(withOnGUI);
            Object.DestroyDoomed();
            scripts.RemoveAll(b => b.destroyed);
        }

        // Destroys every object (OnDestroy runs), saves PlayerPrefs and clears the engine state.
        public static void Shutdown()
        {
            Object.DestroyAll();
            PlayerPrefs.Close();
            scripts.Clear();
            added.Clear();
            Coroutine.Reset();
            Time.Reset();
            Input.Reset();
            Application.Reset();
            QuitRequested = false;
            ExitCode = 0;
        }

        public static void SetKey(KeyCode k, bool down)
        {
            Input.nextKeys[(int)k] = down;
        }

        public static void SetMouseButton(int b, bool down)
        {
            Input.nextButtons[b] = down;
        }

        // The "Mouse X" and "Mouse Y" axes of the next frame.
        public static void Look(float dx, float dy)
        {
            Input.nextLook = new Vector2(dx, dy);
        }

        public static void Scroll(float n)
        {
            Input.nextScroll = new Vector2(0f, n);
        }

        // GUI pixels, origin top left.
        public static void MoveMouse(float x, float y)
        {
            Input.GuiMousePosition = new Vector2(x, y);
        }

        // Calls the message if the script's type declares it.
        internal static void Invoke(MonoBehaviour b, string message, object arg = null)
        {
            Call(b, b.messages.Find(message), arg);
        }

        internal static void Add(MonoBehaviour b)
        {
            added.Add(b);
        }

        // A thrown exception is logged and the frame goes on.
        internal static object Call(MonoBehaviour b, Func<MonoBehaviour, object, object> message, object arg = null)
        {
            if (message == null) return null;
            try
            {
                return message(b, arg);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                return null;
            }
        }

        static void RunAll(Func<MonoBehaviour, Func<MonoBehaviour, object, object>> which)
        {
            int count = scripts.Count;
            for (int i = 0; i < count; i++)
            {
                MonoBehaviour b = scripts[i];
                Func<MonoBehaviour, object, object> message = which(b);
                if (message != null && b.started && b.isActiveAndEnabled) Call(b, message);
            }
        }
    }

    // The messages a script type declares (at any access level, in it or a base script), found once per type.
    sealed class Messages
    {
        static readonly Dictionary<Type, Messages> byType = new Dictionary<Type, Messages>();

        readonly Type type;
        readonly Dictionary<string, Func<MonoBehaviour, object, object>> found = new Dictionary<string, Func<MonoBehaviour, object, object>>();
        internal readonly int Order;
        internal readonly Func<MonoBehaviour, object, object> Awake, Start, Update, LateUpdate, OnGUI, OnDestroy;

        Messages(Type type)
        {
            this.type = type;
            DefaultExecutionOrder order = type.GetCustomAttribute<DefaultExecutionOrder>();
            if (order != null) Order = order.order;
            Awake = Find("Awake");
            Start = Find("Start");
            Update = Find("Update");
            LateUpdate = Find("LateUpdate");
            OnGUI = Find("OnGUI");
            OnDestroy = Find("OnDestroy");
        }

        internal static Messages Of(Type type)
        {
            Messages m;
            if (!byType.TryGetValue(type, out m)) byType[type] = m = new Messages(type);
            return m;
        }

        // A delegate (script, argument) -> result, or null when the type has no such method.
        internal Func<MonoBehaviour, object, object> Find(string name)
        {
            Func<MonoBehaviour, object, object> call;
            if (found.TryGetValue(name, out call)) return call;
            for (Type t = type; call == null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && m.GetParameters().Length <= 1) { call = Compile(m); break; }
            found[name] = call;
            return call;
        }

        static Func<MonoBehaviour, object, object> Compile(MethodInfo m)
        {
            ParameterExpression script = Expression.Parameter(typeof(MonoBehaviour)), arg = Expression.Parameter(typeof(object));
            ParameterInfo[] ps = m.GetParameters();
            Expression call = ps.Length == 0
                ? Expression.Call(Expression.Convert(script, m.DeclaringType), m)
                : Expression.Call(Expression.Convert(script, m.DeclaringType), m, Expression.Convert(arg, ps[0].ParameterType));
            Expression result = m.ReturnType == typeof(void)
                ? (Expression)Expression.Block(call, Expression.Constant(null))
                : Expression.Convert(call, typeof(object));
            return Expression.Lambda<Func<MonoBehaviour, object, object>>(result, script, arg).Compile();
        }
    }
}
