// Stand-in for MonoMod.RuntimeDetour and its HookGen, which aren't served. Each method's IL hooks
// form one chain: the original IL is read with Cecil, every applied manipulator runs in order (those
// asking to come after "*" last), the result is emitted as a DynamicMethod, and one native detour,
// made by the MonoMod.Core inside Lib.Harmony's assembly, sends the original there. The private
// members keep the names the plugin's introspection reads. Method bodies with exception handlers
// aren't emitted; the game's hooked methods have none.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.Utils;
using OpCode = System.Reflection.Emit.OpCode;
using OpCodes = System.Reflection.Emit.OpCodes;
using OperandType = System.Reflection.Emit.OperandType;

namespace MonoMod.RuntimeDetour
{
    /// <summary>
    /// This stub's config carries only ID and After, while MonoMod's ILHookConfig also has Before,
    /// Priority and ManualApply.
    /// </summary>
    public struct ILHookConfig
    {
        public string ID;
        public IEnumerable<string> After;
    }

    public class ILHook : IDisposable
    {
        static readonly Dictionary<MethodBase, Context> _Map = new Dictionary<MethodBase, Context>();
        static ILHookConfig noConfig;

        bool disposed;

        public ILHook(MethodBase from, ILContext.Manipulator manipulator) : this(from, manipulator, ref noConfig) { }

        public ILHook(MethodBase from, ILContext.Manipulator manipulator, ref ILHookConfig config)
        {
            Method = from;
            Manipulator = manipulator;
            // Only a "*" in After takes effect here, and it moves the hook behind all the others;
            // any other IDs in After, and ID itself, are ignored, while MonoMod orders hooks by
            // the IDs named in Before and After.
            RunsLast = config.After?.Contains("*") == true;
            Apply();
        }

        public MethodBase Method { get; }
        public ILContext.Manipulator Manipulator { get; }
        public bool IsApplied { get; private set; }
        internal bool RunsLast { get; }

        Context _Ctx => IsApplied ? _Map[Method] : null;

        public void Apply()
        {
            if (disposed) throw new ObjectDisposedException(nameof(ILHook));
            if (IsApplied) return;
            if (!_Map.TryGetValue(Method, out Context context)) _Map[Method] = context = new Context(Method);
            context.Chain.Add(this);
            IsApplied = true;
            context.Refresh();
        }

        public void Undo()
        {
            if (!IsApplied) return;
            IsApplied = false;
            Context context = _Map[Method];
            context.Chain.Remove(this);
            if (context.Chain.Count == 0) _Map.Remove(Method);
            context.Refresh();
        }

        public void Dispose()
        {
            Undo();
            disposed = true;
        }

        sealed class Context
        {
            public readonly List<ILHook> Chain = new List<ILHook>();
            public Detour Detour;
            readonly MethodBase method;

            public Context(MethodBase method) { this.method = method; }

            public void Refresh()
            {
                DynamicMethod target = null;
                if (Chain.Count > 0)
                {
                    ILContext il = new ILContext(Reader.Read(method));
                    foreach (ILHook hook in Chain.OrderBy(h => h.RunsLast)) hook.Manipulator(il);
                    target = Emitter.Emit(il, method);
                }
                Detour?.Dispose();
                Detour = target == null ? null : new Detour(method, target);
            }
        }
    }

    /// <summary>
    /// Unlike MonoMod's Detour, this stub has no Apply, Undo or trampoline; it is active from its
    /// internal constructor until Dispose.
    /// </summary>
    public class Detour : IDisposable
    {
        static readonly Dictionary<MethodBase, List<Detour>> _DetourMap = new Dictionary<MethodBase, List<Detour>>();
        static readonly Type factories = Type.GetType("MonoMod.Core.DetourFactory, 0Harmony", true);
        static readonly object factory = factories.GetProperty("Current").GetValue(null);
        static readonly MethodInfo create = factories.GetMethods().First(m => m.Name == "CreateDetour" && m.GetParameters().Length == 4);

        readonly IDisposable native;

        internal Detour(MethodBase from, MethodBase to)
        {
            Method = from;
            Target = to;
            try
            {
                native = (IDisposable)create.Invoke(null, new object[] { factory, from, to, true });
            }
            catch (TargetInvocationException e)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            lock (_DetourMap)
            {
                if (!_DetourMap.TryGetValue(from, out List<Detour> detours)) _DetourMap[from] = detours = new List<Detour>();
                detours.Add(this);
            }
        }

        public MethodBase Method { get; }
        public MethodBase Target { get; }

        public void Dispose()
        {
            native.Dispose();
            lock (_DetourMap)
            {
                _DetourMap[Method].Remove(this);
                if (_DetourMap[Method].Count == 0) _DetourMap.Remove(Method);
            }
        }
    }

    // on-hooks aren't made by this stand-in; the type is what the plugin's checks look for
    public class Hook { }

    static class Reader
    {
        static readonly Dictionary<string, byte[]> images = new Dictionary<string, byte[]>();

        // a fresh copy of the method as its assembly holds it
        public static MethodDefinition Read(MethodBase method)
        {
            string path = method.Module.Assembly.Location;
            if (!images.TryGetValue(path, out byte[] image)) images[path] = image = File.ReadAllBytes(path);
            ModuleDefinition module = ModuleDefinition.ReadModule(new MemoryStream(image));
            Extensions.Remember(module, method.Module);
            return (MethodDefinition)module.LookupToken(method.MetadataToken);
        }
    }

    static class Emitter
    {
        static readonly Dictionary<short, OpCode> opcodes = typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(f => (OpCode)f.GetValue(null)).ToDictionary(o => o.Value);
        static readonly Dictionary<string, OpCode> longForms = opcodes.Values.ToDictionary(o => o.Name);

