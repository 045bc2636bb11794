using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace HolyHolyHoly;

// decides whether calling a method off the main thread is known to be safe.
//
// the verdict is cached per (module, token, generic arguments) until Clear is called.
internal sealed class NativeAnalyzer
{
    // classification of a method with no managed body we can walk; null means "walk it"
    public Func<MethodBase, Verdict> Override;

    // extra callees of a method that the caller resolves itself
    public Func<MethodBase, IEnumerable<MethodBase>> ExtraTargets;

    // tells the caller which types an analyzed body touched
    public Action<Type> OnTypeTouched;

    public int MaxDepth = 48;

    private readonly Dictionary<string, Verdict> memo = new Dictionary<string, Verdict>();
    private readonly Dictionary<string, int> onStack = new Dictionary<string, int>(); // key -> depth

    public void Clear()
    {
        memo.Clear();
        onStack.Clear();
    }

    public Verdict Analyze(MethodBase method)
    {
        onStack.Clear();
        return Visit(method, 0, out _);
    }

    // `low` is the shallowest in-progress ancestor this subgraph reached, or
    // int.MaxValue if it reached none
    private Verdict Visit(MethodBase m, int depth, out int low)
    {
        low = int.MaxValue;
        string key = Key(m);
        if (memo.TryGetValue(key, out Verdict v))
            return v; // only definitive verdicts are ever stored

        // A method already on the stack is assumed safe here; `low` records how far up the cycle
        // reaches so the caller does not memoize a verdict that rests on this guess.
        if (onStack.TryGetValue(key, out int back))
        {
            low = back;
            return Verdict.Safe; // being inside the cycle means it is safe
        }

        // Past MaxDepth the method is memoized unsafe, so a later shallower visit of the same key
        // still gets the unsafe verdict.
        if (depth > MaxDepth)
        {
            var tooDeep = Verdict.No("call chain too deep to verify at " + Describe(m));
            memo[key] = tooDeep;
            return tooDeep;
        }

        // Bodiless, native and whitelisted methods are decided without walking, and their verdict
        // never depends on a cycle, so it is memoized at once.
        Verdict own = Classify(m);
        if (own != null)
        {
            memo[key] = own;
            return own;
        }

        // Recorded before walking callees so recursion back into this method is seen as a cycle
        // rather than walked again.
        onStack[key] = depth;
        Verdict result = Verdict.Safe;
        try
        {
            foreach (var callee in Callees(m))
            {
                var sub = Visit(callee, depth + 1, out int subLow);
                if (subLow < low) low = subLow;
                if (sub.Unsafe)
                {
                    result = Verdict.No(Describe(m) + " -> " + sub.Reason);
                    break;
                }
            }
            if (!result.Unsafe && ExtraTargets != null)
                foreach (var callee in ExtraTargets(m))
                {
                    if (callee == null) continue;
                    var sub = Visit(callee, depth + 1, out int subLow);
                    if (subLow < low) low = subLow;
                    if (sub.Unsafe)
                    {
                        result = Verdict.No(Describe(m) + " => " + sub.Reason);
                        break;
                    }
                }
        }
        catch (StaticWriteException e)
        {
            result = Verdict.No(Describe(m) + " -> " + e.Message);
        }
        catch (Exception e)
        {
            // one body that cannot be read only makes that method unsafe
            result = Verdict.No("could not analyze " + Describe(m) + " (" + e.GetType().Name + ": " + e.Message + ")");
        }
        // Removed before memoizing so a later visit from another path starts fresh instead of
        // hitting a stale cycle entry.
        onStack.Remove(key);

        // A cycle that only reaches this method or below is closed once this method is done, so
        // the caller sees no open cycle from here.
        if (!(low < depth))
        {
            // no cycle reaches above this method, so its verdict does not depend on the caller
            low = int.MaxValue;
        }
        // an unsafe verdict is absolute; a safe one is definitive only if no open cycle
        // above this method contributed to it
        if (result.Unsafe || low == int.MaxValue)
        {
            memo[key] = result;
        }
        return result;
    }

    // ---- classification of out-edges and bodiless methods ------------------

