using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace CrossModCompat;

// Builders for typed callers into other mods' code. Each emits a DynamicMethod
// that calls the member directly, with a cast, unbox or box where the delegate's
// types differ from the member's.
//
// Every builder validates the signature and finishes by creating the delegate,
// so a mismatch surfaces at patch construction as a named exception instead of
// during gameplay.
internal static class ModAccess
{
    private enum Pass
    {
        Direct,
        Cast,
        Unbox,
        Box,
        OutUpcast
    }

    // Generic dynamic-method builder. The method takes the delegate's Invoke
    // parameters and returns its return type; the body emits the whole IL.
    internal static T Emit<T>(string name, Action<ILGenerator> body) where T : Delegate
    {
        var invoke = typeof(T).GetMethod("Invoke") ?? throw new ArgumentException("T is a delegate without an Invoke method.", nameof(T));
        var parameters = invoke.GetParameters().Select(p => p.ParameterType).ToArray();
        // skipVisibility lets the emitted IL reach private and internal members of other mods'
        // assemblies.
        var method = new DynamicMethod(name, invoke.ReturnType, parameters, typeof(ModAccess), skipVisibility: true);
        body(method.GetILGenerator());
        return (T)method.CreateDelegate(typeof(T));
    }

    // Typed caller for a static method or a class instance method. An instance
    // method's receiver is the delegate's first parameter. Each argument is
    // passed as is, cast or unboxed from object, and a value-type result is
    // boxed where the delegate returns object.
    internal static T Call<T>(MethodInfo method) where T : Delegate
    {
        var declaring = method.DeclaringType ?? throw Mismatch(method, "has no declaring type");
        if (method.ContainsGenericParameters)
            throw Mismatch(method, "is an open generic method");
        // An instance method of a struct needs the receiver's address, and this builder only loads
        // arguments by value.
        if (!method.IsStatic && declaring.IsValueType)
            throw Mismatch(method, "is an instance method of a struct");

        var invoke = typeof(T).GetMethod("Invoke") ?? throw new ArgumentException("T is a delegate without an Invoke method.", nameof(T));
        var source = invoke.GetParameters().Select(p => p.ParameterType).ToArray();
        var parameters = method.GetParameters();
        var targets = parameters.Select(p => p.ParameterType).ToArray();
        var outs = parameters.Select(p => p.IsOut).ToArray();
        if (!method.IsStatic)
        {
            // The receiver is passed as the first argument.
            targets = targets.Prepend(declaring).ToArray();
            // The receiver is never treated as an out parameter.
            outs = outs.Prepend(false).ToArray();
        }
        // Checked before the per-argument pass, which indexes targets by the delegate's parameter
        // positions.
        if (source.Length != targets.Length)
            throw Mismatch(method, $"takes {targets.Length} arguments, but {typeof(T).Name} passes {source.Length}");
        var arguments = source.Select((source, i) => Argument(method, source, targets[i], outs[i])).ToArray();
        var result = Result(method, method.ReturnType, invoke.ReturnType);

        return Emit<T>("CMC_" + declaring.Name + "." + method.Name, il =>
        {
            var holders = new List<(short Index, LocalBuilder Local)>();
            // The index is a short so that Ldarg is emitted with its two-byte operand. An int
            // overload would write a four-byte operand.
            for (short i = 0; i < targets.Length; i++)
            {
                // An out value that needs an upcast has no single opcode, so it goes through a
                // holder local.
                if (arguments[i] == Pass.OutUpcast)
                {
                    // The method's out type derives from the delegate's, so
                    // the method writes into a local of its own type and the
                    // value is stored through the delegate's reference after
                    // the call.
                    var holder = il.DeclareLocal(targets[i].GetElementType()!);
                    holders.Add((i, holder));
                    il.Emit(OpCodes.Ldloca, holder);
                }
                else
                {
                    il.Emit(OpCodes.Ldarg, i);
                    Convert(il, arguments[i], targets[i]);
                }
            }

            // Callvirt gives instance calls virtual dispatch and a null check on the receiver.
            il.Emit(method.IsStatic ? OpCodes.Call : OpCodes.Callvirt, method);
            Convert(il, result, method.ReturnType);

            // The holders are written back after the call, above the returned value, so that value
            // is still on the stack for Ret. Stind_Ref fits because OutUpcast is only chosen for
            // reference types.
            foreach (var (index, local) in holders)
            {
                il.Emit(OpCodes.Ldarg, index);
                il.Emit(OpCodes.Ldloc, local);
                il.Emit(OpCodes.Stind_Ref);
            }
            il.Emit(OpCodes.Ret);
        });
    }

    // Typed caller for a constructor. Arguments are converted as for Call, and
    // a value-type instance is boxed where the delegate returns object.
    internal static T New<T>(ConstructorInfo constructor) where T : Delegate
    {
        var declaring = constructor.DeclaringType ?? throw Mismatch(constructor, "has no declaring type");
        // Newobj can't run a static constructor, an abstract type or an open generic type.
        if (constructor.IsStatic || declaring.IsAbstract || declaring.ContainsGenericParameters)
            throw Mismatch(constructor, "can't create an instance");
        var invoke = typeof(T).GetMethod("Invoke") ?? throw new ArgumentException("T is a delegate without an Invoke method.", nameof(T));
        var source = invoke.GetParameters().Select(p => p.ParameterType).ToArray();
        var targets = constructor.GetParameters().Select(p => p.ParameterType).ToArray();
        if (source.Length != targets.Length)
            throw Mismatch(constructor, $"takes {targets.Length} arguments, but {typeof(T).Name} passes {source.Length}");
        // By-ref constructor parameters are rejected outright, so only value arguments are
        // converted below.
        if (Array.Exists(targets, target => target.IsByRef))
            throw Mismatch(constructor, "has a by-ref parameter");
        var arguments = source.Select((source, i) => Argument(constructor, source, targets[i], false)).ToArray();
        var result = Result(constructor, declaring, invoke.ReturnType);

        return Emit<T>("CMC_new_" + declaring.Name, il =>
        {
            for (short i = 0; i < targets.Length; i++)
            {
                il.Emit(OpCodes.Ldarg, i);
                Convert(il, arguments[i], targets[i]);
            }
            il.Emit(OpCodes.Newobj, constructor);
            // Box applies only to a struct instance returned as object. A class instance passes
            // directly.
            Convert(il, result, declaring);
            il.Emit(OpCodes.Ret);
        });
    }

