using System.IO;
using System.Collections.Generic;
using System.Text;
using PELTELOR.ElreVia.Core.LanguageModel;

namespace PELTELOR.ElreVia.CodeARM64
{
    /// <summary>
    /// Used to write multiple instructions as one constant entry
    /// </summary>
    public class MultipleInstructionEntry : IRiscCompiledCodeEntry
    {
        /// <summary>
        /// Sum of instructions code size
        /// </summary>
        public uint CodeSize
        {
            get
            {
                uint code_size = 0u;
                // Each instruction contributes 4 bytes, so the size is 4 times the number of added
                // instructions.
                foreach (Instruction i in _alInstructions)
                    code_size += i.CodeSize;

                return code_size;
            }
        }

        /// <summary>
        /// Write code for instructions
        /// </summary>
        /// <param name="bw"></param>
        /// <param name="BackEnd"></param>
        public void WriteCode(BinaryWriter bw, IRiscBackEnd BackEnd)
        {
            foreach (Instruction ins in _alInstructions)
                ins.WriteCode(bw, BackEnd);
        }

        /// <summary>
        /// Returns true
        /// </summary>
        /// <returns></returns>
        public bool IsInstruction() { return true; }

        /// <summary>
        /// Returns or sets breakpoint
        /// </summary>
        public IBreakpoint Breakpoint
        {
            // Breakpoints are never attached to a grouped entry. Set is ignored, so any breakpoint
            // assigned here is lost.
            get { return null; }
            set { }
        }

        /// <summary>
        /// Returns false
        /// </summary>
        /// <param name="nDistance"></param>
        /// <param name="stLabel"></param>
        /// <param name="BackEnd"></param>
        /// <returns></returns>
        public virtual bool ResolveLabel(int nDistance, string stLabel, IRiscBackEnd BackEnd) { return false; }

        /// <summary>
        /// Does nothinmg
        /// </summary>
        /// <param name="rl"></param>
        /// <param name="nCurrentOffset"></param>
        public void AddRelocations(IRiscRelocationList rl, int nCurrentOffset) { }

        /// <summary>
        /// Does nothing
        /// </summary>
        /// <param name="nCurrentOffset"></param>
        /// <param name="rcc"></param>
        public void AddBreakpointSuccessors(int nCurrentOffset, IRiscCompiledCode rcc) { }

        /// <summary>
        /// Write all disassembled commands of the instruction list separated with a new line
        /// </summary>
        /// <param name="uiStartAddress"></param>
        /// <param name="sb"></param>
        /// <param name="BackEnd"></param>
        /// <returns></returns>
        public bool Disassemble(uint uiStartAddress, StringBuilder sb, IRiscBackEnd BackEnd)
        {
            foreach (Instruction ins in _alInstructions)
            {
                // Stops at the first instruction that fails to disassemble. Lines written before
                // it are left in sb.
                if (!ins.Disassemble(uiStartAddress, sb, BackEnd))
                {
                    return false;
                }
                sb.Append("\r\n");
                // Each following instruction is listed at its own address, 4 bytes further on.
                uiStartAddress += ins.CodeSize;
            }
            return true;
        }

        /// <summary>
        /// Does nothing
        /// </summary>
        public string ErrorMessage
        {
            get { return null; }
        }

        /// <summary>
        /// Add an instruction
        /// </summary>
        /// <param name="uiInstruction"></param>
        public void AddInstruction(uint uiInstruction) { _alInstructions.Add(new Instruction(uiInstruction)); }

        /// <summary>
        /// List of instructions sorted in the right order
        /// </summary>
        private List<Instruction> _alInstructions = new List<Instruction>();
    }
}
