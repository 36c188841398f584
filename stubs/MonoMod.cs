// Stand-in for MonoMod's hook manager, which no registry serves. Lib.Harmony does the detour: a
// prefix reroutes every call of a hooked method through its hooks, the last added outermost, each
// hook(orig, self) getting as orig the hooks before it and, under the first, the original method.
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.HookGen");
        private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();

        // Set while orig calls the original method, so that the prefix lets that one call through.
        [ThreadStatic]
        private static bool callingOriginal;

        public static void Add(MethodBase method, Delegate hook)
        {
            if (!hooks.TryGetValue(method, out var methodHooks))
            {
                hooks[method] = methodHooks = new List<Delegate>();
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(HookEndpointManager), nameof(Prefix)));
            }
            methodHooks.Add(hook);
        }

        // An equal delegate (the same method on the same target) takes the hook off.
        public static void Remove(MethodBase method, Delegate hook) => hooks[method].Remove(hook);

        private static bool Prefix(object __instance, MethodBase __originalMethod)
        {
            var methodHooks = hooks[__originalMethod];
            if (callingOriginal || methodHooks.Count == 0)
            {
                callingOriginal = false;
                return true;
            }
            Call(__originalMethod, methodHooks.Count, __instance);
            return false;
        }

        private static void Call(MethodBase method, int hookCount, object self)
        {
            if (hookCount == 0)
            {
                callingOriginal = true;
                method.Invoke(self, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
            // Action<object> stands for orig, an Action<T> of the hooked class T.
            hooks[method][hookCount - 1].DynamicInvoke(new Action<object>(next => Call(method, hookCount - 1, next)), self);
        }
    }
}