    // A by-ref argument must meet a by-ref parameter and a value a value.
    private static Pass Argument(MethodBase member, Type source, Type target, bool isOut)
    {
        var byRefSource = source.IsByRef;
        var byRefTarget = target.IsByRef;
        var pass = byRefSource == byRefTarget
            ? (byRefSource ? ByRefArgument(source.GetElementType()!, target.GetElementType()!, isOut) : ValueArgument(source, target))
            : null;
        return pass ?? throw Mismatch(member, $"takes {target.Name} where the delegate passes {source.Name}");
    }

    private static Pass? ByRefArgument(Type source, Type target, bool isOut)
    {
        // The same storage passes the address through. An out parameter whose
        // type derives from the delegate's goes through a holder local.
        if (SameStorage(source, target))
            return Pass.Direct;
        // Only an out parameter qualifies, because the holder local is not loaded from the
        // caller's reference before the call.
        return isOut && IsUpcast(target, source) ? Pass.OutUpcast : null;
    }

    private static Pass? ValueArgument(Type source, Type target)
    {
        // The same storage and a reference upcast pass directly. From object,
        // a reference type is cast and a value type unboxed; anything else is
        // rejected.
        if (SameStorage(source, target) || IsUpcast(source, target))
            return Pass.Direct;
        // Cast and unbox are only emitted from object. Any other mismatch of value types is
        // rejected.
        if (source != typeof(object))
            return null;
        if (IsReference(target))
            return Pass.Cast;
        return target.IsValueType ? Pass.Unbox : null;
    }

    private static Pass Result(MethodBase member, Type actual, Type returns)
    {
        if (SameStorage(actual, returns) || IsUpcast(actual, returns))
            return Pass.Direct;
        // Reflection reports void as a value type, so it is excluded here. A void method only
        // matches a void delegate, through SameStorage.
        if (returns == typeof(object) && actual.IsValueType && actual != typeof(void))
            return Pass.Box;
        throw Mismatch(member, $"returns {actual.Name} where the delegate returns {returns.Name}");
    }

    /// <summary>
    /// An enum and its underlying type have the same IL storage, so an int-backed enum returns as
    /// int with no conversion.
    /// </summary>
    private static bool SameStorage(Type a, Type b) => a == b || (a.IsEnum && Enum.GetUnderlyingType(a) == b) || (b.IsEnum && Enum.GetUnderlyingType(b) == a);

    /// <summary>
    /// Only reference-to-reference upcasts need no IL. A struct going to an interface or object
    /// would need a box.
    /// </summary>
    private static bool IsUpcast(Type from, Type to) => IsReference(from) && IsReference(to) && to.IsAssignableFrom(from);
    private static bool IsReference(Type type) => type.IsClass || type.IsInterface;

    private static void Convert(ILGenerator il, Pass pass, Type type)
    {
        // Direct emits nothing.
        switch (pass)
        {
            case Pass.Cast: il.Emit(OpCodes.Castclass, type); break;
            case Pass.Unbox: il.Emit(OpCodes.Unbox_Any, type); break;
            case Pass.Box: il.Emit(OpCodes.Box, type); break;
            case Pass.OutUpcast: throw new InvalidOperationException("OutUpcast is handled directly by Call.");
        }
    }

    /// <summary>
    /// For example "Ns.Type.Get takes 2 arguments, but Func`2 passes 1.".
    /// </summary>
    private static ArgumentException Mismatch(MethodBase member, string problem) => new($"{member.DeclaringType?.FullName}.{member.Name} {problem}.", nameof(member));

    // Typed access to an instance field of a boxed struct: the box is
    // unboxed in place and the field loaded or stored directly.
    internal static Func<object, F> BoxedGetter<F>(FieldInfo field)
    {
        var declaring = StructField<F>(field);
        return Emit<Func<object, F>>("CMC_get_" + declaring.Name + "." + field.Name, il =>
        {
            il.Emit(OpCodes.Ldarg_0);
            // Unbox, not Unbox_Any, yields a pointer into the box. The setter therefore changes
            // the boxed value in place, not a copy.
            il.Emit(OpCodes.Unbox, declaring);
            il.Emit(OpCodes.Ldfld, field);
            il.Emit(OpCodes.Ret);
        });
    }

    internal static Action<object, F> BoxedSetter<F>(FieldInfo field)
    {
        var declaring = StructField<F>(field);
        return Emit<Action<object, F>>("CMC_set_" + declaring.Name + "." + field.Name, il =>
        {
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Unbox, declaring);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Stfld, field);
            il.Emit(OpCodes.Ret);
        });
    }

    private static Type StructField<F>(FieldInfo field)
    {
        // The field type must equal F exactly, because Ldfld and Stfld perform no conversion.
        if (field.IsStatic || field.DeclaringType is not { IsValueType: true } declaring || field.FieldType != typeof(F))
            throw new ArgumentException($"{field.DeclaringType?.FullName}.{field.Name} is not an instance {typeof(F).Name} field of a struct.", nameof(field));
        return declaring;
    }
}