    private Verdict Classify(MethodBase m)
    {
        // The caller's override wins over every built-in rule, including the whitelist.
        var over = Override?.Invoke(m);
        if (over != null) return over;

        var td = m.DeclaringType;
        string asm = td?.Assembly.GetName().Name ?? "";
        string type = td?.FullName ?? "";

        if (IsWhitelisted(type, m.Name)) return Verdict.Safe;

        var bcl = IsBcl(asm);
        var impl = m.MethodImplementationFlags;

        // Native entry points in BCL assemblies count as safe; native code anywhere else is unsafe
        // since it cannot be walked.
        if ((impl & MethodImplAttributes.InternalCall) != 0 ||
            (m.Attributes & MethodAttributes.PinvokeImpl) != 0)
        {
            return bcl ? Verdict.Safe : Verdict.No("native " + Describe(m));
        }

        // Runtime-implemented members are the delegate constructor, Invoke and the async Begin/End
        // pair.
        if ((impl & MethodImplAttributes.CodeTypeMask) == MethodImplAttributes.Runtime)
        {
            // runtime-provided delegate members: everything but Invoke is safe, since
            // Invoke runs a target that cannot be seen from here
            if (!m.IsConstructor && m.Name != "Invoke") return Verdict.Safe;
            return m.IsConstructor ? Verdict.Safe : Verdict.No("opaque delegate call " + Describe(m));
        }

        // bodiless: the runtime implements it
        if (bcl) return Verdict.Safe;

        // abstract with no body of its own: the override cannot be resolved without an instance
        if (m.IsAbstract) return Verdict.Safe;

        return null; // walk it
    }

    // assemblies whose code every thread may run
    public static bool IsBcl(string asm) =>
        asm == "mscorlib" || asm == "netstandard" || asm == "System" ||
        asm.StartsWith("System.", StringComparison.Ordinal) || asm == "Microsoft.CSharp";

    /// <summary>
    /// Not used by the analyzer itself; exposed for callers.
    /// </summary>
    public static bool IsUnity(string asm) =>
        asm.StartsWith("UnityEngine", StringComparison.Ordinal) ||
        asm.StartsWith("Unity.", StringComparison.Ordinal);

    // members treated as pure reads of values that are not mutated after load
    private static bool IsWhitelisted(string type, string name)
    {
        // Matched by full type name, so a same-named type in another assembly is whitelisted too.
        switch (type)
        {
            case "UnityEngine.Mathf":
            case "UnityEngine.Vector2":
            case "UnityEngine.Vector3":
            case "UnityEngine.Vector4":
            case "UnityEngine.Vector2Int":
            case "UnityEngine.Vector3Int":
            case "UnityEngine.Quaternion":
            case "UnityEngine.Matrix4x4":
            case "UnityEngine.Color":
            case "UnityEngine.Color32":
            case "UnityEngine.Bounds":
            case "UnityEngine.Rect":
                return true;
            case "UnityEngine.Debug":
                return name.StartsWith("Log", StringComparison.Ordinal) || name.StartsWith("Assert", StringComparison.Ordinal);
            case "UnityEngine.Object":
                return name == "op_Implicit" || name == "op_Equality" || name == "op_Inequality" ||
                       name == "CompareBaseObjects" || name == "IsNativeObjectAlive" || name == "GetCachedPtr" ||
                       name == "Equals" || name == "GetHashCode";
            case "RoR2.ItemDef":
                return name == "get_itemIndex";
            case "RoR2.EquipmentDef":
                return name == "get_equipmentIndex";
            case "RoR2.CharacterBody":
                return name == "get_master";
            default:
                return false;
        }
    }

    // ---- edges -------------------------------------------------------------

    private IEnumerable<MethodBase> Callees(MethodBase m)
    {
        // Abstract or extern methods have no body and yield no callees, which counts as safe.
        MethodBody body = m.GetMethodBody();
        if (body == null) yield break;
        byte[] il = body.GetILAsByteArray();
        if (il == null) yield break;

        var module = m.Module;
        // resolve generic definitions against the receiver's type arguments
        var typeArgs = m.DeclaringType?.IsGenericType == true ? m.DeclaringType.GetGenericArguments() : null;
        var methodArgs = m.IsGenericMethod && !m.IsConstructor ? m.GetGenericArguments() : null;
        for (int i = 0; i < il.Length;)
        {
            byte op = il[i++];
            // 0xFE is the prefix of every two-byte opcode; the second byte indexes its own table.
            OpCode code = op == 0xFE ? TwoByte[il[i++]] : OneByte[op];
            int size = OperandSize(code.OperandType, il, i);

            if (code.OperandType == OperandType.InlineMethod)
            {
                // Operands are little-endian, which matches BitConverter on the platforms Unity
                // runs on.
                int token = BitConverter.ToInt32(il, i);
                MethodBase target = null;
                try { target = module.ResolveMethod(token, typeArgs, methodArgs); }
                catch (Exception) { }
                // An unresolvable call target surfaces as an exception, which Visit turns into an
                // unsafe verdict for this method.
                if (target == null) throw new InvalidOperationException("unresolvable method token 0x" + token.ToString("X8"));
                if (target.DeclaringType != null) OnTypeTouched?.Invoke(target.DeclaringType);
                yield return target;
            }
            else if (code.OperandType == OperandType.InlineField)
            {
                int token = BitConverter.ToInt32(il, i);
                FieldInfo field = null;
                try { field = module.ResolveField(token, typeArgs, methodArgs); }
                catch (Exception) { }
                // A static store or address whose field can't be resolved can't be shown safe, so
                // it is unsafe like an unresolvable call target.
                if (field == null && (code.Value == OpCodes.Stsfld.Value || code.Value == OpCodes.Ldsflda.Value))
                    throw new InvalidOperationException("unresolvable field token 0x" + token.ToString("X8"));
                // Instance fields are ignored; only static fields count as shared state.
                if (field != null && field.IsStatic)
                {
                    if (field.DeclaringType != null) OnTypeTouched?.Invoke(field.DeclaringType);
                    // only a *write*, or an address taken of a writable field, is shared mutable state
                    bool write = code.Value == OpCodes.Stsfld.Value ||
                                 (code.Value == OpCodes.Ldsflda.Value && !field.IsInitOnly);
                    // Thread-static fields are per thread and so never count as shared writes.
                    if (write && IsSharedStatic(field)) throw new StaticWriteException(field);
                }
            }
            // The operand is skipped after being read, so i always lands on the next opcode.
            i += size;
        }
    }

