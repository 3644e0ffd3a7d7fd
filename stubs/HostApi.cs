// Stands in for the host compiler's API: the interfaces, enums and small classes of the ElreVia
// compiler that the ARM64 back end uses. Only the members the back end and the stand-ins call are
// declared; the real compiler is not part of this project.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PELTELOR.ElreVia.Core.TargetSettings;

namespace PELTELOR.ElreVia.Core.LanguageModel
{
    public enum RegisterType { Gp = 0, GP = Gp, GeneralPurpose = Gp, Generic = Gp, Fpu = 1, FPU = Fpu, Floating = Fpu }

    public enum TypeClass
    {
        NONE = 0, PT_NONE = NONE,
        DWORD, TypeDWord = DWORD, PT_DWORD = DWORD,
        LWORD, LWord = LWORD, PT_LWORD = LWORD,
        TypeDInt,
        REAL,
        LREAL, LReal = LREAL, PT_LREAL = LREAL,
        POINTER, TypePointer = POINTER,
        TypeCppRef,
        TypeUserDefined, PT_USERDEF = TypeUserDefined,
        PT_ENUM,
        STRING
    }

    public enum Operator
    {
        None = 0, NONE = None,
        Equal, NotEqual, Less, LessOrEqual, Greater, GreaterOrEqual,
        UEqual, UNotEqual, ULess, ULessOrEqual, UGreater, UGreaterOrEqual,
        Plus, Minus, FUNCTION, PROGRAM
    }

    public enum Usage { Free = 0, Used }
    public enum SignatureFlag { SIGNATURE_IS_INTERFACE }
    public enum StringEntryType { Comment, Error }
    public enum Access { }

    public static class CompileAttributes
    {
        public const string ATTRIBUTE_CPPCOMPATIBLE = "cpp_compatible";
        public const string ATTRIBUTE_CPPEXTERNAL = "cpp_external";
    }

    public interface IRiscBackEnd
    {
        void Assert(bool bAssert, string stError);
        IRegister AllocateRegister(TypeClass tc);
        void FreeRegister(IRegister reg);
        void CodeLoadConstant(long l, TypeClass tc, IRegister reg);
        void CodeLoad(TypeClass tc, IRegister regBase, IRegister regIndex, int nOffset, IRegister regValue, int nScale = -1);
        void CodeStore(TypeClass tc, IRegister regBase, IRegister regIndex, int nOffset, IRegister regValue, int nScale = -1);
    }
    public interface IRiscBackEnd2 { }
    public interface IRiscBackEnd3
    {
        IRiscJumpTable CreateJumpTable(TypeClass tc, long lStart, long lEnd);
        void CodeJumpTable(IRegister regSelector, IRiscJumpTable jumpTable);
    }
    public interface IRiscBackEnd4 { }
    public interface IRiscBackEnd5 { }
    public interface IRiscBackEnd6 { }
    public interface IRiscBackEnd7 { }
    public interface IRiscBackEnd8 { }
    public interface IRiscBackEnd9 { }
    public interface IRiscBackEnd10 { }
    public interface IRiscBackEnd11 { }
    public interface IRiscBackEnd12 { }
    public interface IRiscBackEndMisalignedAccess { }
    public interface ITryCatchBackEnd { }
    public interface IRiscBackEndExceptionInfo { }
    public interface ICPPCompatibleBackEnd { }
    public interface IRiscBackEndVectorUnit { }
    public interface IRiscOptions { }
    public interface IRiscFrontEnd { }
    public interface ICodeAdapter { }
    public interface ICompiledCode { }

    public interface IRiscFrontEnd2 : IRiscFrontEnd
    {
        IRegisterManager3 CreateDefaultRegisterManager();
        IRiscCompiledCode CreateDefaultCompiledCode();
        IRegister Generate(IExpression expr);
        IRegister GenerateRValue(IAssignmentExpression assign);
        void CodeStringCopy(IRegister regSrc, IRegister regDest, uint uiSize, TypeClass tc);
        void CodeMemcopy(IRegister regSrc, IRegister regDest, uint uiCount);
    }

