// Stands in for the host compiler (the ElreVia front end), which is not part of this project: a
// plain working register manager, compiled code, front end, code adapter, scope, language model,
// settings and version manager, enough for the back end to run and for a host to drive it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.TargetSettings;

namespace PELTELOR.ElreVia.Host
{
    #region Registers
    /// <summary>
    /// Provides a working host for the back end. RegisterManager hands out the first free register
    /// of a type and marks it EverUsed; Reset clears both marks. CompiledCode attaches a pending
    /// breakpoint to the next instruction entry and records each label's defining index and the
    /// index of each entry that uses it, so UseLabel must follow the entry it marks. Generate
    /// resolves every use by the byte distance from the end of that entry to the label, then writes
    /// each entry with its offset. FrontEnd.CodeMemcopy copies 8 bytes at a time, then 4: 12 bytes
    /// take one of each, and a 2-byte rest adds an error.
    /// </summary>
    public class Register : IRegister
    {
        public Register(uint uiNum, RegisterType type) { Num = uiNum; Type = type; }
        public uint Num { get; }
        public RegisterType Type { get; }
        public Usage Usage { get; private set; }
        public bool EverUsed { get; set; }
        public void Use() { Usage = Usage.Used; EverUsed = true; }
        public void Free() { Usage = Usage.Free; }
        public override string ToString() => (Type == RegisterType.Gp ? "x" : "v") + Num;
    }

    public class RegisterManager : IRegisterManager3
    {
        private readonly List<IRegister> _registers = new List<IRegister>();

        public IRegister NextRegister { get; set; }
        public IRegister CreateRegister(uint uiNum, RegisterType type) => new Register(uiNum, type);
        public void AddRegister(IRegister reg) => _registers.Add(reg);
        public IRegister GetRegister(uint uiNum, RegisterType type) =>
            _registers.FirstOrDefault(r => r.Num == uiNum && r.Type == type);

        public IRegister AllocateRegister(RegisterType type)
        {
            IRegister reg = _registers.FirstOrDefault(r => r.Type == type && r.Usage == Usage.Free);
            reg?.Use();
            return reg;
        }

        public void FreeRegister(IRegister reg) => reg.Free();
        public bool CheckState() => _registers.All(r => r.Usage == Usage.Free);

        public void Reset()
        {
            foreach (Register reg in _registers)
            {
                reg.Free();
                reg.EverUsed = false;
            }
            NextRegister = null;
        }

        public IList GetRegisterList(RegisterType type) => _registers.Where(r => r.Type == type).ToList();

        /// <summary>Carries the inner level's EverUsed marks over to this level.</summary>
        public void RemoveClone(IRegisterManager3 regmanInner)
        {
            foreach (RegisterType type in new[] { RegisterType.Gp, RegisterType.Fpu })
                foreach (IRegister inner in regmanInner.GetRegisterList(type))
                    if (inner.EverUsed && GetRegister(inner.Num, type) is Register reg)
                        reg.EverUsed = true;
        }
    }
    #endregion

    #region Compiled code
    public class Label : IRiscLabel
    {
        public List<int> UsageList { get; } = new List<int>();
        public int[] Usages => UsageList.ToArray();
        public int InstructionIndex { get; set; } = -1;
    }

    public class Breakpoint : IBreakpoint2
    {
        public Breakpoint(IExpression expr) { Expression = expr; }
        public IExpression Expression { get; }
        public List<int> Successors { get; } = new List<int>();
        public int AreaGPRegister { get; set; }
        public int OffsetGPRegister { get; set; }
        public void AddAssemblySuccessor(int nOffset) => Successors.Add(nOffset);
    }

    public class RelocationList : IRiscRelocationList
    {
        public List<(int Offset, int Area)> Relocations { get; } = new List<(int, int)>();
        public void AddRelocation(int nOffset, int iArea) => Relocations.Add((nOffset, iArea));
    }

    /// <summary>
    /// Collects the back end's entries and labels, and turns them into bytes, relocations,
    /// breakpoints, a listing and errors.
    /// </summary>
    public class CompiledCode : IRiscCompiledCode5
    {
        private readonly IRiscBackEnd _backend;
        private readonly CodeAdapter _adapter;
        private readonly List<IRiscCompiledCodeEntry> _entries = new List<IRiscCompiledCodeEntry>();
        private readonly Dictionary<string, IRiscLabel> _labels = new Dictionary<string, IRiscLabel>();

