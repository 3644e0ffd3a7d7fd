using PELTELOR.ElreVia.Core.LanguageModel;

namespace PELTELOR.ElreVia.CodeARM64
{
    /// <summary>
    /// A literal pool that PC-relative loads read
    /// </summary>
    public interface IConstantTable : IRiscCompiledCodeEntry
    {
        /// <summary>
        /// Number of entries
        /// </summary>
        int Count { get; }

        /// <summary>
        /// Adds an entry
        /// </summary>
        /// <param name="cte"></param>
        void AddEntry(ConstantTableEntry cte);

        /// <summary>
        /// Offset of an entry from the start of the table
        /// </summary>
        /// <param name="cte"></param>
        /// <returns></returns>
        int GetOffset(ConstantTableEntry cte);

        /// <summary>
        /// Index of the table in the instruction list, -1 until it is placed
        /// </summary>
        int InstructionIndex { get; set; }

        /// <summary>
        /// Offset of the table in the code, -1 until it is known
        /// </summary>
        int CodeOffset { get; set; }
    }
}
