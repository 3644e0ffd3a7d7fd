using System.Collections.Generic;
using System.IO;
using System.Text;
using PELTELOR.ElreVia.Core.LanguageModel;

namespace PELTELOR.ElreVia.CodeARM64
{
    /// <summary>
    /// Implements IConstantTable: 8 bytes for each entry, read by LDR (literal)
    /// </summary>
    public class ConstantTable : IConstantTable
    {
        #region IConstantTable Members

        /// <summary>
        /// Number of entries
        /// </summary>
        public int Count
        {
            get { return _alEntries.Count; }
        }

        /// <summary>
        /// Adds an entry
        /// </summary>
        /// <param name="cte"></param>
        public void AddEntry(ConstantTableEntry cte)
        {
            _alEntries.Add(cte);
        }

        /// <summary>
        /// Offset of an entry from the start of the table
        /// </summary>
        /// <param name="cte"></param>
        /// <returns></returns>
        public int GetOffset(ConstantTableEntry cte)
        {
            return _alEntries.IndexOf(cte) * 8;
        }

        /// <summary>
        /// Index in the instruction list, -1 until placed
        /// </summary>
        public int InstructionIndex { get; set; } = -1;

        /// <summary>
        /// Offset in the code, -1 until known
        /// </summary>
        public int CodeOffset { get; set; } = -1;

        #endregion

        #region IRiscCompiledCodeEntry Members

        /// <summary>
        /// Count x 8 bytes
        /// </summary>
        public uint CodeSize
        {
            get { return (uint)(_alEntries.Count * 8); }
        }

        /// <summary>
        /// Write the 64 bit values
        /// </summary>
        /// <param name="bw"></param>
        /// <param name="BackEnd"></param>
        public void WriteCode(BinaryWriter bw, IRiscBackEnd BackEnd)
        {
            foreach (ConstantTableEntry cte in _alEntries)
                bw.Write(cte.Value);
        }

        /// <summary>
        /// Returns always false
        /// </summary>
        /// <returns></returns>
        public bool IsInstruction()
        {
            return false;
        }

        /// <summary>
        /// No breakpoint in data
        /// </summary>
        public IBreakpoint Breakpoint
        {
            get { return null; }
            set { }
        }

        /// <summary>
        /// Can not resolve a label
        /// </summary>
        /// <param name="nDistance"></param>
        /// <param name="stLabel"></param>
        /// <param name="BackEnd"></param>
        /// <returns></returns>
        public bool ResolveLabel(int nDistance, string stLabel, IRiscBackEnd BackEnd)
        {
            return false;
        }

        /// <summary>
        /// Adds a relocation for each entry that is an address in a data area
        /// </summary>
        /// <param name="rl"></param>
        /// <param name="nCurrentOffset"></param>
        public void AddRelocations(IRiscRelocationList rl, int nCurrentOffset)
        {
            for (int i = 0; i < _alEntries.Count; i++)
            {
                if (_alEntries[i].Area >= 0)
                    rl.AddRelocation(nCurrentOffset + i * 8, _alEntries[i].Area);
            }
        }

        /// <summary>
        /// Does nothing
        /// </summary>
        /// <param name="nCurrentOffset"></param>
        /// <param name="rcc"></param>
        public void AddBreakpointSuccessors(int nCurrentOffset, IRiscCompiledCode rcc)
        {
        }

        /// <summary>
        /// Disassemble the constant table
        /// </summary>
        /// <param name="uiStartAddress"></param>
        /// <param name="sb"></param>
        /// <param name="BackEnd"></param>
        /// <returns></returns>
        public bool Disassemble(uint uiStartAddress, StringBuilder sb, IRiscBackEnd BackEnd)
        {
            sb.Append(";Begin constanttable" + System.Environment.NewLine);
            uint uiCurrentAddress = uiStartAddress;
            foreach (ConstantTableEntry cte in _alEntries)
            {
                sb.AppendFormat("{0:X8}\t{1:X16}\r\n", uiCurrentAddress, cte.Value);
                uiCurrentAddress += 8;
            }
            sb.Append(";End constanttable" + System.Environment.NewLine);
            return true;
        }

        /// <summary>
        /// Returns null
        /// </summary>
        public string ErrorMessage
        {
            get { return null; }
        }

        #endregion

        /// <summary>
        /// Entries in the order of their offsets
        /// </summary>
        private List<ConstantTableEntry> _alEntries = new List<ConstantTableEntry>();
    }
}
