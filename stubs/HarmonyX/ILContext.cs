// Stand-in for MonoMod.Cil's ILContext, ILCursor and ILLabel (HarmonyX's IL manipulators), over the
// served Mono.Cecil. The context turns a method's Harmony instructions into a Cecil body (locals,
// branch targets, exception handlers read from the instruction blocks), lets a manipulator edit it,
// and turns the result back; references made with Import map back to the reflected members.
extern alias lib;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;
using CecilOpCode = Mono.Cecil.Cil.OpCode;
using CodeInstruction = lib::HarmonyLib.CodeInstruction;
using EmitOpCode = System.Reflection.Emit.OpCode;
using ExceptionBlockType = lib::HarmonyLib.ExceptionBlockType;

namespace MonoMod.Cil
{
    /// <summary>
    /// Only a holder for a target instruction. ILCursor here has neither DefineLabel nor MarkLabel,
    /// which MonoMod's cursor uses to make and place labels, and branches read from Harmony code
    /// get Instruction operands, not ILLabel ones.
    /// </summary>
    internal sealed class ILLabel
    {
        public Instruction Target { get; set; }
    }

    internal sealed class ILContext
    {
        private static readonly ModuleDefinition module = ModuleDefinition.CreateModule("ILContext", ModuleKind.Dll);
        private static readonly Dictionary<short, CecilOpCode> toCecil =
            typeof(Mono.Cecil.Cil.OpCodes).GetFields().Select(f => (CecilOpCode)f.GetValue(null)!).ToDictionary(o => o.Value);
        private static readonly Dictionary<short, EmitOpCode> toEmit =
            typeof(System.Reflection.Emit.OpCodes).GetFields().Select(f => (EmitOpCode)f.GetValue(null)!).ToDictionary(o => o.Value);

        private readonly Dictionary<object, object> members = new();
        private readonly Dictionary<Instruction, CodeInstruction> origins = new();
        private readonly Dictionary<VariableDefinition, LocalBuilder> locals = new();
        private readonly ILGenerator generator;

        internal ILContext(MethodBase original, List<CodeInstruction> code, ILGenerator generator)
        {
            this.generator = generator;
            // Unlike MonoMod's ILContext, whose Method is the patched method's own definition,
            // this Method is a parameterless static void method in a scratch module shared by
            // every context. Only its body mirrors the original, so its Parameters, ReturnType and
            // DeclaringType say nothing about the original.
            Method = new MethodDefinition(original.Name, Mono.Cecil.MethodAttributes.Static, module.TypeSystem.Void);
            foreach (LocalVariableInfo local in original.GetMethodBody()?.LocalVariables ?? (IList<LocalVariableInfo>)Array.Empty<LocalVariableInfo>())
                Body.Variables.Add(new VariableDefinition(Import(local.LocalType)));
            Dictionary<Label, Instruction> labels = new();
            foreach (CodeInstruction source in code)
            {
                Instruction instruction = Instruction.Create(Mono.Cecil.Cil.OpCodes.Nop);
                instruction.OpCode = toCecil[source.opcode.Value];
                origins[instruction] = source;
                foreach (Label label in source.labels) labels[label] = instruction;
                Instrs.Add(instruction);
            }
            foreach (Instruction instruction in Instrs)
            {
                object operand = origins[instruction].operand;
                instruction.Operand = operand switch
                {
                    Label label => labels[label],
                    Label[] targets => targets.Select(l => labels[l]).ToArray(),
                    LocalBuilder local => Variable(local),
                    Type type => Import(type),
                    MethodBase method => Import(method),
                    FieldInfo field => Import(field),
                    _ => operand
                };
            }
            ReadHandlers();
        }

        public MethodDefinition Method { get; }
        public Mono.Cecil.Cil.MethodBody Body => Method.Body;
        public Collection<Instruction> Instrs => Body.Instructions;

        public TypeReference Import(Type type) => Remember(module.ImportReference(type), type);
        public MethodReference Import(MethodBase method) => Remember(module.ImportReference(method), method);
        public FieldReference Import(FieldInfo field) => Remember(module.ImportReference(field), field);

        private T Remember<T>(T reference, object member)
        {
            members[reference] = member;
            return reference;
        }

        private VariableDefinition Variable(LocalBuilder local)
        {
            while (Body.Variables.Count <= local.LocalIndex) Body.Variables.Add(new VariableDefinition(Import(local.LocalType)));
            locals[Body.Variables[local.LocalIndex]] = local;
            return Body.Variables[local.LocalIndex];
        }

