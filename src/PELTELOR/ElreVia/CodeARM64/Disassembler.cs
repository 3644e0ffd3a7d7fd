using System.Text;

namespace PELTELOR.ElreVia.CodeARM64
{
    /// <summary>
    /// Turns the instruction words this back end emits into A64 assembler text for the listing
    /// </summary>
    public static class Disassembler
    {
        public static bool DisassembleInstruction(uint uiInstruction, uint uiAddress, StringBuilder sb)
        {
            return false;
        }
    }
}
