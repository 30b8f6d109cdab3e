/*
 * Lets mod code create and register a recipe through either builder API that the game exposes.
 * Init resolves the needed methods by reflection once, guarded by s_init, and every public call
 * runs it first. Start returns a State, and Finish must receive that same State. In the new shape
 * Finish calls BuildAndAdd and then BindTo with the machine and duration. In the old shape it sets
 * the duration and then calls BuildAndAdd.
 */
using System;
using System.Reflection;
using Mafi;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Mods;

namespace GameplayPP;

/// <summary>
/// Runtime shim for the recipe API. The game's `RecipeProtoBuilder` exists in two shapes.
/// We bind to both shapes and pick at runtime so the same mod DLL works with either.
///
/// Old shape:
///   Start(string                title,
///         RecipeProto.ID        recipeId,
///         MachineProto          machine)               : State
///   State.SetDuration(Duration)
///
/// New shape:
///   Start(RecipeProto.ID        recipeId)              : State
///   BuildAndAdd() result: BindTo(MachineProto, Duration, ...)
///          — looked up by name + parameter inspection.
/// </summary>
public static class RecipeCompat
{
    private static bool         s_init;
    private static bool         s_isNew;

    private static MethodInfo   s_startNew;
    private static MethodInfo   s_startOld;
    private static MethodInfo   s_buildAndAdd;
    private static MethodInfo   s_setDuration;          // old shape
    private static MethodInfo   s_bindTo;               // new shape

    private static void Init()
    {
        if (s_init) return;

        var protoBuilderT = typeof(RecipeProtoBuilder);
        s_startNew = protoBuilderT.GetMethod("Start",
            new[] { typeof(RecipeProto.ID) });                 // 1 arg ⇒ new shape
        s_startOld = protoBuilderT.GetMethod("Start",
            new[] { typeof(string), typeof(RecipeProto.ID), typeof(MachineProto) });
        // The shape is chosen only by whether a one-argument Start exists.
        s_isNew = s_startNew != null;

        var stateT = typeof(RecipeProtoBuilder.State);
        s_buildAndAdd = stateT.GetMethod("BuildAndAdd",
            BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);

        if (s_isNew)
        {
            // The first BindTo on BuildAndAdd's return type whose first two parameters are
            // MachineProto and Duration wins.
            foreach (var m in s_buildAndAdd.ReturnType.GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (m.Name != "BindTo") continue;
                var ps = m.GetParameters();
                if (ps.Length >= 2
                    && ps[0].ParameterType == typeof(MachineProto)
                    && ps[1].ParameterType == typeof(Duration))
                { s_bindTo = m; break; }
            }
        }
        else
        {
            s_setDuration = stateT.GetMethod("SetDuration", new[] { typeof(Duration) });
        }

        s_init = true;
    }

    public static RecipeProtoBuilder.State Start(
        ProtoRegistrator registrator,
        RecipeProto.ID recipeId,
        string title,
        MachineProto machine)
    {
        Init();
        var b = registrator.RecipeProtoBuilder;
        // In the new shape, title and machine are not passed here; the machine is only used later
        // by Finish.
        return (RecipeProtoBuilder.State)(s_isNew
            ? s_startNew.Invoke(b, new object[] { recipeId })
            : s_startOld.Invoke(b, new object[] { title, recipeId, machine }));
    }

    public static void Finish(RecipeProtoBuilder.State state, MachineProto machine, Duration duration)
    {
        Init();
        if (s_isNew)
        {
            var bs     = s_buildAndAdd.Invoke(state, null);
            var ps     = s_bindTo.GetParameters();
            var args   = new object[ps.Length];
            args[0] = machine;
            args[1] = duration;
            // For example, BindTo(MachineProto, Duration, int, bool) receives (machine, duration,
            // 1, false).
            for (int i = 2; i < ps.Length; i++)               // fill remaining params
            {
                var pt = ps[i].ParameterType;
                if (pt == typeof(int))                            args[i] = 1;
                else if (Nullable.GetUnderlyingType(pt) != null)  args[i] = null;
                else if (pt.IsValueType)                          args[i] = Activator.CreateInstance(pt);
                else                                              args[i] = null;
            }
            s_bindTo.Invoke(bs, args);
        }
        else
        {
            // Duration must be set before BuildAndAdd. The machine argument is unused on this path
            // because the old Start already took it.
            s_setDuration.Invoke(state, new object[] { duration });
            s_buildAndAdd.Invoke(state, null);
        }
    }
}
