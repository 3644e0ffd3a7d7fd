using System.Text;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.CodeARM64
{
    /// <summary>
    /// Turns the instruction words this back end emits into A64 assembler text for the listing,
    /// written as GNU objdump writes it (with its aliases mov and cmp)
    /// </summary>
    public static class Disassembler
    {
        /// <summary>
        /// Names of the condition codes
        /// </summary>
        private static readonly string[] s_arConditions = { "eq", "ne", "cs", "cc", "mi", "pl", "vs", "vc", "hi", "ls", "ge", "lt", "gt", "le", "al", "nv" };

        /// <summary>
        /// Names of the extend options of ADD (extended register)
        /// </summary>
        private static readonly string[] s_arExtends = { "uxtb", "uxth", "uxtw", "uxtx", "sxtb", "sxth", "sxtw", "sxtx" };

        /// <summary>
        /// Appends the assembler text of an instruction
        /// </summary>
        /// <param name="uiInstruction">Instruction word</param>
        /// <param name="uiAddress">Address of the instruction, for branch and literal targets</param>
        /// <param name="sb"></param>
        /// <returns>False if the word is no instruction form this back end emits</returns>
        public static bool DisassembleInstruction(uint uiInstruction, uint uiAddress, StringBuilder sb)
        {
            string stText = Decode(uiInstruction, uiAddress);
            if (stText == null)
                return false;
            sb.Append(stText);
            return true;
        }

        private static string Decode(uint ui, uint uiAddress)
        {
            bool b64Bit = Bit(ui, 31);
            uint uiRd = ui & 31, uiRn = Bits(ui, 5, 5), uiRm = Bits(ui, 16, 5);

            // branches
            if ((ui & 0xFC000000u) == 0x14000000u)
                return "b\t" + Target(uiAddress, ui, 0, 26);
            if ((ui & 0xFF000010u) == 0x54000000u)
                return "b." + s_arConditions[ui & 15] + "\t" + Target(uiAddress, ui, 5, 19);
            if ((ui & 0xFFFFFC1Fu) == 0xD63F0000u)
                return "blr\t" + Reg(true, uiRn, false);
            if ((ui & 0xFFFFFC1Fu) == 0xD61F0000u)
                return "br\t" + Reg(true, uiRn, false);
            if ((ui & 0xFFFFFC1Fu) == 0xD65F0000u)
                return uiRn == 30 ? "ret" : "ret\t" + Reg(true, uiRn, false);

            // ADD/SUB (immediate), CMP and MOV to or from SP
            if ((ui & 0x1F800000u) == 0x11000000u)
            {
                bool bSub = Bit(ui, 30), bFlags = Bit(ui, 29);
                string stImm = "#0x" + Bits(ui, 10, 12).ToString("x") + (Bit(ui, 22) ? ", lsl #12" : "");
                if (bFlags && uiRd == 31)
                    return (bSub ? "cmp\t" : "cmn\t") + Reg(b64Bit, uiRn, true) + ", " + stImm;
                if (!bSub && !bFlags && (ui & 0x007FFC00u) == 0 && (uiRd == 31 || uiRn == 31))
                    return "mov\t" + Reg(b64Bit, uiRd, true) + ", " + Reg(b64Bit, uiRn, true);
                return (bSub ? "sub" : "add") + (bFlags ? "s\t" : "\t") + Reg(b64Bit, uiRd, !bFlags) + ", " + Reg(b64Bit, uiRn, true) + ", " + stImm;
            }

            // ADD/SUB (shifted register) without shift, CMP
            if ((ui & 0x1F20FC00u) == 0x0B000000u)
            {
                bool bSub = Bit(ui, 30), bFlags = Bit(ui, 29);
                string stOperands = Reg(b64Bit, uiRn, false) + ", " + Reg(b64Bit, uiRm, false);
                if (bFlags && uiRd == 31)
                    return (bSub ? "cmp\t" : "cmn\t") + stOperands;
                return (bSub ? "sub" : "add") + (bFlags ? "s\t" : "\t") + Reg(b64Bit, uiRd, false) + ", " + stOperands;
            }

            // ADD/SUB (extended register)
            if ((ui & 0x3FE00000u) == 0x0B200000u)
            {
                uint uiOption = Bits(ui, 13, 3), uiShift = Bits(ui, 10, 3);
                return (Bit(ui, 30) ? "sub\t" : "add\t") + Reg(b64Bit, uiRd, true) + ", " + Reg(b64Bit, uiRn, true) + ", " +
                    Reg((uiOption & 3) == 3, uiRm, false) + ", " + s_arExtends[uiOption] + (uiShift != 0 ? " #" + uiShift : "");
            }

            // ORR (shifted register) without shift: MOV
            if ((ui & 0x7F20FC00u) == 0x2A000000u)
            {
                if (uiRn == 31)
                    return "mov\t" + Reg(b64Bit, uiRd, false) + ", " + Reg(b64Bit, uiRm, false);
                return "orr\t" + Reg(b64Bit, uiRd, false) + ", " + Reg(b64Bit, uiRn, false) + ", " + Reg(b64Bit, uiRm, false);
            }

            // floating point: FCMP, FMOV (register), FMOV (general)
            bool bDouble = Bit(ui, 22);
            if ((ui & 0xFFA0FC07u) == 0x1E202000u)
                return (Bit(ui, 4) ? "fcmpe\t" : "fcmp\t") + Fpu(bDouble, uiRn) + ", " + (Bit(ui, 3) ? "#0.0" : Fpu(bDouble, uiRm));
            if ((ui & 0xFFBFFC00u) == 0x1E204000u)
                return "fmov\t" + Fpu(bDouble, uiRd) + ", " + Fpu(bDouble, uiRn);
            if ((ui & 0xFFFEFC00u) == 0x1E260000u || (ui & 0xFFFEFC00u) == 0x9E660000u)
            {
                if (Bit(ui, 16))
                    return "fmov\t" + Fpu(b64Bit, uiRd) + ", " + Reg(b64Bit, uiRn, false);
                return "fmov\t" + Reg(b64Bit, uiRd, false) + ", " + Fpu(b64Bit, uiRn);
            }

            // MOVZ (MOV) and MOVK
            if ((ui & 0x5F800000u) == 0x52800000u)
            {
                uint uiImm = Bits(ui, 5, 16), uiShift = Bits(ui, 21, 2) * 16;
                string stRd = Reg(b64Bit, uiRd, false);
                if (Bit(ui, 29))
                    return "movk\t" + stRd + ", #0x" + uiImm.ToString("x") + (uiShift != 0 ? ", lsl #" + uiShift : "");
                if (uiImm == 0 && uiShift != 0)
                    return "movz\t" + stRd + ", #0x0, lsl #" + uiShift;
                return "mov\t" + stRd + ", #0x" + ((ulong)uiImm << (int)uiShift).ToString("x");
            }

            // ADR
            if ((ui & 0x9F000000u) == 0x10000000u)
            {
                int nOffset = SignExtend((Bits(ui, 5, 19) << 2) | Bits(ui, 29, 2), 21);
                return "adr\t" + Reg(true, uiRd, false) + ", 0x" + ((uint)(uiAddress + nOffset)).ToString("x");
            }

            // LDR (literal), 32 and 64 bit, general purpose and FPU
            if ((ui & 0xBB000000u) == 0x18000000u)
                return "ldr\t" + Transfer(Bit(ui, 26), Bit(ui, 30) ? 3u : 2u, uiRd) + ", " + Target(uiAddress, ui, 5, 19);

            // LDR/STR: unsigned offset, unscaled, pre- and post-index, register offset
            if ((ui & 0x3A000000u) == 0x38000000u && Bits(ui, 23, 1) == 0)
            {
                uint uiSize = Bits(ui, 30, 2);
                bool bFpu = Bit(ui, 26), bLoad = Bit(ui, 22);
                if (bFpu && uiSize < 2)
                    return null;
                string stSuffix = bFpu ? "" : (uiSize == 0 ? "b" : (uiSize == 1 ? "h" : ""));
                string stName = (bLoad ? "ldr" : "str") + stSuffix + "\t";
                string stRt = Transfer(bFpu, uiSize, uiRd) + ", ";
                string stBase = "[" + Reg(true, uiRn, true);
                if (Bit(ui, 24))
                {
                    uint uiOffset = Bits(ui, 10, 12) << (int)uiSize;
                    return stName + stRt + stBase + (uiOffset != 0 ? ", #" + uiOffset : "") + "]";
                }
                int nImm9 = SignExtend(Bits(ui, 12, 9), 9);
                switch (Bits(ui, 21, 1) << 2 | Bits(ui, 10, 2))
                {
                    case 0:
                        return (bLoad ? "ldur" : "stur") + stSuffix + "\t" + stRt + stBase + (nImm9 != 0 ? ", #" + nImm9 : "") + "]";
                    case 1:
                        return stName + stRt + stBase + "], #" + nImm9;
                    case 3:
                        return stName + stRt + stBase + ", #" + nImm9 + "]!";
                    case 6:
                        if (Bits(ui, 13, 3) != 3)
                            return null;
                        return stName + stRt + stBase + ", " + Reg(true, uiRm, false) + (Bit(ui, 12) ? ", lsl #" + uiSize : "") + "]";
                }
                return null;
            }

            // LDP/STP: signed offset, pre- and post-index, X and D
            if ((ui & 0x3A000000u) == 0x28000000u)
            {
                bool bFpu = Bit(ui, 26);
                uint uiOpc = Bits(ui, 30, 2), uiMode = Bits(ui, 23, 3);
                if (uiOpc != (bFpu ? 1u : 2u) || uiMode == 0)
                    return null;
                int nOffset = SignExtend(Bits(ui, 15, 7), 7) * 8;
                string stText = (Bit(ui, 22) ? "ldp\t" : "stp\t") + Transfer(bFpu, 3, uiRd) + ", " + Transfer(bFpu, 3, Bits(ui, 10, 5)) + ", [" + Reg(true, uiRn, true);
                if (uiMode == 1)
                    return stText + "], #" + nOffset;
                if (uiMode == 3)
                    return stText + ", #" + nOffset + "]!";
                return stText + (nOffset != 0 ? ", #" + nOffset : "") + "]";
            }

            return null;
        }

        /// <summary>
        /// Name of a general purpose register; 31 is SP or the zero register
        /// </summary>
        private static string Reg(bool b64Bit, uint uiNum, bool bSP)
        {
            if (uiNum == 31)
                return bSP ? (b64Bit ? "sp" : "wsp") : (b64Bit ? "xzr" : "wzr");
            return (b64Bit ? "x" : "w") + uiNum;
        }

        /// <summary>
        /// Name of an FPU register, single or double
        /// </summary>
        private static string Fpu(bool bDouble, uint uiNum)
        {
            return (bDouble ? "d" : "s") + uiNum;
        }

        /// <summary>
        /// Name of the register a load or store transfers, by its access size (log2)
        /// </summary>
        private static string Transfer(bool bFpu, uint uiSize, uint uiNum)
        {
            return bFpu ? Fpu(uiSize == 3, uiNum) : Reg(uiSize == 3, uiNum, false);
        }

        /// <summary>
        /// Address a word offset field points to
        /// </summary>
        private static string Target(uint uiAddress, uint ui, int nPos, int nLen)
        {
            return "0x" + ((uint)(uiAddress + SignExtend(Bits(ui, nPos, nLen), nLen) * 4)).ToString("x");
        }

        private static int SignExtend(uint uiValue, int nBits)
        {
            return (int)(uiValue << (32 - nBits)) >> (32 - nBits);
        }

        private static bool Bit(uint ui, int nPos)
        {
            return BitHelper.GetBit(ui, nPos) == 1;
        }

        private static uint Bits(uint ui, int nPos, int nLen)
        {
            return BitHelper.GetBits(ui, nPos, nLen);
        }
    }
}