        public CompiledCode(IRiscBackEnd backend, CodeAdapter adapter)
        {
            _backend = backend;
            _adapter = adapter;
        }

        public IList<IRiscCompiledCodeEntry> InstructionList => _entries;
        public IDictionary<string, IRiscLabel> LabelTable => _labels;
        public IBreakpoint PendingBreakpoint { get; private set; }
        public List<Breakpoint> Breakpoints { get; } = new List<Breakpoint>();
        public byte[] Code { get; private set; }
        public RelocationList Relocations { get; } = new RelocationList();
        public List<string> Errors { get; } = new List<string>();

        public int AppendEntry(IRiscCompiledCodeEntry entry)
        {
            if (PendingBreakpoint != null && entry.IsInstruction())
            {
                entry.Breakpoint = PendingBreakpoint;
                PendingBreakpoint = null;
            }
            _entries.Add(entry);
            return _entries.Count - 1;
        }

        private Label GetLabel(string stLabel)
        {
            if (!_labels.TryGetValue(stLabel, out IRiscLabel label))
                _labels[stLabel] = label = new Label();
            return (Label)label;
        }

        public string DefineLabel(string stLabel)
        {
            GetLabel(stLabel).InstructionIndex = _entries.Count;
            return stLabel;
        }

        public void UseLabel(string stLabel)
        {
            if (stLabel != null)
                GetLabel(stLabel).UsageList.Add(_entries.Count - 1);
        }

        public int GetOffset(int nIndex)
        {
            int nOffset = 0;
            for (int i = 0; i < nIndex && i < _entries.Count; i++)
                nOffset += (int)_entries[i].CodeSize;
            return nOffset;
        }

        /// <summary>Distance from the end of the using entry to the label.</summary>
        public int GetDistance(int nLabelIndex, int nUserIndex) => GetOffset(nLabelIndex) - GetOffset(nUserIndex + 1);

        public void DefineBreakpoint(IExpression expr)
        {
            Breakpoints.Add((Breakpoint)(PendingBreakpoint = new Breakpoint(expr)));
        }

        public void DefineBeforeCallBreakpoint(ICallExpression call) => DefineBreakpoint(call);

        public void Generate(ICompiledPOU cpou)
        {
            foreach (KeyValuePair<string, IRiscLabel> label in _labels)
                foreach (int nUser in label.Value.Usages)
                {
                    if (label.Value.InstructionIndex < 0)
                        Errors.Add("Label not defined: " + label.Key);
                    else if (!_entries[nUser].ResolveLabel(GetDistance(label.Value.InstructionIndex, nUser), label.Key, _backend))
                        Errors.Add("Label not resolved: " + label.Key);
                }

            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            foreach (IRiscCompiledCodeEntry entry in _entries)
            {
                int nOffset = (int)ms.Position;
                entry.WriteCode(bw, _backend);
                entry.AddRelocations(Relocations, nOffset);
                if (entry.Breakpoint != null)
                    entry.AddBreakpointSuccessors(nOffset, this);
                if (entry.ErrorMessage != null)
                    Errors.Add(entry.ErrorMessage);
            }
            bw.Flush();
            Code = ms.ToArray();
            Errors.AddRange(_adapter.Errors);
        }

        /// <summary>The listing: each entry's disassembly, a line each.</summary>
        public string Listing
        {
            get
            {
                var sb = new StringBuilder();
                uint uiOffset = 0;
                foreach (IRiscCompiledCodeEntry entry in _entries)
                {
                    var sbEntry = new StringBuilder();
                    entry.Disassemble(uiOffset, sbEntry, _backend);
                    if (sbEntry.Length > 0)
                        sb.AppendLine(sbEntry.ToString().TrimEnd());
                    uiOffset += entry.CodeSize;
                }
                return sb.ToString();
            }
        }
    }
    #endregion

    #region Front end and adapter
    /// <summary>
    /// The front end's part: creates the register manager and the compiled code, and generates
    /// code for literal constant expressions and copies through the back end.
    /// </summary>
    public class FrontEnd : IRiscFrontEnd2
    {
        private readonly IRiscBackEnd _backend;
        private readonly CodeAdapter _adapter;

