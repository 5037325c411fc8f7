/*
 * Looks for a loaded BurstPQS assembly and, if its API matches, builds a run-time subclass of its
 * generic batch terrain mod closed over RoadCuttingDecal, then registers that subclass together
 * with the decal type. Register is the entry point: it calls RegisterAdapter, which builds the
 * type once through BuildAdapter and caches it in Adapter. Outcomes are remembered in static
 * flags, so a success or an exception settles every later call.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace KerbinHighways
{
    /// <summary>
    /// Optional BurstPQS integration. It is activated only after BurstPQS itself is present, without a
    /// hard dependency, and preserves KH's native fallback if the host API ever changes.
    /// </summary>
    internal static class BurstCuttingCompatibility
    {
        static bool registered, failed; internal static Type Adapter { get; private set; }
        internal static bool Register()
        {
            // An absent assembly sets neither flag, so a later call can still register once
            // BurstPQS has loaded; any exception makes the failure permanent.
            if (registered) return true; if (failed) return false;
            Assembly source = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "BurstPQS");
            if (source == null) return false;
            try { RegisterAdapter(source); registered = true; Debug.Log("[KerbinHighways] BurstPQS cutting adapter registered; native batched terrain remains available."); return true; }
            catch (Exception exception) { failed = true; Debug.LogWarning("[KerbinHighways] BurstPQS cutting compatibility unavailable; retaining native fallback: " + exception.GetBaseException().Message); return false; }
        }
        internal static Type RegisterAdapter(Assembly assembly)
        {
            // The emitted type is built only once, and repeated calls return the cached type
            // instead of defining a second dynamic assembly.
            if (Adapter != null) return Adapter;
            Type adapter = BuildAdapter(assembly);
            MethodInfo register = assembly.GetType("BurstPQS.BatchPQSMod", true).GetMethod("RegisterBatchPQSMod", new[] { typeof(Type), typeof(Type) });
            register.Invoke(null, new object[] { adapter, typeof(RoadCuttingDecal) });
            Adapter = adapter; return Adapter;
        }
        internal static Type BuildAdapter(Assembly assembly)
        {
            Type baseType = assembly.GetType("BurstPQS.BatchPQSMod`1", true).MakeGenericType(typeof(RoadCuttingDecal));
            ConstructorInfo baseConstructor = baseType.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(RoadCuttingDecal) }, null);
            MethodInfo onSetup = baseType.GetMethod("OnSetup", Type.EmptyTypes);
            MethodInfo register = assembly.GetType("BurstPQS.BatchPQSMod", true).GetMethod("RegisterBatchPQSMod", new[] { typeof(Type), typeof(Type) });
            // Every reflective lookup is checked before anything is emitted; a missing member
            // throws here, and Register catches and logs that exception.
            if (baseConstructor == null || onSetup == null || !onSetup.IsVirtual || onSetup.IsFinal || register == null) throw new NotSupportedException("BurstPQS adapter API changed.");
            AssemblyBuilder assemblyBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("KerbinHighways.BurstCuttingAdapter"), AssemblyBuilderAccess.Run);
            ModuleBuilder module = assemblyBuilder.DefineDynamicModule("Adapter");
            TypeBuilder builder = module.DefineType("KerbinHighways.BurstRoadCuttingAdapter", TypeAttributes.Public | TypeAttributes.Sealed, baseType);
            ConstructorBuilder constructor = builder.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, new[] { typeof(RoadCuttingDecal) });
            // Emits a constructor that pushes this and the decal argument and calls the base
            // constructor, so the adapter takes the decal exactly as the base does.
            ILGenerator constructorIl = constructor.GetILGenerator(); constructorIl.Emit(OpCodes.Ldarg_0); constructorIl.Emit(OpCodes.Ldarg_1); constructorIl.Emit(OpCodes.Call, baseConstructor); constructorIl.Emit(OpCodes.Ret);
            MethodBuilder setup = builder.DefineMethod("OnSetup", MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig, typeof(void), Type.EmptyTypes);
            // The override's body is a bare return, so setup on the adapter does nothing; the
            // explicit override binds it to the base OnSetup slot.
            setup.GetILGenerator().Emit(OpCodes.Ret); builder.DefineMethodOverride(setup, onSetup);
            return builder.CreateType();
        }
    }
}
