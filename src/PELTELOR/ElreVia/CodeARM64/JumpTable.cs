using System.IO;
using System.Text;
using PELTELOR.ElreVia.Core.LanguageModel;

namespace PELTELOR.ElreVia.CodeARM64
{
    /// <summary>
    /// Implements IRiscCompiledCodeEntry for a jump table. A jump table contains one entry for each result of the functioncall. 
    /// The entries are labels that point to the code of the branches.
    /// </summary>
    public class JumpTable : IRiscJumpTable, IRiscCompiledCodeEntry
    {
        /// <summary>
        /// Basic constructor
        /// </summary>
        /// <param name="tc">TypeClass of the switch selector expression. Need to be BYTE, WORD, DWORD or LWORD</param>
        /// <param name="lStart">Smallest result of the function call</param>
        /// <param name="lEnd">Biggest result of the function call</param>
        public JumpTable(TypeClass tc, long lStart, long lEnd)
        {
            m_tc = tc;
            m_lStart = lStart;
            m_lEnd = lEnd;
            // One slot per value from lStart to lEnd inclusive. For example, 3 to 7 gives 5 slots.
            // lEnd must be at least lStart.
            m_arLabels = new string[m_lEnd - m_lStart + 1];
            m_arOffsets = new int[m_lEnd - m_lStart + 1];
        }

        #region IRiscCompiledCodeEntry Members

        /// <summary>
        /// Returns always false
        /// </summary>
        /// <returns></returns>
        public bool IsInstruction()
        {
            return false;
        }

        /// <summary>
        /// Write raw integer data of the absolute offsets of the labels
        /// </summary>
        /// <param name="bw"></param>
        /// <param name="BackEnd"></param>
        public void WriteCode(BinaryWriter bw, IRiscBackEnd BackEnd)
        {
            for (int i = 0; i < m_arOffsets.Length; ++i)
            {
                // Each entry is a 32 bit offset. Entries whose label never resolves stay 0.
                bw.Write(m_arOffsets[i]);
            }
        }

        /// <summary>
        /// Length x 4 bytes, because jump table contains one integer for each jump target. 
        /// </summary>
        public uint CodeSize
        {
            get { return (uint)(Length * 4); }
        }

        /// <summary>
        /// Returns null
        /// </summary>
        public string ErrorMessage
        {
            get { return null; }
        }

        /// <summary>
        /// Does nothing, since are no targets to relocate.
        /// </summary>
        /// <param name="rl"></param>
        /// <param name="nCurrentOffset"></param>
        public void AddRelocations(IRiscRelocationList rl, int nCurrentOffset)
        {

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
        /// Does nothing, because a breakpoint is set to the jump itself, and the jump may land on an instruction between the table entries.
        /// </summary>
        public IBreakpoint Breakpoint
        {
            get { return null; }
            set { }
        }
        /// <summary>
        /// Resolve a label and set the right offset
        /// </summary>
        /// <param name="nDistance"></param>
        /// <param name="stLabel"></param>
        /// <param name="BackEnd"></param>
        /// <returns></returns>
        public bool ResolveLabel(int nDistance, string stLabel, IRiscBackEnd BackEnd)
        {
            // m_arOffsets are relative jump targets in byte.
            // m_arOffsets[n] = k means, jump to k if numConditional == n.
            // code:             
            // m_uiInstructionOffset = current instruction offset (LDR reg, [PC+offset])
            // k = m_uiInstructionOffset + CodeSize + m_arOffsets[n]


            uint referencePoint = CodeSize;
            bool bResolved = false;

            for (int i = 0; i < m_arLabels.Length; ++i)
            {
                // Every slot with a matching label is filled, so case values sharing a label
                // all jump to it.
                if (m_arLabels[i] == stLabel)
                {
                    // The offset is relative to the table start. Adding CodeSize turns a distance
                    // measured from the table's end into one measured from its start. For example,
                    // a table of 4 entries (16 bytes) with a distance of 8 gives 24.
                    m_arOffsets[i] = (int)(referencePoint + nDistance);
                    bResolved = true;
                }
            }

            return bResolved;
        }

        /// <summary>
        /// Add a label
        /// </summary>
        /// <param name="stLabel"></param>
        /// <param name="lValue"></param>
        public void AddLabel(string stLabel, long lValue)
        {
            // The value must lie between Start and End, or the index goes out of range.
            int nIndex = (int)(lValue - m_lStart);
            m_arLabels[nIndex] = stLabel;
        }

        /// <summary>
        /// Get the smallest value
        /// </summary>
        public long Start
        {
            get { return m_lStart; }
        }

        /// <summary>
        /// Get the biggest value
        /// </summary>
        public long End
        {
            get { return m_lEnd; }
        }

        /// <summary>
        /// Get the TypeClass of the switch selector expression
        /// </summary>
        public TypeClass TypeClass
        {
            get { return m_tc; }
        }

        /// <summary>
        /// Get the number of items in the jump table
        /// </summary>
        public long Length
        {
            get { return m_lEnd - m_lStart + 1; }
        }

        /// <summary>
        /// Disassemble the jump table
        /// </summary>
        /// <param name="uiStartAddress"></param>
        /// <param name="sb"></param>
        /// <returns></returns>
        public bool Disassemble(uint uiStartAddress, StringBuilder sb, IRiscBackEnd BackEnd)
        {
            string stLine = string.Format(";Begin jumptable: {0} - {1}", Start, End);
            sb.Append(stLine + System.Environment.NewLine);

            uint uiCurrentAddress = uiStartAddress;
            for (int i = 0; i < CodeSize / 4; i++)
            {
                // Each line shows the entry address, the stored offset, and the absolute target
                // (table start plus offset).
                sb.AppendFormat("{0:X8}\t{1:X8}\t(@{2:X8})\r\n", uiCurrentAddress, m_arOffsets[i], uiStartAddress + m_arOffsets[i]);
                uiCurrentAddress += 4;
            }
            sb.Append(";End jumptable" + System.Environment.NewLine);
            return true;
        }

        /// <summary>
        /// Set the label as used
        /// </summary>
        /// <param name="cc"></param>
        public void UseLabels(IRiscCompiledCode cc)
        {
            // Every slot's label is registered. Slots that were never assigned pass null.
            for (int i = 0; i < m_arLabels.Length; ++i)
                cc.UseLabel(m_arLabels[i]);
        }

        #endregion

        /// <summary>
        /// Lowest value
        /// </summary>
        private long m_lStart;
        /// <summary>
        /// Biggest value
        /// </summary>
        private long m_lEnd;
        /// <summary>
        /// Holds the type class of the switch selector expression.
        /// </summary>
        private TypeClass m_tc = TypeClass.PT_NONE;
        /// <summary>
        /// Contains all labels
        /// </summary>
        private string[] m_arLabels;
        /// <summary>
        /// Contains all relative offsets in byte.
        /// </summary>
        private int[] m_arOffsets;
    }
}
