/*
 * Checks how the ARM64 back end emits jumps. Each test compiles a small body inside a fresh
 * TestHost and compares the emitted instruction words that follow the two prolog words. Because
 * every test builds its own host, labels, registers and errors never carry over between tests.
 * Branch words are matched exactly, so any change in offset encoding, condition choice or compare
 * form shows up as a failing word.
 */
using System.Linq;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Host;
using Xunit;

namespace CodeARM64.Tests
{
    public class JumpTests
    {
        [Fact]
        public void UnconditionalJumpForwardAndBackward()
        {
            var host = new TestHost();
            var be = host.BackEnd;
            // F is a forward reference that is resolved when the code is generated, and B is a
            // backward one. The b at body word 0 targets word 2 (offset 2), and the b at word 2
            // targets word 1 (offset -1).
            uint[] words = host.Compile(() =>
            {
                be.CodeJump("F");
                be.DefineLabel("B");
                be.CodeMove(host.Gp(1), host.Gp(2));
                be.DefineLabel("F");
                be.CodeJump("B");
            });
            // b 0x10; mov x2, x1; b 0xc
            Assert.Equal(new uint[] { 0x14000002, 0xAA0103E2, 0x17FFFFFF }, words.Skip(2).Take(3));
            Assert.Empty(host.Code.Errors);
        }

        [Fact]
        public void JumpOnRegisterTruth()
        {
            var host = new TestHost();
            var be = host.BackEnd;
            uint[] words = host.Compile(() =>
            {
                // With true, the 32-bit w1 is compared with zero and the branch is b.eq. With
                // false and the two extra flags, the full x1 is compared and the branch is b.ne.
                // Both branches land on word 4, where L is defined.
                be.CodeJump(host.Gp(1), "L", true);
                be.CodeJump(host.Gp(1), "L", false, true, true);
                be.DefineLabel("L");
            });
            // cmp w1, #0x0; b.eq L; cmp x1, #0x0; b.ne L
            Assert.Equal(new uint[] { 0x7100003F, 0x54000060, 0xF100003F, 0x54000021 }, words.Skip(2).Take(4));
        }

        [Fact]
        public void CompareRegistersAndJump()
        {
            // Each case gives the expected compare word and the condition field that goes into the
            // low four bits of b.cond. Signed types use lt, le, gt and ge, and unsigned ones use
            // lo, ls, hi and hs. Floating types use fcmpe, with conditions that differ between the
            // ordered and unordered operators.
            var cases = new (Operator Op, TypeClass Tc, uint Cmp, uint Cond)[]
            {
                (Operator.Less, TypeClass.TypeDInt, 0x6B02003F, 0xB),          // cmp w1, w2; b.lt
                (Operator.LessOrEqual, TypeClass.TypeDInt, 0x6B02003F, 0xD),   // b.le
                (Operator.Greater, TypeClass.TypeDInt, 0x6B02003F, 0xC),       // b.gt
                (Operator.GreaterOrEqual, TypeClass.TypeDInt, 0x6B02003F, 0xA),// b.ge
                (Operator.Less, TypeClass.DWORD, 0x6B02003F, 0x3),             // b.lo
                (Operator.LessOrEqual, TypeClass.DWORD, 0x6B02003F, 0x9),      // b.ls
                (Operator.Greater, TypeClass.DWORD, 0x6B02003F, 0x8),          // b.hi
                (Operator.GreaterOrEqual, TypeClass.LWORD, 0xEB02003F, 0x2),   // cmp x1, x2; b.hs
                (Operator.Less, TypeClass.LREAL, 0x1E622030, 0x4),             // fcmpe d1, d2; b.mi
                (Operator.ULess, TypeClass.LREAL, 0x1E622030, 0xB),            // b.lt: less or unordered
                (Operator.UGreater, TypeClass.REAL, 0x1E222030, 0x8),          // fcmpe s1, s2; b.hi: greater or unordered
                (Operator.GreaterOrEqual, TypeClass.REAL, 0x1E222030, 0xA),    // b.ge
                (Operator.UNotEqual, TypeClass.REAL, 0x1E222030, 0x1),         // b.ne
            };
            foreach (var c in cases)
            {
                var host = new TestHost();
                // REAL and LREAL compare floating registers, and every other type class compares
                // general registers.
                bool bReal = c.Tc == TypeClass.REAL || c.Tc == TypeClass.LREAL;
                IRegister r1 = bReal ? host.Fpu(1) : host.Gp(1), r2 = bReal ? host.Fpu(2) : host.Gp(2);
                uint[] words = host.Compile(() =>
                {
                    Assert.True(host.BackEnd.CodeJump(c.Op, c.Tc, r1, r2, "L"));
                    host.BackEnd.DefineLabel("L");
                });
                // 0x54000020 is b.cond with an offset of one word, because L is defined right
                // after the branch.
                Assert.Equal(new uint[] { c.Cmp, 0x54000020 | c.Cond }, words.Skip(2).Take(2));
            }

            // A STRING comparison is refused: CodeJump returns false and emits nothing, so only
            // the four prolog and epilog words remain.
            var hostString = new TestHost();
            hostString.Compile(() =>
                Assert.False(hostString.BackEnd.CodeJump(Operator.Equal, TypeClass.STRING, hostString.Gp(1), hostString.Gp(2), "L")));
            Assert.Equal(4, hostString.Code.Code.Length / 4);
        }

