using System.Linq;
using PELTELOR.ElreVia.Core.LanguageModel;
using Xunit;

namespace CodeARM64.Tests
{
    public class JumpTableTests
    {
        [Fact]
        public void SwitchDispatchesThroughTable()
        {
            var host = new TestHost();
            var be = host.BackEnd;
            uint[] words = host.Compile(() =>
            {
                IRiscJumpTable jt = be.CreateJumpTable(TypeClass.DWORD, 3, 7);
                foreach (var (stLabel, lValue) in new[] { ("A", 3L), ("B", 4L), ("A", 5L), ("C", 6L), ("D", 7L) })
                    jt.AddLabel(stLabel, lValue);
                be.CodeJumpTable(host.Gp(1), jt);
                foreach (string stLabel in new[] { "A", "B", "C", "D" })
                {
                    be.DefineLabel(stLabel);
                    be.CodeMove(host.Gp(1), host.Gp(2));
                }
            });
            // sub w20, w1, #0x3; adr x19, .+16; ldr w20, [x19, x20, lsl #2]; add x19, x19, w20, sxtw; br x19
            Assert.Equal(new uint[] { 0x51000C34, 0x10000093, 0xB8747A74, 0x8B34C273, 0xD61F0260 }, words.Skip(3).Take(5));
            // the table at 32; A, B, C, D at 52, 56, 60, 64
            Assert.Equal(new[] { 52, 56, 52, 60, 64 }, words.Skip(8).Take(5).Select(w => 32 + (int)w));
            Assert.Empty(host.Code.Errors);
        }

        [Fact]
        public void StartZeroNeedsNoSubtraction()
        {
            var host = new TestHost();
            var be = host.BackEnd;
            uint[] words = host.Compile(() =>
            {
                IRiscJumpTable jt = be.CreateJumpTable(TypeClass.DWORD, 0, 1);
                jt.AddLabel("A", 0);
                jt.AddLabel("A", 1);
                be.CodeJumpTable(host.Gp(1), jt);
                be.DefineLabel("A");
            });
            // adr x19, .+16; ldr w20, [x19, x1, lsl #2]; add x19, x19, w20, sxtw; br x19; 8, 8
            Assert.Equal(new uint[] { 0x10000093, 0xB8617A74, 0x8B34C273, 0xD61F0260, 8, 8 }, words.Skip(3).Take(6));
        }
    }
}