        private void ReadHandlers()
        {
            Stack<List<ExceptionHandler>> open = new();
            for (int i = 0; i < Instrs.Count; i++)
                foreach (var block in origins[Instrs[i]].blocks)
                {
                    if (block.blockType == ExceptionBlockType.BeginExceptionBlock)
                    {
                        open.Push(new List<ExceptionHandler>());
                        continue;
                    }
                    if (open.Count == 0) continue;
                    List<ExceptionHandler> clauses = open.Peek();
                    if (block.blockType == ExceptionBlockType.EndExceptionBlock)
                    {
                        open.Pop();
                        if (clauses.Count > 0) clauses[^1].HandlerEnd = i + 1 < Instrs.Count ? Instrs[i + 1] : null;
                        foreach (ExceptionHandler clause in clauses) Body.ExceptionHandlers.Add(clause);
                        continue;
                    }
                    ExceptionHandler handler = new(block.blockType switch
                    {
                        ExceptionBlockType.BeginFinallyBlock => ExceptionHandlerType.Finally,
                        ExceptionBlockType.BeginFaultBlock => ExceptionHandlerType.Fault,
                        ExceptionBlockType.BeginExceptFilterBlock => ExceptionHandlerType.Filter,
                        _ => ExceptionHandlerType.Catch
                    })
                    {
                        TryStart = clauses.Count > 0 ? clauses[0].TryStart : FindTryStart(i),
                        TryEnd = clauses.Count > 0 ? clauses[0].TryEnd : Instrs[i],
                        HandlerStart = Instrs[i]
                    };
                    if (clauses.Count > 0) clauses[^1].HandlerEnd = Instrs[i];
                    clauses.Add(handler);
                }
        }

        private Instruction FindTryStart(int handler)
        {
            int depth = 0;
            for (int i = handler - 1; i >= 0; i--)
                foreach (var block in origins[Instrs[i]].blocks.AsEnumerable().Reverse())
                {
                    if (block.blockType == ExceptionBlockType.EndExceptionBlock) depth++;
                    else if (block.blockType == ExceptionBlockType.BeginExceptionBlock && depth-- == 0) return Instrs[i];
                }
            return Instrs[0];
        }

        internal List<CodeInstruction> ToInstructions()
        {
            Dictionary<Instruction, CodeInstruction> result = new();
            foreach (Instruction instruction in Instrs)
            {
                CodeInstruction code = new(toEmit[instruction.OpCode.Value]);
                if (origins.TryGetValue(instruction, out CodeInstruction source))
                {
                    code.labels.AddRange(source.labels);
                    code.blocks.AddRange(source.blocks);
                }
                result[instruction] = code;
            }
            Label LabelOf(Instruction target)
            {
                CodeInstruction code = result[target];
                if (code.labels.Count == 0) code.labels.Add(generator.DefineLabel());
                return code.labels[0];
            }
            foreach (Instruction instruction in Instrs)
                result[instruction].operand = instruction.Operand switch
                {
                    Instruction target => LabelOf(target),
                    ILLabel label => LabelOf(label.Target),
                    Instruction[] targets => targets.Select(LabelOf).ToArray(),
                    VariableDefinition variable => locals.TryGetValue(variable, out LocalBuilder local) ? local
                        : locals[variable] = generator.DeclareLocal((Type)members[variable.VariableType]),
                    MemberReference reference => members[reference],
                    _ => instruction.Operand
                };
            return Instrs.Select(i => result[i]).ToList();
        }
    }

    /// <summary>
    /// This cursor has only Goto and an untyped Emit, none of MonoMod's search or removal methods
    /// such as GotoNext or Remove. Emit stores the operand as given, so a reflected MethodBase,
    /// FieldInfo or Type passes through ToInstructions unchanged, where MonoMod's typed Emit
    /// overloads import it.
    /// </summary>
    internal sealed class ILCursor
    {
        public ILCursor(ILContext context) => Context = context;

        public ILContext Context { get; }
        public int Index { get; set; }
        public Instruction Next => Index < Context.Instrs.Count ? Context.Instrs[Index] : null;

        public ILCursor Goto(int index)
        {
            Index = index;
            return this;
        }

        public ILCursor Goto(Instruction instruction) => Goto(Context.Instrs.IndexOf(instruction));

        public ILCursor Emit(CecilOpCode opcode, object operand)
        {
            Instruction instruction = Instruction.Create(Mono.Cecil.Cil.OpCodes.Nop);
            instruction.OpCode = opcode;
            instruction.Operand = operand;
            Context.Instrs.Insert(Index++, instruction);
            return this;
        }
    }
}
