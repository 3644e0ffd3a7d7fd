namespace PELTELOR.ElreVia.CodeARM64
{
    /// <summary>
    /// Derives from instruction and adds information for a constant table entry
    /// </summary>
    public class LoadPCRelativeInstruction : Instruction
    {
        /// <summary>
        /// Index in the constant table
        /// </summary>
        public int ConstantTableIndex { get; } = -1;

        /// <summary>
        /// Basic constructor
        /// </summary>
        /// <param name="uiInstruction"></param>
        /// <param name="cte"></param>
        /// <param name="nConstantTableIndex"></param>
        public LoadPCRelativeInstruction(uint uiInstruction, ConstantTableEntry cte, int nConstantTableIndex) : base(uiInstruction)
        {
            // The constant table index starts at -1 and is only set through this constructor.
            _cte = cte;
            ConstantTableIndex = nConstantTableIndex;
        }
 
        /// <summary>
        /// Returns constant table entry
        /// </summary>
        public ConstantTableEntry ConstantTableEntry
        {
            get { return _cte; }
        }

        /// <summary>
        /// Returns or sets the instruction
        /// </summary>
        public uint Instruction
        {
            // Setter allows the load instruction to be re-encoded after the constant table offset
            // is known.
            get { return _uiInstruction; }
            set { _uiInstruction = value; }
        }

        /// <summary>
        /// Constant table entry
        /// </summary>
        private ConstantTableEntry _cte;
    }
}
