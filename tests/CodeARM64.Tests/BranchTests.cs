/*
 * Checks the ARM64 branch helpers against fixed values: how a condition is negated, the
 * instruction words built for B and B.cond, and the byte offsets that their 26-bit and 19-bit word
 * fields can reach.
 */
using PELTELOR.ElreVia.CodeARM64;
using PELTELOR.ElreVia.Core.LanguageModel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CodeARM64.Tests
{
    public class BranchTests
    {
        /// <summary>
        /// Each row pairs a comparison with the operator that holds exactly when the first does
        /// not. An operator that is not a comparison, such as Plus, gives None.
        /// </summary>
        [Theory]
        [InlineData(Operator.Equal, Operator.NotEqual)]
        [InlineData(Operator.NotEqual, Operator.Equal)]
        [InlineData(Operator.Less, Operator.GreaterOrEqual)]
        [InlineData(Operator.GreaterOrEqual, Operator.Less)]
        [InlineData(Operator.LessOrEqual, Operator.Greater)]
        [InlineData(Operator.Greater, Operator.LessOrEqual)]
        [InlineData(Operator.UEqual, Operator.UNotEqual)]
        [InlineData(Operator.UNotEqual, Operator.UEqual)]
        [InlineData(Operator.ULess, Operator.UGreaterOrEqual)]
        [InlineData(Operator.UGreaterOrEqual, Operator.ULess)]
        [InlineData(Operator.ULessOrEqual, Operator.UGreater)]
        [InlineData(Operator.UGreater, Operator.ULessOrEqual)]
        [InlineData(Operator.Plus, Operator.None)]
        public void NegateConditionGivesTheComplement(Operator op, Operator expected)
        {
            // The name is fully qualified because inside namespace CodeARM64.Tests a bare
            // CodeARM64 would resolve to the namespace CodeARM64, not to the class.
            Assert.Equal(expected, PELTELOR.ElreVia.CodeARM64.CodeARM64.NegateCondition(op));
        }

        [Fact]
        public void BranchWordsForwardAndBackward()
        {
            // B stores the offset in words in its low 26 bits: 8 bytes is 2 words, so 0x14000000 |
            // 2; -8 is -2, which masks to 0x3FFFFFE and gives 0x17FFFFFE.
            Assert.Equal(0x14000002u, BranchInstruction.MakeUnconditionalBranch(8));    // b .+8
            Assert.Equal(0x17FFFFFEu, BranchInstruction.MakeUnconditionalBranch(-8));   // b .-8
            // B.cond stores the 19-bit word offset from bit 5 up and the condition in the low four
            // bits: for EQ (0), 2 << 5 = 0x40; for LT (0xB), -2 masks to 0x7FFFE, and shifted and
            // combined it gives 0xFFFFCB.
            Assert.Equal(0x54000040u, BranchInstruction.MakeConditionalBranch(Condition.EQ, 8));  // b.eq .+8
            Assert.Equal(0x54FFFFCBu, BranchInstruction.MakeConditionalBranch(Condition.LT, -8)); // b.lt .-8
        }

        [Fact]
        public void JumpOffsetRanges()
        {
            // Offsets are in bytes. A 19-bit word field covers -2^18 to 2^18-1 words, that is
            // -1048576 to 1048572 bytes, and a 26-bit field covers -134217728 to 134217724 bytes;
            // one word past either end fails.
            Assert.True(BranchInstruction.FitsInJumpOffset19(1048572));
            Assert.False(BranchInstruction.FitsInJumpOffset19(1048576));
            Assert.True(BranchInstruction.FitsInJumpOffset19(-1048576));
            Assert.False(BranchInstruction.FitsInJumpOffset19(-1048580));
            Assert.True(BranchInstruction.FitsInJumpOffset26(134217724));
            Assert.False(BranchInstruction.FitsInJumpOffset26(134217728));
            Assert.True(BranchInstruction.FitsInJumpOffset26(-134217728));
            Assert.False(BranchInstruction.FitsInJumpOffset26(-134217732));
        }
    }
}
