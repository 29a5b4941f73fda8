// Stand-in for MonoMod's HookGen, which BepInEx ships: it keeps each method's hooks; MonoMod detours the method itself.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MonoMod.RuntimeDetour.HookGen {
    public static class HookEndpointManager {
        private static readonly List<(MethodBase method, Delegate hook)> hooks = new List<(MethodBase method, Delegate hook)>();

        public static void Add(MethodBase method, Delegate hook) {
            hooks.Add((method, hook));
        }

        public static void Remove(MethodBase method, Delegate hook) {
            hooks.Remove((method, hook));
        }

        // Stand-in only: runs orig through the method's hooks, the newest outermost, each given orig and self.
        internal static void Run<T>(MethodBase method, Action<T> orig, T self) {
            foreach (Delegate hook in hooks.Where(added => added.method == method).Select(added => added.hook)) {
                Action<T> inner = orig;
                orig = target => hook.DynamicInvoke(inner, target);
            }
            orig(self);
        }
    }
}
