using PELTELOR.ElreVia.Core.LanguageModel;
using System.IO;
using System.Text;

namespace PELTELOR.ElreVia.CodeARM64
{
    /// <summary>
    /// Permanent entry. Single instructions.
    /// </summary>
    public class Instruction : IRiscCompiledCodeEntry
    {
        /// <summary>
        /// Basic constructor
        /// </summary>
        /// <param name="uiInstruction"></param>
        public Instruction(uint uiInstruction)
        {
            // Holds one encoded 32 bit instruction word. BinaryWriter writes it little-endian.
            _uiInstruction = uiInstruction;
        }

        #region IRiscCompiledCodeEntry Members

        /// <summary>
        /// Printed code size in byte. Allways 4.
        /// </summary>
        public uint CodeSize => 4u;

        /// <summary>
        /// Serialize one 32bit instruction.
        /// </summary>
        /// <param name="bw"></param>
        /// <param name="BackEnd"></param>
        public void WriteCode(BinaryWriter bw, IRiscBackEnd BackEnd) => bw.Write(_uiInstruction);
        

        /// <summary>
        /// Is always an instruction
        /// </summary>
        /// <returns></returns>
        public bool IsInstruction() => true;
        

        /// <summary>
        /// Returns and sets Breakpoint
        /// </summary>
        public IBreakpoint Breakpoint
        {
            // Can be null. AddBreakpointSuccessors dereferences it without a check, so callers
            // must only invoke that method when a breakpoint is set.
            get { return _breakpoint; }
            set { _breakpoint = value; }
        }

        /// <summary>
        /// Can not resolve a label. 
        /// </summary>
        /// <param name="nDistance"></param>
        /// <param name="stLabel"></param>
        /// <param name="BackEnd"></param>
        /// <returns></returns>
        public bool ResolveLabel(int nDistance, string stLabel, IRiscBackEnd BackEnd) => false;
        


        /// <summary>
        /// Does nothing, because there are no DWORD targets to adopt.
        /// </summary>
        /// <param name="rl"></param>
        /// <param name="nCurrentOffset"></param>
        public void AddRelocations(IRiscRelocationList rl, int nCurrentOffset) { }
        

        /// <summary>
        /// Adds the succesor of the breakpoint.
        /// </summary>
        /// <param name="nCurrentOffset"></param>
        /// <param name="rcc"></param>
        public void AddBreakpointSuccessors(int nCurrentOffset, IRiscCompiledCode rcc) => Breakpoint.AddAssemblySuccessor(nCurrentOffset + (int)CodeSize);


        /// <summary>
        /// Function appends the disassembles instruction to the stringbuilder
        /// </summary>
        /// <param name="uiStartAddress"></param>
        /// <param name="sb"></param>
        /// <param name="BackEnd"></param>
        /// <returns></returns>
        public bool Disassemble(uint uiStartAddress, StringBuilder sb, IRiscBackEnd BackEnd)
        {
            string breakpointBit = "  ";
            if (Breakpoint != null)
                breakpointBit = "BP";

            // Each listing line holds the address, a "BP" marker if a breakpoint is set, and the
            // raw word, followed by the mnemonic.
            sb.AppendFormat("{0:X8} {1} {2:X8}:\t", uiStartAddress, breakpointBit, _uiInstruction);

            return Disassembler.DisassembleInstruction(_uiInstruction, uiStartAddress, sb);
        }


        /// <summary>
        /// Returns only null
        /// </summary>
        public string ErrorMessage => null;
        

        /// <summary>
        /// Always true
        /// </summary>
        public bool UpToDate => true;
        

        #endregion

        /// <summary>
        /// Code that should be written
        /// </summary>
        protected uint _uiInstruction;

        /// <summary>
        /// Breakpoint information
        /// </summary>
        private IBreakpoint _breakpoint = null;
    }
}