    public interface ICodeAdapter4 : ICodeAdapter
    {
        bool AddError(string stError);
        bool IsLType(TypeClass tc);
        bool IsLInteger(TypeClass tc);
        int GetTypeSize(TypeClass tc);
        bool IsSigned(TypeClass tc);
        bool IsString(TypeClass tc);
        bool IsReal(TypeClass tc);
        bool IsScalar(TypeClass tc);
        bool IsCommutative(Operator op);
        bool IsLikeScalar(IType type);
        ICompiledPOU CurrentPOU { get; }
    }

    public interface IScope
    {
        ISignature this[int nSignatureId] { get; }
        ISignature[] FindSignature(string stName);
    }

    public interface ISignature
    {
        IDataLocation FPDataLocation { get; }
        IVariable[] AllInputs { get; }
        IVariable[] Outputs { get; }
        bool GetFlag(SignatureFlag flag);
        Operator POUType { get; }
        bool HasAttribute(string stAttribute);
    }

    public interface IDataLocation
    {
        int Offset { get; }
        int Area { get; }
    }

    public interface IVariable
    {
        IDataLocation DataLocation { get; }
        IType CompiledType { get; }
    }

    public interface IType
    {
        TypeClass Class { get; }
        IType DeRefType { get; }
        IType BaseType { get; }
    }

    public interface IUserdefType : IType
    {
        int SignatureId { get; }
    }

    public interface IExpression { }
    public interface ICallExpression : IExpression
    {
        IAssignmentExpression[] InputAssigns { get; }
    }
    public interface IAssignmentExpression
    {
        IExpression LValue { get; }
        IExpression RValue { get; }
        IType Type { get; }
    }
    public interface IVariableExpression2 : IExpression
    {
        IVariable GetVariable(IScope scope);
    }
    public interface ICompoAccessExpression : IExpression
    {
        IExpression Left { get; }
    }

    public interface IRegister
    {
        uint Num { get; }
        RegisterType Type { get; }
        Usage Usage { get; }
        bool EverUsed { get; }
        void Use();
        void Free();
    }

    public interface IRegisterManager3
    {
        IRegister CreateRegister(uint uiNum, RegisterType type);
        void AddRegister(IRegister reg);
        IRegister GetRegister(uint uiNum, RegisterType type);
        IRegister AllocateRegister(RegisterType type);
        void FreeRegister(IRegister reg);
        bool CheckState();
        void Reset();
        IList GetRegisterList(RegisterType type);
        IRegister NextRegister { get; set; }
        void RemoveClone(IRegisterManager3 regmanInner);
    }

    public interface ICompiledPOU
    {
        string Name { get; }
        int SignatureId { get; }
    }
    public interface ICompiledPOU5 : ICompiledPOU
    {
        int CodeGeneratorStackSize { get; set; }
    }

    public interface IRiscCompiledCode
    {
        void UseLabel(string stLabel);
    }
    public interface IRiscCompiledCode5 : IRiscCompiledCode, ICompiledCode
    {
        int AppendEntry(IRiscCompiledCodeEntry entry);
        IList<IRiscCompiledCodeEntry> InstructionList { get; }
        IDictionary<string, IRiscLabel> LabelTable { get; }
        string DefineLabel(string stLabel);
        int GetOffset(int nIndex);
        int GetDistance(int nLabelIndex, int nUserIndex);
        void DefineBreakpoint(IExpression expr);
        void DefineBeforeCallBreakpoint(ICallExpression call);
        IBreakpoint PendingBreakpoint { get; }
        void Generate(ICompiledPOU cpou);
    }

