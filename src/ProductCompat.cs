using System;
using System.Reflection;
using Mafi;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;

namespace GameplayPP;

/// <summary>
/// Shim for the CountableProductProto constructor.
///
/// The graphics object is built from
///   CountableProductProto.Gfx(string prefabPath, Option&lt;string&gt; iconPath,
///                             CountableProductStackingMode packingMode)
///
/// Newer layout (Gfx as third parameter):
///   .ctor(ProductProto.ID, Proto.Str, Gfx, Quantity, bool, ...)
///
/// Older layout (Quantity as third parameter):
///   .ctor(ProductProto.ID, Proto.Str, Quantity, bool, Gfx, ...)
///
/// We construct via reflection so the same call site works on either.
/// </summary>
public static class ProductCompat
{
    private static ConstructorInfo   s_countableGfxCtor;
    private static ConstructorInfo   s_countableCtor;
    private static bool              s_countableCtorIsNew;
    private static bool              s_countableInit;

    /// <summary>
    /// Binding happens once per process. Both constructors are chosen by parameter types rather
    /// than by name or arity.
    /// </summary>
    private static void InitCountable()
    {
        if (s_countableInit) return;

        // CountableProductProto.Gfx constructor taking (string, Option<string>, CountableProductStackingMode).
        var gfxType = typeof(CountableProductProto.Gfx);
        foreach (var c in gfxType.GetConstructors())
        {
            var ps = c.GetParameters();
            // Only the first three parameters must match. Any extra Gfx parameters are filled with
            // defaults by InvokeCtor.
            if (ps.Length >= 3 && ps[0].ParameterType == typeof(string)
                && ps[1].ParameterType == typeof(Option<string>)
                && ps[2].ParameterType == typeof(CountableProductStackingMode))
            { s_countableGfxCtor = c; break; }
        }

        foreach (var c in typeof(CountableProductProto).GetConstructors())
        {
            var ps = c.GetParameters();
            // The type of the third parameter tells the two layouts apart. The first constructor
            // that matches either layout wins.
            if (ps.Length < 5) continue;
            if (ps[2].ParameterType == gfxType) { s_countableCtor = c; s_countableCtorIsNew = true; break; }
            if (ps[2].ParameterType == typeof(Quantity)) { s_countableCtor = c; s_countableCtorIsNew = false; break; }
        }

        s_countableInit = true;
    }

    public static CountableProductProto CreateCountable(
        ProductProto.ID id, Proto.Str strings,
        string prefabPath, Option<string> iconPath,
        CountableProductStackingMode packingMode,
        Quantity maxPerTransportedProduct, bool isStorable)
    {
        InitCountable();

        object gfx = InvokeCtor(s_countableGfxCtor, new object[] {
            prefabPath, iconPath, packingMode });

        // The argument order must follow the layout picked in InitCountable. Only the first five
        // parameters are supplied positionally.
        object[] args = s_countableCtorIsNew
            ? new object[] { id, strings, gfx, maxPerTransportedProduct, isStorable }
            : new object[] { id, strings, maxPerTransportedProduct, isStorable, gfx };

        return (CountableProductProto)InvokeCtor(s_countableCtor, args);
    }

    // Supplies the given leading args and fills the rest with declared defaults (like
    // C#'s optional-argument behavior). Parameters without a declared default get null,
    // or the type's default value for non-nullable value types.
    private static object InvokeCtor(ConstructorInfo ctor, params object[] leading)
    {
        var ps = ctor.GetParameters();
        var args = new object[ps.Length];
        for (int i = 0; i < ps.Length; i++)
        {
            // Leading arguments are positional, so their order must match the constructor's
            // parameter order exactly.
            if (i < leading.Length) { args[i] = leading[i]; continue; }
            object def = ps[i].HasDefaultValue ? ps[i].DefaultValue : null;
            // A value-type parameter with no usable default gets a boxed zero of its type instead
            // of null.
            if (def == null && ps[i].ParameterType.IsValueType
                && Nullable.GetUnderlyingType(ps[i].ParameterType) == null)
                def = Activator.CreateInstance(ps[i].ParameterType);
            args[i] = def;
        }
        return ctor.Invoke(args);
    }
}