        public FrontEnd(IRiscBackEnd backend, CodeAdapter adapter)
        {
            _backend = backend;
            _adapter = adapter;
        }

        public IRegisterManager3 CreateDefaultRegisterManager() => new RegisterManager();
        public IRiscCompiledCode CreateDefaultCompiledCode() => new CompiledCode(_backend, _adapter);

        public IRegister Generate(IExpression expr)
        {
            var literal = (LiteralExpression)expr;
            IRegister reg = _backend.AllocateRegister(literal.Type.Class);
            _backend.CodeLoadConstant(literal.Value, literal.Type.Class, reg);
            return reg;
        }

        public IRegister GenerateRValue(IAssignmentExpression assign) => Generate(assign.RValue);

        public void CodeStringCopy(IRegister regSrc, IRegister regDest, uint uiSize, TypeClass tc) =>
            CodeMemcopy(regSrc, regDest, uiSize);

        /// <summary>Copies 8 bytes at a time, then 4; a rest below 4 bytes is not supported.</summary>
        public void CodeMemcopy(IRegister regSrc, IRegister regDest, uint uiCount)
        {
            IRegister regTemp = _backend.AllocateRegister(TypeClass.LWORD);
            int nOffset = 0;
            foreach (TypeClass tc in new[] { TypeClass.LWORD, TypeClass.DWORD })
            {
                int nSize = _adapter.GetTypeSize(tc);
                for (; uiCount - nOffset >= nSize; nOffset += nSize)
                {
                    _backend.CodeLoad(tc, regSrc, null, nOffset, regTemp);
                    _backend.CodeStore(tc, regDest, null, nOffset, regTemp);
                }
            }
            if (nOffset != uiCount)
                _adapter.AddError("Copy of " + uiCount + " bytes not supported");
            _backend.FreeRegister(regTemp);
        }
    }

    public class CodeAdapter : ICodeAdapter4
    {
        public List<string> Errors { get; } = new List<string>();
        public ICompiledPOU CurrentPOU { get; set; }
        public IScope Scope { get; set; }

        public bool AddError(string stError)
        {
            Errors.Add(stError);
            return true;
        }

        public int GetTypeSize(TypeClass tc)
        {
            switch (tc)
            {
                case TypeClass.DWORD: case TypeClass.TypeDInt: case TypeClass.REAL: case TypeClass.PT_ENUM:
                    return 4;
                case TypeClass.LWORD: case TypeClass.LREAL: case TypeClass.POINTER: case TypeClass.TypeCppRef:
                    return 8;
                case TypeClass.STRING:
                    return 81;
                default:
                    return 0;
            }
        }

        public bool IsReal(TypeClass tc) => tc == TypeClass.REAL || tc == TypeClass.LREAL;
        public bool IsSigned(TypeClass tc) => tc == TypeClass.TypeDInt || IsReal(tc);
        public bool IsString(TypeClass tc) => tc == TypeClass.STRING;
        public bool IsScalar(TypeClass tc) => GetTypeSize(tc) is 4 or 8;
        public bool IsLType(TypeClass tc) => GetTypeSize(tc) == 8;
        public bool IsLInteger(TypeClass tc) => IsLType(tc) && !IsReal(tc);
        public bool IsCommutative(Operator op) => op == Operator.Plus;

        /// <summary>A user-defined interface type is passed like a scalar.</summary>
        public bool IsLikeScalar(IType type) =>
            type is IUserdefType udt && Scope?[udt.SignatureId]?.GetFlag(SignatureFlag.SIGNATURE_IS_INTERFACE) == true;
    }
    #endregion

    #region Language model
    public class Scope : IScope
    {
        public List<Signature> Signatures { get; } = new List<Signature>();
        public ISignature this[int nSignatureId] =>
            nSignatureId >= 0 && nSignatureId < Signatures.Count ? Signatures[nSignatureId] : null;
        public ISignature[] FindSignature(string stName) => Signatures.Where(s => s.Name == stName).ToArray();
    }

    public class Signature : ISignature
    {
        public string Name { get; set; }
        public Operator POUType { get; set; } = Operator.FUNCTION;
        public IDataLocation FPDataLocation { get; set; }
        public IVariable[] AllInputs { get; set; } = new IVariable[0];
        public IVariable[] Outputs { get; set; } = new IVariable[0];
        public HashSet<SignatureFlag> Flags { get; } = new HashSet<SignatureFlag>();
        public HashSet<string> Attributes { get; } = new HashSet<string>();
        public bool GetFlag(SignatureFlag flag) => Flags.Contains(flag);
        public bool HasAttribute(string stAttribute) => Attributes.Contains(stAttribute);
    }

