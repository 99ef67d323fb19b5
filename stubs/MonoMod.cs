// Stand-in for MonoMod.RuntimeDetour, and the one mechanism behind the On.* hook events too: no code is
// patched. A hookable stand-in method runs its own body through Hook.Run, which wraps that body in
// every hook given for the method, the newest outermost; each hook gets the next one in as its orig.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace MonoMod.RuntimeDetour
{
    public class Hook
    {
        private static readonly Dictionary<RuntimeMethodHandle, List<Delegate>> hooks = new Dictionary<RuntimeMethodHandle, List<Delegate>>();

        public Hook(MethodBase from, Delegate to) => Chain(from).Add(to);

        private static List<Delegate> Chain(MethodBase method) =>
            hooks.TryGetValue(method.MethodHandle, out List<Delegate> chain) ? chain : hooks[method.MethodHandle] = new List<Delegate>();

        /// <summary>
        /// Adds or removes an On.* hook on the named method of a type.
        /// </summary>
        internal static void Event(Type type, string method, Delegate hook, bool add)
        {
            MethodBase target = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            if (add)
            {
                new Hook(target, hook);
            }
            else
            {
                Chain(target).Remove(hook);
            }
        }

        /// <summary>
        /// The method's body wrapped in its hooks, to be called with the method's arguments.
        /// </summary>
        public static T Run<T>(MethodBase method, T body) where T : Delegate
        {
            Delegate chain = body;

            foreach (Delegate hook in Chain(method))
            {
                Type origType = hook.GetType().GetMethod("Invoke").GetParameters()[0].ParameterType;
                chain = Wrap(typeof(T), hook, Expression.Constant(Wrap(origType, chain)));
            }

            return (T)chain;
        }

        /// <summary>
        /// A delegate of the given type calling the target with the leading arguments, then its own.
        /// </summary>
        private static Delegate Wrap(Type type, Delegate target, params Expression[] leading)
        {
            ParameterExpression[] args = type.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();

            return Expression.Lambda(type, Expression.Invoke(Expression.Constant(target), leading.Concat(args)), args).Compile();
        }
    }
}