    public interface IRiscCompiledCodeEntry
    {
        uint CodeSize { get; }
        void WriteCode(BinaryWriter bw, IRiscBackEnd BackEnd);
        bool IsInstruction();
        IBreakpoint Breakpoint { get; set; }
        bool ResolveLabel(int nDistance, string stLabel, IRiscBackEnd BackEnd);
        void AddRelocations(IRiscRelocationList rl, int nCurrentOffset);
        void AddBreakpointSuccessors(int nCurrentOffset, IRiscCompiledCode rcc);
        bool Disassemble(uint uiStartAddress, StringBuilder sb, IRiscBackEnd BackEnd);
        string ErrorMessage { get; }
    }

    public interface IRiscLabel
    {
        int[] Usages { get; }
        int InstructionIndex { get; }
    }
    public interface IBreakpoint
    {
        void AddAssemblySuccessor(int nOffset);
    }
    public interface IBreakpoint2 : IBreakpoint
    {
        int AreaGPRegister { get; set; }
        int OffsetGPRegister { get; set; }
    }
    public interface IRiscRelocationList
    {
        void AddRelocation(int nOffset, int iArea);
    }
    public interface IRiscJumpTable
    {
        void AddLabel(string stLabel, long lValue);
    }
    public interface ICompilerVersionManager6
    {
        bool CompilerVersionGreaterEq(int nMajor, int nMinor, int nServicePack, int nPatch);
    }

    /// <summary>
    /// A comment or an error in the code stream: no bytes, its text in the listing.
    /// </summary>
    public class StringEntry : IRiscCompiledCodeEntry
    {
        private readonly StringEntryType _type;
        private readonly string _stText;

        public StringEntry(StringEntryType type, string stText)
        {
            _type = type;
            _stText = stText;
        }

        public uint CodeSize => 0u;
        public void WriteCode(BinaryWriter bw, IRiscBackEnd BackEnd) { }
        public bool IsInstruction() => false;
        public IBreakpoint Breakpoint { get { return null; } set { } }
        public bool ResolveLabel(int nDistance, string stLabel, IRiscBackEnd BackEnd) => false;
        public void AddRelocations(IRiscRelocationList rl, int nCurrentOffset) { }
        public void AddBreakpointSuccessors(int nCurrentOffset, IRiscCompiledCode rcc) { }
        public bool Disassemble(uint uiStartAddress, StringBuilder sb, IRiscBackEnd BackEnd)
        {
            sb.Append(_stText);
            return true;
        }
        public string ErrorMessage => _type == StringEntryType.Error ? _stText : null;
    }
}

namespace PELTELOR.ElreVia.Core
{
    public static class CodegeneratorConstants
    {
        /// <summary>Marks a frame pushed for exception information on the stack.</summary>
        public const long STACKMARKER64 = 0x5354414B4D41524B;
    }
}

namespace PELTELOR.ElreVia.Core.Components
{
    using PELTELOR.ElreVia.Core.LanguageModel;

    [AttributeUsage(AttributeTargets.Class)]
    public class TypeGuidAttribute : Attribute
    {
        public TypeGuidAttribute(string stGuid) { Guid = new Guid(stGuid); }
        public Guid Guid { get; }
    }

    /// <summary>
    /// The host's services; whoever plays the host sets them before creating the back end.
    /// </summary>
    public static class APEnvironment
    {
        public static ICompilerVersionManager6 CompilerVersionMgr { get; set; }
        public static ITargetSettingsProvider TargetSettingsProvider { get; set; }
    }
}

namespace PELTELOR.ElreVia.Core.TargetSettings
{
    public interface ITargetSettings
    {
        /// <summary>The value of a setting, null when it is not set.</summary>
        string GetValue(string stName);
    }
    public interface ITargetSettingsProvider
    {
        ITargetSetting GetSetting(string stName, object defaultValue);
    }
    public interface ITargetSetting
    {
        bool GetBoolValue(ITargetSettings targetSettings);
        int GetIntValue(ITargetSettings targetSettings);
        string GetStringValue(ITargetSettings targetSettings);
    }
}
