/*
 * Checks the ARM64 disassembler in two ways: through the listing of a whole compiled routine,
 * where comments, breakpoints, branches and the constant table must appear in order, and word by
 * word against the text objdump prints for each instruction form, including that an unhandled word
 * is refused.
 */
using System.Linq;
using System.Text;
using PELTELOR.ElreVia.CodeARM64;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Host;
using Xunit;

namespace CodeARM64.Tests
{
    public class DisassemblerTests
    {
        [Fact]
        public void ListingShowsAddressBreakpointWordTextAndConstantTable()
        {
            var host = new TestHost();
            var be = host.BackEnd;
            host.Compile(() =>
            {
                // The comment takes no bytes, so it lists as a line with no address, and the label
                // still lands at 0x8, right after the two prologue words.
                be.AppendComment("loop");
                be.DefineLabel("L");
                // The breakpoint goes to the next instruction appended, the cmp at 0x8, which is
                // why that line carries the BP mark.
                be.DefineBreakpoint(new LiteralExpression(0, new DataType(TypeClass.DWORD)));
                // This lists as cmp w1, #0 followed by a b.eq back to L: 0x54FFFFE0 holds the word
                // offset -1, which leads from 0xC to 0x8.
                be.CodeJump(host.Gp(1), "L", true);
                // The value 0x1000 lands in the constant table after ret, at 0x1C, and the ldr x26
                // at 0x10 reaches it through the word offset 3, which is 12 bytes.
                be.GetGlobalDataPointer(TypeClass.DWORD, 0x1000, 1, out _);
            });
            // Removing carriage returns lets the split work with either line ending, and the
            // filter below drops the empty piece after the last newline.
            string[] lines = host.Code.Listing.Replace("\r", "").Split('\n');
            Assert.Equal(new[] {
                "00000000    A9BF7BFD:\tstp\tx29, x30, [sp, #-16]!",
                "00000004    910003FD:\tmov\tx29, sp",
                ";loop",
                "00000008 BP 7100003F:\tcmp\tw1, #0x0",
                "0000000C    54FFFFE0:\tb.eq\t0x8",
                "00000010    5800007A:\tldr\tx26, 0x1c",
                "00000014    A8C17BFD:\tldp\tx29, x30, [sp], #16",
                "00000018    D65F03C0:\tret",
                ";Begin constanttable",
                "0000001C\t0000000000001000",
                ";End constanttable" }, lines.Where(l => l.Length > 0));
        }

        [Fact]
        public void EachFormReadsAsObjdumpWritesIt()
        {
            // Addresses matter for PC-relative forms, which print absolute targets: b.lt at 0x4
            // with word offset 4 shows 0x14, and adr x19 at 0x94 with offset 16 shows 0xa4.
            // Aliases follow objdump: add #0 to or from sp reads as mov, orr with the zero
            // register reads as mov, subs to the zero register reads as cmp, and movz reads as mov
            // unless a zero is shifted.
            var forms = new (uint Word, uint Address, string Text)[]
            {
                (0x14000002, 0x0, "b\t0x8"),
                (0x5400008B, 0x4, "b.lt\t0x14"),
                (0xD63F0260, 0x8, "blr\tx19"),
                (0xD61F0260, 0xC, "br\tx19"),
                (0xD65F03C0, 0x10, "ret"),
                (0x910083FF, 0x18, "add\tsp, sp, #0x20"),
                (0xF140143F, 0x20, "cmp\tx1, #0x5, lsl #12"),
                (0x9100003F, 0x24, "mov\tsp, x1"),
                (0x910003FD, 0x28, "mov\tx29, sp"),
                (0x4B13037B, 0x34, "sub\tw27, w27, w19"),
                (0x6B02003F, 0x38, "cmp\tw1, w2"),
                (0x8B34C273, 0x40, "add\tx19, x19, w20, sxtw"),
                (0xAA0103E2, 0x44, "mov\tx2, x1"),
                (0x713FFC3F, 0x50, "cmp\tw1, #0xfff"),
                (0x1E622030, 0x58, "fcmpe\td1, d2"),
                (0x1E602028, 0x5C, "fcmp\td1, #0.0"),
                (0x1E604022, 0x64, "fmov\td2, d1"),
                (0x9E670260, 0x6C, "fmov\td0, x19"),
                (0x1E260001, 0x70, "fmov\tw1, s0"),
                (0xD2824681, 0x7C, "mov\tx1, #0x1234"),
                (0xD2A00001, 0x84, "movz\tx1, #0x0, lsl #16"),
                (0xF2C24681, 0x8C, "movk\tx1, #0x1234, lsl #32"),
                (0x10000093, 0x94, "adr\tx19, 0xa4"),
                (0xF9400033, 0x98, "ldr\tx19, [x1]"),
                (0xB97FFC22, 0x9C, "ldr\tw2, [x1, #16380]"),
                (0x39400020, 0xA0, "ldrb\tw0, [x1]"),
                (0x79000C20, 0xA4, "strh\tw0, [x1, #6]"),
                (0xBD000422, 0xA8, "str\ts2, [x1, #4]"),
                (0xF85F8022, 0xB0, "ldur\tx2, [x1, #-8]"),
                (0xF81F0FE1, 0xC0, "str\tx1, [sp, #-16]!"),
                (0xF84107E1, 0xC4, "ldr\tx1, [sp], #16"),
                (0xA9BF7BFD, 0xD0, "stp\tx29, x30, [sp, #-16]!"),
                (0xA8C17BFD, 0xD4, "ldp\tx29, x30, [sp], #16"),
                (0x6DBF0BE1, 0xD8, "stp\td1, d2, [sp, #-16]!"),
                (0x580001FC, 0xE8, "ldr\tx28, 0x124"),
                (0xB8747A74, 0xF0, "ldr\tw20, [x19, x20, lsl #2]"),
                (0x17FFFFFF, 0xFC, "b\t0xf8"),
            };
            foreach (var form in forms)
            {
                var sb = new StringBuilder();
                // The expected text doubles as the failure message, so a refused word names its
                // own form.
                Assert.True(Disassembler.DisassembleInstruction(form.Word, form.Address, sb), form.Text);
                Assert.Equal(form.Text, sb.ToString());
            }
            // A word that matches none of the handled forms gives false.
            Assert.False(Disassembler.DisassembleInstruction(0x12800001, 0, new StringBuilder())); // movn
        }
    }
}