        [Fact]
        public void CompareWithConstantAndJump()
        {
            var host = new TestHost();
            var be = host.BackEnd;
            IRegister x1 = host.Gp(1);
            uint[] words = host.Compile(() =>
            {
                // 4095 fits the 12-bit immediate, and 0x5000 is 5 shifted left by 12, so both
                // compare directly. 0x5001 fits neither form, and 1 is not a floating zero, so
                // those calls return false and emit no words. The branch offsets of 5, 3 and 1
                // words to L at word 6 confirm this.
                Assert.True(be.CodeJump(Operator.Equal, TypeClass.DWORD, x1, 4095, "L"));
                Assert.True(be.CodeJump(Operator.Equal, TypeClass.LWORD, x1, 0x5000, "L"));
                Assert.False(be.CodeJump(Operator.Equal, TypeClass.DWORD, x1, 0x5001, "L"));
                Assert.False(be.CodeJump(Operator.Less, TypeClass.LREAL, host.Fpu(1), 1, "L"));
                Assert.True(be.CodeJump(Operator.Less, TypeClass.LREAL, host.Fpu(1), 0, "L"));
                be.DefineLabel("L");
            });
            // cmp w1, #0xfff; b.eq; cmp x1, #0x5, lsl #12; b.eq; fcmp d1, #0.0; b.mi
            Assert.Equal(new uint[] { 0x713FFC3F, 0x540000A0, 0xF140143F, 0x54000060, 0x1E602028, 0x54000024 }, words.Skip(2).Take(6));
        }

        [Fact]
        public void FarConditionalJumpBecomesNegatedBranchOverB()
        {
            var host = new TestHost();
            var be = host.BackEnd;
            uint[] words = host.Compile(() =>
            {
                // NEAR lies one word after the second branch, within b.cond range, so the first
                // compare branches to it directly.
                be.CodeJump(Operator.Less, TypeClass.TypeDInt, host.Gp(1), host.Gp(2), "NEAR");
                be.CodeJump(Operator.Less, TypeClass.TypeDInt, host.Gp(1), host.Gp(2), "FAR");
                be.DefineLabel("NEAR");
                // 270000 moves of four bytes each put FAR about 1.08 MB away, past the roughly 1
                // MB reach of b.cond. The second jump is therefore emitted as b.ge over an
                // unconditional b, whose offset is 270001 words.
                for (int i = 0; i < 270000; i++)
                    be.CodeMove(host.Gp(1), host.Gp(2));
                be.DefineLabel("FAR");
                be.CodeJump("UNDEFINED");
            });
            // cmp w1, w2; b.lt NEAR (one word); cmp w1, w2; b.ge .+8; b FAR
            Assert.Equal(new uint[] { 0x6B02003F, 0x5400008B, 0x6B02003F, 0x5400004A, 0x14041EB1 }, words.Skip(2).Take(5));
            // A jump to a label that is never defined still lets GenerateCode finish and leaves
            // exactly one error.
            Assert.Equal(new[] { "Label not defined: UNDEFINED" }, host.Code.Errors);
        }
    }
}
