// Stand-in for MonoMod's HookGen: it rewrites no compiled method, but keeps the hooks added for each method,
// and the stand-in game's hooked methods pass every call through them.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();

        public static void Add(MethodBase method, Delegate hookDelegate)
        {
            if (!hooks.ContainsKey(method)) hooks[method] = new List<Delegate>();
            hooks[method].Add(hookDelegate);
        }

        public static void Remove(MethodBase method, Delegate hookDelegate)
        {
            if (hooks.ContainsKey(method)) hooks[method].Remove(hookDelegate);
        }

        // Each hook gets the next one in as orig, the innermost being the method's own body.
        internal static void Call<T>(MethodBase method, T self, Action<T> body)
        {
            var call = body;
            foreach (var hook in hooks.ContainsKey(method) ? hooks[method].ToArray() : new Delegate[0])
            {
                var orig = call;
                call = target => ((Action<Action<T>, T>)hook)(orig, target);
            }
            call(self);
        }
    }
}