        public static DynamicMethod Emit(ILContext il, MethodBase original)
        {
            if (il.Body.HasExceptionHandlers) throw new NotSupportedException("exception handlers in " + original.Name);
            List<Type> parameters = original.GetParameters().Select(p => p.ParameterType).ToList();
            if (!original.IsStatic)
                parameters.Insert(0, original.DeclaringType.IsValueType ? original.DeclaringType.MakeByRefType() : original.DeclaringType);
            Type returnType = (original as MethodInfo)?.ReturnType ?? typeof(void);
            DynamicMethod target = new DynamicMethod("ILHook<" + original.DeclaringType?.FullName + "::" + original.Name + ">",
                returnType, parameters.ToArray(), original.Module, true);
            ILGenerator gen = target.GetILGenerator();
            LocalBuilder[] locals = il.Body.Variables.Select(v => gen.DeclareLocal(v.VariableType.ResolveReflection(), v.IsPinned)).ToArray();
            Dictionary<Instruction, Label> labels = il.Instrs.ToDictionary(i => i, i => gen.DefineLabel());
            int thisOffset = original.IsStatic ? 0 : 1;
            foreach (Instruction instr in il.Instrs)
            {
                gen.MarkLabel(labels[instr]);
                OpCode op = opcodes[instr.OpCode.Value];
                // code may have been inserted between a short branch and its target
                if (op.OperandType == OperandType.ShortInlineBrTarget) op = longForms[op.Name.Replace(".s", "")];
                switch (instr.Operand)
                {
                    case null: gen.Emit(op); break;
                    case Instruction to: gen.Emit(op, labels[to]); break;
                    case ILLabel label: gen.Emit(op, labels[label.Target]); break;
                    case Instruction[] table: gen.Emit(op, table.Select(t => labels[t]).ToArray()); break;
                    case VariableDefinition v: gen.Emit(op, locals[v.Index]); break;
                    case ParameterDefinition p when op.OperandType == OperandType.ShortInlineVar: gen.Emit(op, (byte)(p.Index + thisOffset)); break;
                    case ParameterDefinition p: gen.Emit(op, (short)(p.Index + thisOffset)); break;
                    case TypeReference t: gen.Emit(op, t.ResolveReflection()); break;
                    case FieldReference f: gen.Emit(op, f.ResolveReflection()); break;
                    case MethodReference m:
                        MethodBase method = m.ResolveReflection();
                        if (method is ConstructorInfo ctor) gen.Emit(op, ctor);
                        else gen.Emit(op, (MethodInfo)method);
                        break;
                    case string s: gen.Emit(op, s); break;
                    case sbyte b: gen.Emit(op, b); break;
                    case byte b: gen.Emit(op, b); break;
                    case int i: gen.Emit(op, i); break;
                    case long l: gen.Emit(op, l); break;
                    case float f: gen.Emit(op, f); break;
                    case double d: gen.Emit(op, d); break;
                    // Operands of other kinds, such as the call site of a calli, throw here, while
                    // MonoMod's IL generation emits them.
                    default: throw new NotSupportedException("operand " + instr.Operand.GetType().Name + " of " + instr);
                }
            }
            return target;
        }
    }
}

namespace MonoMod.RuntimeDetour.HookGen
{
    /// <summary>
    /// This stub has only Modify and Unmodify, while MonoMod's HookEndpointManager also has Add and
    /// Remove for On hooks.
    /// </summary>
    public static class HookEndpointManager
    {
        static readonly Dictionary<MethodBase, HookEndpoint> HookEndpointMap = new Dictionary<MethodBase, HookEndpoint>();

        public static void Modify(MethodBase method, Delegate callback)
        {
            if (!HookEndpointMap.TryGetValue(method, out HookEndpoint endpoint)) HookEndpointMap[method] = endpoint = new HookEndpoint();
            if (!endpoint.HookMap.TryGetValue(callback, out List<ILHook> hooks)) endpoint.HookMap[callback] = hooks = new List<ILHook>();
            hooks.Add(new ILHook(method, (ILContext.Manipulator)callback));
        }

        public static void Unmodify(MethodBase method, Delegate callback)
        {
            if (!HookEndpointMap.TryGetValue(method, out HookEndpoint endpoint) || !endpoint.HookMap.TryGetValue(callback, out List<ILHook> hooks))
                return;
            hooks[hooks.Count - 1].Dispose();
            hooks.RemoveAt(hooks.Count - 1);
            if (hooks.Count == 0) endpoint.HookMap.Remove(callback);
        }

        sealed class HookEndpoint
        {
            public readonly Dictionary<Delegate, List<ILHook>> HookMap = new Dictionary<Delegate, List<ILHook>>();
        }
    }
}

namespace IL.RoR2
{
    // what HookGen generates for the game's methods, for the two the plugin hooks
    public static class CharacterBody
    {
        public static event ILContext.Manipulator FixedUpdate
        {
            add => MonoMod.RuntimeDetour.HookGen.HookEndpointManager.Modify(Method, value);
            remove => MonoMod.RuntimeDetour.HookGen.HookEndpointManager.Unmodify(Method, value);
        }

        static MethodBase Method => typeof(global::RoR2.CharacterBody).GetMethod("FixedUpdate", BindingFlags.Instance | BindingFlags.NonPublic);
    }

    public static class CharacterMaster
    {
        public static event ILContext.Manipulator OnBodyStart
        {
            add => MonoMod.RuntimeDetour.HookGen.HookEndpointManager.Modify(Method, value);
            remove => MonoMod.RuntimeDetour.HookGen.HookEndpointManager.Unmodify(Method, value);
        }

        static MethodBase Method => typeof(global::RoR2.CharacterMaster).GetMethod("OnBodyStart");
    }
}
