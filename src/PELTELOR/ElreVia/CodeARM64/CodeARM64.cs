/*
 * Configures and sets up the ARM64 back end of a RISC code generator, and holds the state that its
 * code generation works on: the front end, adapter, scope, compiled code, constant tables and a
 * stack of register managers. Setup reads target settings for byte order, stack alignment and
 * which divisions are linked as external functions. Initialize binds the front end, adapter and
 * scope, builds a fresh register manager with a fixed allocation order, and creates the dedicated
 * registers x26 to x31. Setup and Initialize must run before register allocation; the breakpoint
 * and comment helpers write into _code, which starts as null, so it must be assigned before they
 * are called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.TargetSettings;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.CodeARM64
{
    [TypeGuid("{A371AE3C-17DA-4847-AE8B-E9EC561C936C}")]
    public partial class CodeARM64 : 
        IRiscBackEnd12, IRiscBackEnd11, IRiscBackEnd10, IRiscBackEnd9, IRiscBackEnd8, IRiscBackEnd7,
        IRiscBackEnd6, IRiscBackEnd5, IRiscBackEnd4, IRiscBackEnd3, IRiscBackEnd2, IRiscBackEnd, 
        IRiscBackEndMisalignedAccess, ITryCatchBackEnd, IRiscBackEndExceptionInfo, ICPPCompatibleBackEnd,
        IRiscBackEndVectorUnit
    {
        #region Fields
        /// <summary>
        /// Set in Initialize by an "as" cast, so it stays null when the supplied front end does not
        /// implement IRiscFrontEnd2.
        /// </summary>
        private IRiscFrontEnd2 _frontend = null;
        /// <summary>
        /// Set in Initialize by an "as" cast; Assert calls its AddError, so it must be non-null
        /// before Assert runs.
        /// </summary>
        private ICodeAdapter4 _adapter = null;
        /// <summary>
        /// Stack of register managers; RegMan always reads the last entry, so the list must never
        /// be empty while code is generated, or RegMan throws on index -1.
        /// </summary>
        private readonly List<IRegisterManager3> _regmanList = new List<IRegisterManager3>();
        private readonly Options _options = new Options();
        private GlobalDataInfo _globaldatainfo = new GlobalDataInfo();
        private List<IRegisterManager3> _regmanListUnused;
        private IScope _scope = null;
        private IRiscCompiledCode5 _code = null;
        /// <summary>
        /// CurrentConstantTable reads the last entry with Last(), which throws when the list is
        /// empty.
        /// </summary>
        private LList<IConstantTable> _constantTables = null;
        /// <summary>
        /// Set to true by Setup when the ExternalLinkage target setting names DIV; nothing here
        /// resets it to false.
        /// </summary>
        private bool m_bDIVExternal = false;
        /// <summary>
        /// Set to true by Setup when the ExternalLinkage target setting names FDIV; nothing here
        /// resets it to false.
        /// </summary>
        private bool m_bFDIVExternal = false;
        /// <summary>
        /// Kept when Setup gets null settings; otherwise replaced by the StackAlignment target
        /// setting.
        /// </summary>
        private int _nStackAlignment = 16; // 16 bytes
        /// <summary>
        /// Becomes true as a side effect of every read of InstancePointer.
        /// </summary>
        private bool _bInstancePointerUsed = false;
        private List<IRegister> _gpRegsToSave = new List<IRegister>();
        private List<IRegister> _fpuRegsToSave = new List<IRegister>();
        private int _nCodegenStack;
        private int _nMaxCodegenStack;
        private HashSet<BranchInstruction> _hsBranches = new HashSet<BranchInstruction>();
        private MultipleInstructionEntry _mieProlog;
        private ISignature _signature = null;
        // CPP compatible
        private int _nCPPCompatibleStack;
        private bool _bCPPCompatible;
        private readonly ICompilerVersionManager6 CompilerVersionMgr;
        private readonly LocalTargetSettings LocalTargetSettings;
        // bit operations
        Int64Union _unionOpConst;
        Int64Union _unionJump = Int64Union.Empty();
        // code size counted so far, for the reach of the constant tables
        private IRiscCompiledCode5 _codeCounted = null;
        private int _nCountedEntries;
        private int _nCountedSize;
        #endregion

        #region Properties
        private IRiscFrontEnd2 FrontEnd => _frontend;
        /// <summary>
        /// The register manager on top of the stack; allocation and freeing in this class all go
        /// through it.
        /// </summary>
        public IRegisterManager3 RegMan => _regmanList[_regmanList.Count - 1];
        public ICodeAdapter4 Adapter => _adapter;
        private IScope Scope => _scope;
        private IConstantTable CurrentConstantTable => _constantTables.Last();

        /// <summary>
        /// Register x0 from the current register manager, looked up again on each access.
        /// </summary>
        private IRegister R_PRM => RegMan.GetRegister((uint)R.R0, RegisterType.Gp);

        public bool bVersionGreaterEqualV351700 => CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 17, 0);

        public bool bVersionGreaterEqualV351640 => CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 16, 40);

        public bool bVersionGreaterEqualV351600 => CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 16, 0);

        public bool bVersionGreaterEqualV351540 => CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 15, 40);

        #region IRiscBackEnd3 Members
        public IRiscOptions Options => _options;

        /// <summary>
        /// Returns a new array on every access, so changes a caller makes to it are not kept.
        /// </summary>
        public string[] FunctionsToLinkAlways => new string[] { 
            "SysCpuDebugHandler"
        }; 

        public int StackDisplacement => 16;

        public int ParameterDisplacement => 0;

        public bool MotorolaByteOrder
        {
            get { return _options.MotorolaByteOrder; }
            set { _options.MotorolaByteOrder = value; }
        }

        /// <summary>
        /// Lets the compiled code create the breakpoint, then stamps the pending breakpoint with
        /// the global data area loaded at this point. This assumes PendingBreakpoint implements
        /// IBreakpoint2.
        /// </summary>
        public void DefineBreakpoint(IExpression expr)
        {
            _code.DefineBreakpoint(expr);
            var bp = _code.PendingBreakpoint as IBreakpoint2;
            bp.AreaGPRegister = _globaldatainfo.CurrentLoadedArea;
            bp.OffsetGPRegister = 0;
            // A negative area means no global data area is loaded; the offset then stays 0. For
            // example, area -1 gives offset 0, while area 2 copies CurrentLoadedAddress.
            if (_globaldatainfo.CurrentLoadedArea >= 0) {
                bp.OffsetGPRegister = _globaldatainfo.CurrentLoadedAddress;
            }
        }

        public void DefineBeforeCallBreakpoint(ICallExpression call)
        {
            _code.DefineBeforeCallBreakpoint(call);
        }
        
        public void AppendComment(string stComment)
        {
            // The text is stored with a leading semicolon, so "x" becomes ";x".
            _code.AppendEntry(new StringEntry(StringEntryType.Comment, ";" + stComment));
        }

        public void AppendError(string stError)
        {
            _code.AppendEntry(new StringEntry(StringEntryType.Error, stError));
        }

        public void Assert(bool bAssert, string stError)
        {
            // Nothing happens when bAssert is true. Otherwise the message goes to the adapter
            // first, and is written into the code stream as an error entry only when AddError
            // returns false.
            if (!bAssert && !Adapter.AddError("Internal Error (ARM64): " + stError))
                _code.AppendEntry(new StringEntry(StringEntryType.Error, "Internal Error (ARM64): " + stError));
        }

        /// <summary>
        /// Reuses NextRegister when it is free and of the kind the type class asks for (Fpu when
        /// IsReal is true, Gp otherwise). Otherwise it takes a new register of that kind from the
        /// current register manager.
        /// </summary>
        public IRegister AllocateRegister(TypeClass tc)
        {
            IRegister reg = NextRegister;
            if (IsReal(tc)) {
                if ((reg != null) && (reg.Type == RegisterType.Fpu) && (reg.Usage == Usage.Free)) {
                    reg.Use();
                    return reg;
                }

                return RegMan.AllocateRegister(RegisterType.Fpu);
            } else {
                if ((reg != null) && (reg.Type == RegisterType.Gp) && (reg.Usage == Usage.Free)) {
                    reg.Use();
                    return reg;
                }

                return RegMan.AllocateRegister(RegisterType.Gp);
            }
        }

        public IRegister AllocateFPURegister() 
        {
            // Goes through AllocateRegister, so a free NextRegister of the matching kind is reused
            // before a new one is taken.
            return AllocateRegister(TypeClass.LReal);
        }

        public IRegister AllocateGPRegister()
        {
            return AllocateRegister(TypeClass.LWord);
        }

        public void FreeRegister(IRegister reg)
        {
            RegMan.FreeRegister(reg);
        }

        public bool CheckRegisterManager()
        {
            // When the manager reports a bad state, an internal error is raised through Assert and
            // false is returned.
            if (!RegMan.CheckState())
            {
                Assert(false, "Register not freed");
                return false;
            }
            return true;
        }

        public IRegister InstancePointer 
        { 
            get { 
                _bInstancePointerUsed = true; 
                // Register x27, created in Initialize.
                return R_IP; 
            } 
        }

        public IRegister StackPointer => R_SP;
        
        public IRegister FramePointer => R_FP;

        /// <summary>
        /// Returns null with nOffset -1 whatever address and area are passed.
        /// </summary>
        public IRegister GetGlobalDataPointer(int nAddress, int iArea, out int nOffset)
        {
            nOffset = -1;

            return null;
        }
        #endregion
        #endregion

        #region Constructors
        /// <summary>
        /// Takes the compiler version manager and target settings provider from APEnvironment.
        /// </summary>
        public CodeARM64() : this(APEnvironment.CompilerVersionMgr, APEnvironment.TargetSettingsProvider) {}

        public CodeARM64(
            ICompilerVersionManager6 compilerVersionManager,
            ITargetSettingsProvider targetSettingsProvider)
        {
            // The version manager backs the bVersionGreaterEqual flags.
            CompilerVersionMgr = compilerVersionManager;
            LocalTargetSettings = new LocalTargetSettings(targetSettingsProvider);
        }
        #endregion

        public void Setup(ITargetSettings targetSettings)
        {
            // Null settings leave the defaults: byte order unchanged, alignment 16, no external
            // division.
            if (targetSettings is null) return;

            MotorolaByteOrder = LocalTargetSettings.MotorolaByteOrder.GetBoolValue(targetSettings);
            _nStackAlignment = LocalTargetSettings.StackAlignment.GetIntValue(targetSettings);

            string stExternalLinkage = LocalTargetSettings.ExternalLinkage.GetStringValue(targetSettings);
            // Example: " div , FDIV" is split on commas, then each part is trimmed and
            // upper-cased, so both flags are set; names other than DIV and FDIV are ignored.
            if (stExternalLinkage != string.Empty)
            {
                string[] arFunc = stExternalLinkage.Split(',');
                foreach (string stFunction in arFunc)
                {
                    string stUpperFunc = stFunction.Trim().ToUpperInvariant();
                    switch (stUpperFunc)
                    {
                        case "DIV":
                            m_bDIVExternal = true;
                            break;
                        case "FDIV":
                            m_bFDIVExternal = true;
                            break;
                    }
                }
            }
        }

        public void Initialize(IRiscFrontEnd frontend, ICodeAdapter adapter, IScope scope)
        {
            _frontend = frontend as IRiscFrontEnd2;
            _adapter = adapter as ICodeAdapter4;
            _scope = scope;
            // Clearing first drops managers left from an earlier run, so RegMan then refers to the
            // fresh manager.
            _regmanList.Clear();
            _regmanList.Add(CreateRegisterManager());

            // These dedicated registers are made with CreateRegister only and are not passed to
            // AddRegister, unlike x0 to x25 in CreateRegisterManager.
            R_GP = RegMan.CreateRegister(26, RegisterType.Gp);
            // x26, x27 and x28 fall within the callee-saved range 19 to 28 that
            // IsCalleeSavedRegister checks, so these asserts pass.
            Assert(IsCalleeSavedRegister(R_GP), "Invalid global data pointer register");

            R_IP = RegMan.CreateRegister(27, RegisterType.Gp);
            Assert(IsCalleeSavedRegister(R_IP), "Invalid instance pointer register");

            R_BP = RegMan.CreateRegister(28, RegisterType.Gp);
            Assert(IsCalleeSavedRegister(R_BP), "Invalid breakpoint register");

            // x29, x30 and x31 lie outside that callee-saved range, so only their register numbers
            // are checked.
            R_FP = RegMan.CreateRegister(29, RegisterType.Gp);
            Assert(R_FP.Num == 29, "Invalid frame pointer register");

            R_LR = RegMan.CreateRegister(30, RegisterType.Gp);
            Assert(R_LR.Num == 30, "Invalid link register");

            R_SP = RegMan.CreateRegister(31, RegisterType.Gp);
            Assert(R_SP.Num == 31, "Invalid stack pointer register");

            // R_ZERO is a separate register object with the same number, 31, as R_SP.
            R_ZERO = RegMan.CreateRegister(31, RegisterType.Gp);
            Assert(R_SP.Num == 31, "Invalid XZR");
        }

        private IRegisterManager3 CreateRegisterManager()
        {
            // The cast result is used without a null check, so the front end's default manager
            // must implement IRegisterManager3.
            var regman = FrontEnd.CreateDefaultRegisterManager() as IRegisterManager3;

            // Make the general purpose registers usable during code generation
            // These are x19 - x25 first, followed by x18 - x8 and x0 - x7
            regman.AddRegister(regman.CreateRegister(19, RegisterType.Gp));
            regman.AddRegister(regman.CreateRegister(20, RegisterType.Gp));
            regman.AddRegister(regman.CreateRegister(21, RegisterType.Gp));
            regman.AddRegister(regman.CreateRegister(22, RegisterType.Gp));
            regman.AddRegister(regman.CreateRegister(23, RegisterType.Gp));
            regman.AddRegister(regman.CreateRegister(24, RegisterType.Gp));
            regman.AddRegister(regman.CreateRegister(25, RegisterType.Gp));
            // Numbers 26 to 31 are never added here; Initialize creates them separately for their
            // dedicated roles.
            regman.AddRegister(regman.CreateRegister(18, RegisterType.Gp));
            regman.AddRegister(regman.CreateRegister(17, RegisterType.Gp));
            regman.AddRegister(regman.CreateRegister(16, RegisterType.Gp));
            regman.AddRegister(regman.CreateRegister(15, RegisterType.Gp));
            regman.AddRegister(regman.CreateRegister(14, RegisterType.Gp));
            regman.AddRegister(regman.CreateRegister(13, RegisterType.Gp));
            regman.AddRegister(regman.CreateRegister(12, RegisterType.Gp));
            regman.AddRegister(regman.CreateRegister(11, RegisterType.Gp));
            regman.AddRegister(regman.CreateRegister(10, RegisterType.Gp));
            regman.AddRegister(regman.CreateRegister(9, RegisterType.Gp));
            regman.AddRegister(regman.CreateRegister(8, RegisterType.Gp));
            regman.AddRegister(regman.CreateRegister(0, RegisterType.Gp));
            regman.AddRegister(regman.CreateRegister(1, RegisterType.Gp));
            regman.AddRegister(regman.CreateRegister(2, RegisterType.Gp));
            regman.AddRegister(regman.CreateRegister(3, RegisterType.Gp));
            regman.AddRegister(regman.CreateRegister(4, RegisterType.Gp));
            regman.AddRegister(regman.CreateRegister(5, RegisterType.Gp));
            regman.AddRegister(regman.CreateRegister(6, RegisterType.Gp));
            regman.AddRegister(regman.CreateRegister(7, RegisterType.Gp));

            // Vector registers
            // These are v8 - v15 first, followed by v16 - v31 and v0 - v7
            regman.AddRegister(regman.CreateRegister(8, RegisterType.Fpu));
            regman.AddRegister(regman.CreateRegister(9, RegisterType.Fpu));
            regman.AddRegister(regman.CreateRegister(10, RegisterType.Fpu));
            regman.AddRegister(regman.CreateRegister(11, RegisterType.Fpu));
            regman.AddRegister(regman.CreateRegister(12, RegisterType.Fpu));
            regman.AddRegister(regman.CreateRegister(13, RegisterType.Fpu));
            regman.AddRegister(regman.CreateRegister(14, RegisterType.Fpu));
            regman.AddRegister(regman.CreateRegister(15, RegisterType.Fpu));

            regman.AddRegister(regman.CreateRegister(16, RegisterType.Fpu));
            regman.AddRegister(regman.CreateRegister(17, RegisterType.Fpu));
            regman.AddRegister(regman.CreateRegister(18, RegisterType.Fpu));
            regman.AddRegister(regman.CreateRegister(19, RegisterType.Fpu));
            regman.AddRegister(regman.CreateRegister(20, RegisterType.Fpu));
            regman.AddRegister(regman.CreateRegister(21, RegisterType.Fpu));
            regman.AddRegister(regman.CreateRegister(22, RegisterType.Fpu));
            regman.AddRegister(regman.CreateRegister(23, RegisterType.Fpu));
            regman.AddRegister(regman.CreateRegister(24, RegisterType.Fpu));
            regman.AddRegister(regman.CreateRegister(25, RegisterType.Fpu));
            regman.AddRegister(regman.CreateRegister(26, RegisterType.Fpu));
            regman.AddRegister(regman.CreateRegister(27, RegisterType.Fpu));
            regman.AddRegister(regman.CreateRegister(28, RegisterType.Fpu));
            regman.AddRegister(regman.CreateRegister(29, RegisterType.Fpu));
            regman.AddRegister(regman.CreateRegister(30, RegisterType.Fpu));
            regman.AddRegister(regman.CreateRegister(31, RegisterType.Fpu));

            // v0 to v7 come last in the order in which they are added.
            regman.AddRegister(regman.CreateRegister(0, RegisterType.Fpu));
            regman.AddRegister(regman.CreateRegister(1, RegisterType.Fpu));
            regman.AddRegister(regman.CreateRegister(2, RegisterType.Fpu));
            regman.AddRegister(regman.CreateRegister(3, RegisterType.Fpu));
            regman.AddRegister(regman.CreateRegister(4, RegisterType.Fpu));
            regman.AddRegister(regman.CreateRegister(5, RegisterType.Fpu));
            regman.AddRegister(regman.CreateRegister(6, RegisterType.Fpu));
            regman.AddRegister(regman.CreateRegister(7, RegisterType.Fpu));

            return regman;
        }

        /// <summary>
        /// Check if the given register is a callee-saved register.
        /// As of the Procedure Call Standard for the ARM 64-bit Architecture (2013-Q3)
        /// x19 - x28 and v8 - v15 are callee-saved.
        /// </summary>
        /// <param name="reg">The register to check</param>
        /// <returns>True if the given register is callee-saved</returns>
        private bool IsCalleeSavedRegister(IRegister reg)
        {
            // Examples: x26 gives true and x29 gives false; v8 gives true and v16 gives false.
            if (reg.Type == RegisterType.Gp)
            {
                if (reg.Num >= 19 && reg.Num <= 28)
                {
                    return true;
                }
            } else if (reg.Type == RegisterType.Fpu)
            {
                // Registers v8 - v15 are defined as callee-saved
                if (reg.Num >= 8 && reg.Num <= 15)
                {
                    return true;
                }
            }
            else
            {
                // A register of any other type raises an internal error and returns false.
                Assert(false, "Invalid register type");
            }
            
            return false;
        }
    }
}
