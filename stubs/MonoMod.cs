// Stand-in for MonoMod's detours. Machine code can't be patched here, so each hookable stand-in method
// runs through Hook.Run: every hook applied to it gets an orig that runs the rest of the chain and
// finally the method's own body.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace MonoMod.RuntimeDetour
{
    public class Hook
    {
        private static readonly Dictionary<MethodBase, List<Delegate>> applied = new Dictionary<MethodBase, List<Delegate>>();
        private readonly MethodBase from;
        private readonly Delegate to;

        public Hook(MethodBase from, Delegate to) { this.from = from; this.to = to; }

        public void Apply()
        {
            if (!applied.TryGetValue(from, out var hooks)) applied[from] = hooks = new List<Delegate>();
            hooks.Add(to);
        }

        // args start with the instance; the last hook applied runs first.
        public static object Run(MethodBase method, Func<object[], object> body, params object[] args)
        {
            return applied.TryGetValue(method, out var hooks) ? Call(hooks, hooks.Count - 1, body, args) : body(args);
        }

        private static object Call(List<Delegate> hooks, int i, Func<object[], object> body, object[] args)
        {
            if (i < 0) return body(args);
            var origType = hooks[i].GetType().GetMethod("Invoke").GetParameters()[0].ParameterType;
            var invoke = origType.GetMethod("Invoke");
            var parameters = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            Func<object[], object> next = a => Call(hooks, i - 1, body, a);
            Expression call = Expression.Invoke(Expression.Constant(next), Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object)))));
            var orig = Expression.Lambda(origType, invoke.ReturnType == typeof(void) ? call : Expression.Convert(call, invoke.ReturnType), parameters).Compile();
            try
            {
                return hooks[i].DynamicInvoke(new object[] { orig }.Concat(args).ToArray());
            }
            catch (TargetInvocationException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
    }
}

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        public static void Add(MethodBase method, Delegate hookDelegate) => new Hook(method, hookDelegate).Apply();
    }
}