    public class DataLocation : IDataLocation
    {
        public DataLocation(int nOffset, int iArea = -1) { Offset = nOffset; Area = iArea; }
        public int Offset { get; }
        public int Area { get; }
    }

    public class Variable : IVariable
    {
        public Variable(IType type, IDataLocation location) { CompiledType = type; DataLocation = location; }
        public IDataLocation DataLocation { get; }
        public IType CompiledType { get; }
    }

    public class DataType : IType
    {
        private readonly IType _deRefType;

        public DataType(TypeClass tc, IType deRefType = null, IType baseType = null)
        {
            Class = tc;
            _deRefType = deRefType;
            BaseType = baseType;
        }

        public TypeClass Class { get; }
        /// <summary>The referenced type; a type that is no reference is its own.</summary>
        public IType DeRefType => _deRefType ?? this;
        public IType BaseType { get; }
    }

    public class UserdefType : DataType, IUserdefType
    {
        public UserdefType(int nSignatureId) : base(TypeClass.TypeUserDefined) { SignatureId = nSignatureId; }
        public int SignatureId { get; }
    }

    public class LiteralExpression : IExpression
    {
        public LiteralExpression(long lValue, IType type) { Value = lValue; Type = type; }
        public long Value { get; }
        public IType Type { get; }
    }

    public class VariableExpression : IVariableExpression2
    {
        private readonly IVariable _variable;
        public VariableExpression(IVariable variable) { _variable = variable; }
        public IVariable GetVariable(IScope scope) => _variable;
    }

    public class AssignmentExpression : IAssignmentExpression
    {
        public AssignmentExpression(IExpression lvalue, IExpression rvalue, IType type)
        {
            LValue = lvalue;
            RValue = rvalue;
            Type = type;
        }
        public IExpression LValue { get; }
        public IExpression RValue { get; }
        public IType Type { get; }
    }

    public class CallExpression : ICallExpression
    {
        public CallExpression(params IAssignmentExpression[] inputAssigns) { InputAssigns = inputAssigns; }
        public IAssignmentExpression[] InputAssigns { get; }
    }

    public class CompiledPOU : ICompiledPOU5
    {
        public CompiledPOU(string stName, int nSignatureId) { Name = stName; SignatureId = nSignatureId; }
        public string Name { get; }
        public int SignatureId { get; }
        public int CodeGeneratorStackSize { get; set; }
    }
    #endregion

    #region Settings and version
    public class TargetSettings : ITargetSettings
    {
        public Dictionary<string, string> Values { get; } = new Dictionary<string, string>();
        public string GetValue(string stName) => Values.TryGetValue(stName, out string st) ? st : null;
    }

    public class TargetSetting : ITargetSetting
    {
        private readonly string _stName;
        private readonly object _defaultValue;

        public TargetSetting(string stName, object defaultValue)
        {
            _stName = stName;
            _defaultValue = defaultValue;
        }

        private string Value(ITargetSettings targetSettings) => targetSettings.GetValue(_stName);
        public bool GetBoolValue(ITargetSettings targetSettings) =>
            Value(targetSettings) is string st ? bool.Parse(st) : (bool)_defaultValue;
        public int GetIntValue(ITargetSettings targetSettings) =>
            Value(targetSettings) is string st ? int.Parse(st) : (int)_defaultValue;
        public string GetStringValue(ITargetSettings targetSettings) =>
            Value(targetSettings) ?? (string)_defaultValue;
    }

    public class TargetSettingsProvider : ITargetSettingsProvider
    {
        public ITargetSetting GetSetting(string stName, object defaultValue) => new TargetSetting(stName, defaultValue);
    }

    public class CompilerVersionManager : ICompilerVersionManager6
    {
        public CompilerVersionManager(Version version) { Version = version; }
        public Version Version { get; set; }
        public bool CompilerVersionGreaterEq(int nMajor, int nMinor, int nServicePack, int nPatch) =>
            Version >= new Version(nMajor, nMinor, nServicePack, nPatch);
    }
    #endregion
}
