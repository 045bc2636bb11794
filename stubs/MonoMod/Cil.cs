// Stand-in for MonoMod.Utils and MonoMod.Cil, which aren't served: the IL editing surface the plugin
// and R2API use, over Mono.Cecil, and the way back from Cecil references to reflection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;
using MonoMod.Utils;
using MethodBody = Mono.Cecil.Cil.MethodBody;

namespace MonoMod.Utils
{
    public static class Extensions
    {
        // references made by ILContext.Import carry no token, so they remember what they stand for
        static readonly ConditionalWeakTable<MemberReference, MemberInfo> imported = new ConditionalWeakTable<MemberReference, MemberInfo>();
        // the loaded module each module read by Cecil was read from, for its tokens
        static readonly ConditionalWeakTable<ModuleDefinition, Module> modules = new ConditionalWeakTable<ModuleDefinition, Module>();

        internal static T Remember<T>(T reference, MemberInfo member) where T : MemberReference
        {
            imported.AddOrUpdate(reference, member);
            return reference;
        }

        internal static void Remember(ModuleDefinition definition, Module module) => modules.AddOrUpdate(definition, module);

        public static Type ResolveReflection(this TypeReference type)
        {
            if (imported.TryGetValue(type, out MemberInfo known)) return (Type)known;
            switch (type)
            {
                case GenericInstanceType generic:
                    return generic.ElementType.ResolveReflection().MakeGenericType(generic.GenericArguments.Select(ResolveReflection).ToArray());
                case ArrayType array:
                    return array.IsVector ? array.ElementType.ResolveReflection().MakeArrayType() : array.ElementType.ResolveReflection().MakeArrayType(array.Rank);
                case ByReferenceType byRef:
                    return byRef.ElementType.ResolveReflection().MakeByRefType();
                case PointerType pointer:
                    return pointer.ElementType.ResolveReflection().MakePointerType();
                case TypeSpecification other:   // pinned and modified types
                    return other.ElementType.ResolveReflection();
                case GenericParameter _:
                    throw new NotSupportedException("generic parameters aren't resolved: " + type.FullName);
            }
            if (type.DeclaringType != null)
                return type.DeclaringType.ResolveReflection().GetNestedType(type.Name, BindingFlags.Public | BindingFlags.NonPublic);
            string assembly = type.Scope is ModuleDefinition module ? module.Assembly.FullName : ((AssemblyNameReference)type.Scope).FullName;
            return Type.GetType(type.FullName + ", " + assembly, true);
        }

        public static MethodBase ResolveReflection(this MethodReference method) => (MethodBase)Resolve(method);

        public static FieldInfo ResolveReflection(this FieldReference field) => (FieldInfo)Resolve(field);

        static MemberInfo Resolve(MemberReference reference)
        {
            if (imported.TryGetValue(reference, out MemberInfo known)) return known;
            if (!modules.TryGetValue(reference.Module, out Module module))
                throw new NotSupportedException("not read through an ILHook: " + reference.FullName);
            return module.ResolveMember(reference.MetadataToken.ToInt32());
        }
    }
}

namespace MonoMod.Cil
{
    /// <summary>
    /// MonoMod's MoveType also has AfterLabel, which this stub lacks.
    /// </summary>
    public enum MoveType { Before, After }

    public sealed class ILLabel
    {
        public Instruction Target;
    }

    public class ILContext
    {
        public delegate void Manipulator(ILContext il);

        /// <summary>
        /// This constructor is internal here, while MonoMod's ILContext constructor is public.
        /// </summary>
        internal ILContext(MethodDefinition method) { Method = method; }

        public MethodDefinition Method { get; }
        public MethodBody Body => Method.Body;
        public Collection<Instruction> Instrs => Method.Body.Instructions;
        public ModuleDefinition Module => Method.Module;

        public MethodReference Import(MethodBase method) => Extensions.Remember(Module.ImportReference(method), method);
        public FieldReference Import(FieldInfo field) => Extensions.Remember(Module.ImportReference(field), field);
        public TypeReference Import(Type type) => Extensions.Remember(Module.ImportReference(type), type);
    }

    public class ILCursor
    {
        int index;
        // labels marked here that the next emitted instruction takes over
        readonly List<ILLabel> pending = new List<ILLabel>();

        public ILCursor(ILContext context) { Context = context; }

        public ILContext Context { get; }
        public Instruction Next => index < Context.Instrs.Count ? Context.Instrs[index] : null;

        public int Index
        {
            get => index;
            set
            {
                index = value;
                pending.Clear();
            }
        }

        public bool TryGotoNext(params Func<Instruction, bool>[] predicates)
        {
            Collection<Instruction> instrs = Context.Instrs;
            for (int i = index; i + predicates.Length <= instrs.Count; i++)
            {
                if (predicates.Select((match, k) => match(instrs[i + k])).All(matched => matched))
                {
                    Index = i;
                    return true;
                }
            }
            return false;
        }

        public ILCursor Goto(Instruction instruction, MoveType moveType = MoveType.Before)
        {
            Index = Context.Instrs.IndexOf(instruction) + (moveType == MoveType.After ? 1 : 0);
            return this;
        }

        public ILLabel DefineLabel() => new ILLabel();

        public void MarkLabel(ILLabel label)
        {
            label.Target = Next;
            pending.Add(label);
        }

        public ILCursor Emit(OpCode opcode, object operand = null)
        {
            switch (operand)
            {
                case MethodBase method: operand = Context.Import(method); break;
                case FieldInfo field: operand = Context.Import(field); break;
                case Type type: operand = Context.Import(type); break;
            }
            Instruction instruction = Instruction.Create(OpCodes.Nop);
            instruction.OpCode = opcode;
            instruction.Operand = operand;
            Context.Instrs.Insert(index, instruction);
            foreach (ILLabel label in pending) label.Target = instruction;
            Index = index + 1;
            return this;
        }
    }

    public static class ILPatternMatchingExt
    {
        public static bool MatchCallOrCallvirt(this Instruction instr, MethodBase method)
        {
            if ((instr.OpCode != OpCodes.Call && instr.OpCode != OpCodes.Callvirt) || !(instr.Operand is MethodReference reference))
                return false;
            try
            {
                return reference.ResolveReflection().MethodHandle == method.MethodHandle;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