    // a static every thread sees, outside the BCL, whose writes are shared mutable state
    public static bool IsSharedStatic(FieldInfo field) =>
        field.GetCustomAttributes(typeof(ThreadStaticAttribute), false).Length == 0 &&
        !IsBcl(field.DeclaringType?.Assembly.GetName().Name ?? "");

    private sealed class StaticWriteException : Exception
    {
        public StaticWriteException(FieldInfo f) : base("writes shared static " + f.DeclaringType?.Name + "." + f.Name) { }
    }

    // ---- IL operand sizes --------------------------------------------------

    private static int OperandSize(OperandType t, byte[] il, int at)
    {
        switch (t)
        {
            case OperandType.InlineNone: return 0;
            case OperandType.ShortInlineBrTarget:
            case OperandType.ShortInlineI:
            case OperandType.ShortInlineVar: return 1;
            case OperandType.InlineVar: return 2;
            case OperandType.InlineI8:
            case OperandType.InlineR: return 8;
            case OperandType.InlineSwitch:
                // A switch operand is a 4-byte count followed by that many 4-byte targets; with 3
                // targets it is 4 + 12 = 16 bytes.
                return 4 + 4 * BitConverter.ToInt32(il, at);
            // Covers tokens, 32-bit constants, long branch targets and InlineSig.
            default: return 4;
        }
    }

    private static OpCode[] oneByte, twoByte;
    private static OpCode[] OneByte { get { if (oneByte == null) BuildTables(); return oneByte; } }
    private static OpCode[] TwoByte { get { if (twoByte == null) BuildTables(); return twoByte; } }

    private static void BuildTables()
    {
        // Both tables are built locally and published only when complete, so a racing reader never
        // sees a half-filled table.
        var one = new OpCode[256];
        var two = new OpCode[256];
        foreach (var f in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
        {
            // OpCodes also exposes non-OpCode statics, which are skipped.
            if (f.GetValue(null) is not OpCode code) continue;
            ushort v = (ushort)code.Value;
            if (code.Size == 1) one[v] = code;
            else if (v >> 8 == 0xFE) two[v & 0xFF] = code;
        }
        twoByte = two;
        oneByte = one;
    }

    public sealed class Verdict
    {
        public readonly bool Unsafe;
        public readonly string Reason;
        public Verdict(bool isUnsafe, string reason) { Unsafe = isUnsafe; Reason = reason; }
        public static Verdict No(string reason) => new Verdict(true, reason);
        public static readonly Verdict Safe = new Verdict(false, null);
    }

    public static string Describe(MethodBase m) => (m.DeclaringType?.Name ?? "?") + "." + m.Name;

    /// <summary>
    /// The key combines module id and token so methods from different modules never collide.
    /// </summary>
    private static string Key(MethodBase m)
    {
        // generic instantiations share a token, so their arguments are part of the key
        string k = m.Module.ModuleVersionId.ToString("N") + ":" + m.MetadataToken.ToString("X");
        if (m.DeclaringType != null && m.DeclaringType.IsGenericType)
            k += "<" + string.Join(",", Array.ConvertAll(m.DeclaringType.GetGenericArguments(), t => t.FullName ?? t.Name)) + ">";
        if (m.IsGenericMethod && !m.IsConstructor)
            k += "[" + string.Join(",", Array.ConvertAll(m.GetGenericArguments(), t => t.FullName ?? t.Name)) + "]";
        return k;
    }
}
