// Replacement for MonoMod.RuntimeDetour's HookEndpointManager (not served here). It hands on to
// Lib.Harmony, which patches the method at run time: one prefix runs the method's hooks, the last
// added outermost, each with orig and the arguments. Instance methods that return void only, as
// the plug-in hooks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.HookGen.HookEndpointManager");
        private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();
        private static readonly MethodInfo prefix =
            typeof(HookEndpointManager).GetMethod(nameof(Prefix), BindingFlags.Static | BindingFlags.NonPublic);

        // Set while orig calls the method itself, so that its prefix lets the original run
        [ThreadStatic]
        private static bool callingOriginal;

        public static void Add(MethodBase method, Delegate hookDelegate)
        {
            if (!hooks.TryGetValue(method, out List<Delegate> methodHooks))
            {
                hooks[method] = methodHooks = new List<Delegate>();
                harmony.Patch(method, prefix: new HarmonyMethod(prefix));
            }

            methodHooks.Add(hookDelegate);
        }

        public static void Remove(MethodBase method, Delegate hookDelegate)
        {
            if (!hooks.TryGetValue(method, out List<Delegate> methodHooks) || !methodHooks.Remove(hookDelegate))
                return;

            if (methodHooks.Count == 0)
            {
                hooks.Remove(method);
                harmony.Unpatch(method, prefix);
            }
        }

        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            if (callingOriginal)
            {
                callingOriginal = false;
                return true;
            }

            Run(__originalMethod, hooks[__originalMethod].Count, new[] { __instance }.Concat(__args).ToArray());
            return false;
        }

        // Runs the method's first `depth` hooks, the outermost first; with none, the original
        private static void Run(MethodBase method, int depth, object[] selfAndArgs)
        {
            if (depth == 0)
            {
                callingOriginal = true;
                UnityEngine.Object.Invoke(() => method.Invoke(selfAndArgs[0], selfAndArgs.Skip(1).ToArray()));
                return;
            }

            Delegate hook = hooks[method][depth - 1];
            Type origType = hook.GetType().GetMethod("Invoke").GetParameters()[0].ParameterType;
            UnityEngine.Object.Invoke(() => hook.DynamicInvoke(new object[] { Orig(origType, method, depth - 1) }.Concat(selfAndArgs).ToArray()));
        }

        // Makes orig: a delegate of the hook's own orig type that runs the hooks beneath it
        private static Delegate Orig(Type origType, MethodBase method, int depth)
        {
            ParameterExpression[] parameters = origType.GetMethod("Invoke").GetParameters()
                .Select(parameter => Expression.Parameter(parameter.ParameterType)).ToArray();
            Action<object[]> run = selfAndArgs => Run(method, depth, selfAndArgs);
            return Expression.Lambda(origType,
                Expression.Invoke(Expression.Constant(run), Expression.NewArrayInit(typeof(object),
                    parameters.Select(parameter => Expression.Convert(parameter, typeof(object))))),
                parameters).Compile();
        }
    }
}
