using System.IO;
using System.Text;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.CodeARM64
{
    /// <summary>
    /// Implements IRiscCompiledCodeEntry for branch instructions
    /// </summary>
    public class BranchInstruction : IRiscCompiledCodeEntry
    {
        /// <summary>
        /// Basic constructor
        /// </summary>
        /// <param name="opCondition"></param>
        /// <param name="bSigned">Use signed condition</param>
        /// <param name="bFloatingPoint">Use floating point condition</param>
        public BranchInstruction(Operator opCondition, bool bSigned, bool bFloatingPoint)
        {
            _opCondition = opCondition;
            _bSigned = bSigned;
            _bFloatingPoint = bFloatingPoint;
        }

        /// <summary>
        /// Basic constructor - uses unsinged and not floating point condition
        /// </summary>
        /// <param name="opCondition"></param>
        public BranchInstruction(Operator opCondition)
        {
            _opCondition = opCondition;
            _bFloatingPoint = false;
            _bSigned = false;
        }

        /// <summary>
        /// Backend uses CodeSize only to pre-estimate total code size
        /// </summary>
        public uint CodeSize
        {
            get
            {
                // Conditional branches beyond the 19 bit range need a negated short branch plus an
                // unconditional B, which takes 8 bytes. This holds until _nDistance is set,
                // because int.MaxValue does not fit.
                if (IsConditional())
                {
                    if (FitsInJumpOffset19(_nDistance))
                        return 4u;
                    else
                        return 8u;
                }
                else
                    return 4u;
            }
        }

        /// <summary>
        /// Write code (one or two instructions)
        /// </summary>
        /// <param name="bw"></param>
        /// <param name="BackEnd"></param>
        public void WriteCode(BinaryWriter bw, IRiscBackEnd BackEnd)
        {
            _instruction1.WriteCode(bw, BackEnd);
            if (_instruction2 != null)
            {
                _instruction2.WriteCode(bw, BackEnd);
            }
        }

        /// <summary>
        /// Resolve a label for the jump if not done already. Assertions to check the right size. Always returns true but may abort the compilation via BackEnd.Assert
        /// </summary>
        /// <param name="nDistance"></param>
        /// <param name="stLabel"></param>
        /// <param name="BackEnd"></param>
        /// <returns></returns>
        public bool ResolveLabel(int nDistance, string stLabel, IRiscBackEnd BackEnd)
        {
            BackEnd.Assert(nDistance % 4 == 0, "Unaligned jump distance");
            // Distance passed in is 4 less than _nDistance. The stored distance therefore has to
            // be measured from one instruction later.
            BackEnd.Assert(nDistance + 4 == _nDistance, "Missmatch in jump distance");
            // The check uses the 26 bit range even for conditional branches. The 19 bit limit is
            // checked separately, for the single-instruction form only.
            BackEnd.Assert(FitsInJumpOffset26(nDistance), "Jump distance too long!");
            BackEnd.Assert(_instruction1 != null, "Invalid branch instruction!");

            if (_instruction2 == null)
            {
                //use conditional branch:
                BackEnd.Assert(!IsConditional() || FitsInJumpOffset19(_nDistance), "Invalid branch instruction");
            }

            return true;
        }

        /// <summary>
        /// Returns or sets the distance
        /// </summary>
        public int Distance
        {
            set { _nDistance = value; }
            get { return _nDistance; }
        }

        /// <summary>
        /// Code the jump
        /// </summary>
        /// <returns></returns>
        public bool Code()
        {

            // Returns false when the distance does not fit; the caller must then handle the branch
            // differently.
            if (!IsConditional())
            {
                //branch always:
                if (FitsInJumpOffset26(_nDistance))
                {
                    _instruction1 = new Instruction(MakeUnconditionalBranch(_nDistance));
                    _instruction1.Breakpoint = _breakpoint;
                    _instruction2 = null;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                if (FitsInJumpOffset19(_nDistance))
                {
                    //branch on condition (conditional branch):
                    Condition cc = Condition.None;
                    if (_bFloatingPoint)
                        cc = CodeARM64.TranslateConditionUnordered(_opCondition);
                    else
                        cc = CodeARM64.TranslateCondition(_opCondition, _bSigned, false);
                    _instruction1 = new Instruction(MakeConditionalBranch(cc, _nDistance));
                    _instruction1.Breakpoint = _breakpoint;
                    _instruction2 = null;
                    return true;
                }
                else if (FitsInJumpOffset26(_nDistance - 4))
                {
                    //conditional branch (if not condition) 
                    //plus unconditional branch (below):
                    Operator opCond = CodeARM64.NegateCondition(_opCondition);
                    Condition cc = Condition.None;
                    if (_bFloatingPoint)
                        cc = CodeARM64.TranslateConditionUnordered(opCond);
                    else
                        cc = CodeARM64.TranslateCondition(opCond, _bSigned, false);
                    // Negated condition jumps 8 bytes ahead, past the following B, when the
                    // original condition is false.
                    _instruction1 = new Instruction(MakeConditionalBranch(cc, 8));
                    _instruction1.Breakpoint = _breakpoint;
                    // The breakpoint is attached only to the first instruction of the pair.
                    _instruction2 = new Instruction(MakeUnconditionalBranch(_nDistance));
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Make B only instruction
        /// </summary>
        /// <param name="nDistance"></param>
        /// <returns></returns>
        public static uint MakeUnconditionalBranch(int nDistance)
        {
            // Opcode 0b000101 goes in bits 26 to 31, and the word offset (distance / 4) goes in
            // the low 26 bits.
            uint uiInstruction = 0x5 << 26;
            BitHelper.SetBits(ref uiInstruction, 0, 26, (uint)(nDistance >> 2));
            return uiInstruction;
        }

        /// <summary>
        /// Make B.cond instruction
        /// </summary>
        /// <param name="condition"></param>
        /// <param name="nDistance"></param>
        /// <returns></returns>
        public static uint MakeConditionalBranch(Condition condition, int nDistance)
        {
            // 0x54 in the top byte marks B.cond. The 19 bit word offset goes in bits 5 to 23 and
            // the condition code in bits 0 to 3.
            uint uiInstruction = 0x54 << 24;

            BitHelper.SetBits(ref uiInstruction, 5, 19, (uint)(nDistance >> 2));
            BitHelper.SetBits(ref uiInstruction, 0, 4, (uint)condition);
            return uiInstruction;
        }

        /// <summary>
        /// Checks if the destination distance of a jump fits in the jump offset
        /// </summary>
        /// <param name="nDistance"></param>
        /// <returns></returns>
        public static bool FitsInJumpOffset19(int nDistance)
        {
            // Distance is divided by 4 before the range check. The 19 bit form therefore reaches
            // about ±1 MB, and the 26 bit form about ±128 MB.
            return BitHelper.FitsInSigned(nDistance >> 2, 19);
        }

        /// <summary>
        /// Checks if the destination distance of a jump fits in the jump offset
        /// </summary>
        /// <param name="nDistance"></param>
        /// <returns></returns>
        public static bool FitsInJumpOffset26(int nDistance)
        {
            return BitHelper.FitsInSigned(nDistance >> 2, 26);
        }

        /// <summary>
        /// Add successors for breakpoint mapping
        /// </summary>
        /// <param name="nCurrentOffset"></param>
        public void AddBreakpointSuccessors(int nCurrentOffset, IRiscCompiledCode rcc)
        {
            // A conditional branch can fall through to the next entry or jump to the target. An
            // unconditional branch only jumps to the target.
            if (IsConditional())
                Breakpoint.AddAssemblySuccessor(nCurrentOffset + (int)CodeSize);
            Breakpoint.AddAssemblySuccessor(nCurrentOffset + _nDistance);
        }

        /// <summary>
        /// Disassemble to stringbuilder
        /// </summary>
        /// <param name="uiStartAddress"></param>
        /// <param name="sb"></param>
        public bool Disassemble(uint uiStartAddress, StringBuilder sb, IRiscBackEnd BackEnd)
        {
            // Reads _instruction1 without a null check, so Code() must have succeeded first.
            bool bResult = _instruction1.Disassemble(uiStartAddress, sb, BackEnd);
            if (_instruction2 != null)
            {
                sb.Append("\r\n");
                uiStartAddress += _instruction1.CodeSize;
                if (!_instruction2.Disassemble(uiStartAddress, sb, BackEnd))
                    return false;
            }
            return bResult;
        }

        /// <summary>
        /// Returns error (if any)
        /// </summary>
        public string ErrorMessage
        {
            get { return null; }
        }

        /// <summary>
        /// Nothing to do
        /// </summary>
        /// <param name="rl"></param>
        /// <param name="nCurrentOffset"></param>
        public void AddRelocations(IRiscRelocationList rl, int nCurrentOffset) { }

        /// <summary>
        /// Is an instruction
        /// </summary>
        /// <returns>True</returns>
        public bool IsInstruction()
        {
            return true;
        }

        /// <summary>
        /// Checks if a condition is given
        /// </summary>
        /// <returns>true if condition is not OpNone</returns>
        public bool IsConditional()
        {
            return _opCondition != Operator.NONE;
        }

        /// <summary>
        /// Used for breakpoint setting only
        /// </summary>
        public IBreakpoint Breakpoint
        {
            get { return _breakpoint; }
            set { _breakpoint = value; }
        }

        /// <summary>
        /// Condition for branch
        /// </summary>
        private Operator _opCondition;

        /// <summary>
        /// Use signed comparison
        /// </summary>
        private bool _bSigned;

        /// <summary>
        /// Use floating point comparison
        /// </summary>
        private bool _bFloatingPoint;

        /// <summary>
        /// Holds the breakpoint information
        /// </summary>
        private IBreakpoint _breakpoint = null;

        /// <summary>
        /// Distance to jump target
        /// </summary>
        private int _nDistance = int.MaxValue;

        /// <summary>
        /// First instruction - always exists. When the distance is to long, this instruction contains the negated condition.
        /// </summary>
        private Instruction _instruction1 = null;

        /// <summary>
        /// Second instruction - may not be filled.
        /// </summary>
        private Instruction _instruction2 = null;
    }
}
