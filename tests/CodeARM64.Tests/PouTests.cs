using System.Linq;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Host;
using Xunit;

namespace CodeARM64.Tests
{
    public class PouTests
    {
        static Variable Var(TypeClass tc, int nOffset) => new Variable(new DataType(tc), new DataLocation(nOffset));

        static Signature CppFunction(IVariable[] inputs, params IVariable[] outputs)
        {
            var sig = new Signature { Name = "F", POUType = Operator.FUNCTION, AllInputs = inputs, Outputs = outputs };
            sig.Attributes.Add(CompileAttributes.ATTRIBUTE_CPPCOMPATIBLE);
            return sig;
        }

        [Fact]
        public void SetupReadsTargetSettings()
        {
            var host = new TestHost();
            host.BackEnd.Setup(null);
            Assert.False(host.BackEnd.MotorolaByteOrder);

            var settings = new TargetSettings();
            settings.Values["MotorolaByteOrder"] = "true";
            settings.Values["StackAlignment"] = "32";
            settings.Values["ExternalLinkage"] = " div , Fdiv";
            host.BackEnd.Setup(settings);
            Assert.True(host.BackEnd.MotorolaByteOrder);
            foreach (string stField in new[] { "m_bDIVExternal", "m_bFDIVExternal" })
                Assert.True((bool)host.BackEnd.GetType().GetField(stField,
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(host.BackEnd));

            // the stack alignment: x0 is live, so it is pushed and gets SP + alignment
            uint[] words = host.Compile(() =>
            {
                host.Gp(0).Use();
                host.BackEnd.CodeCall(host.Gp(19), true);
                host.Gp(0).Free();
            });
            TestHost.Find(words, 0xF81F0FE0, 0x910083E0); // str x0, [sp, #-16]!; add x0, sp, #0x20
        }

        [Fact]
        public void PrologAndEpilogSaveUsedRegisters()
        {
            var host = new TestHost();
            uint[] words = host.Compile(() =>
            {
                IRegister gp = host.BackEnd.AllocateGPRegister();
                IRegister fpu = host.BackEnd.AllocateFPURegister();
                host.BackEnd.CodeLoadConstant(0x12345, TypeClass.DWORD, gp);
                host.BackEnd.FreeRegister(gp);
                host.BackEnd.FreeRegister(fpu);
            }, 32);
            Assert.Equal(new uint[] {
                0xA9BF7BFD, 0x910003FD, 0xD10083FF, // stp x29, x30, [sp, #-16]!; mov x29, sp; sub sp, sp, #0x20
                0xF81F0FF3, 0xFC1F0FE8,             // str x19, [sp, #-16]!; str d8, [sp, #-16]!
                0x528468B3, 0x72A00033,             // mov w19, #0x2345; movk w19, #0x1, lsl #16
                0xFC4107E8, 0xF84107F3,             // ldr d8, [sp], #16; ldr x19, [sp], #16
                0x910083FF, 0xA8C17BFD, 0xD65F03C0  // add sp, sp, #0x20; ldp x29, x30, [sp], #16; ret
            }, words);
            Assert.Equal(48, host.Pou.CodeGeneratorStackSize);
            Assert.Empty(host.Code.Errors);
        }

        [Fact]
        public void SystemEntryLoadsDebugHandlerAndTryFrameSavesIpGpBp()
        {
            var host = new TestHost();
            host.Scope.Signatures.Add(new Signature { Name = "SysCpuDebugHandler", FPDataLocation = new DataLocation(0x100, 2) });
            host.BackEnd.GeneratePOUProlog(true, 0, 0, host.Pou);
            host.BackEnd.GeneratePOUEpilog(true, 0);
            host.BackEnd.GenerateTryProlog();
            host.BackEnd.GenerateTryEpilog();
            uint[] words = host.Generate();
            Assert.Equal(new uint[] {
                0xA9BF7BFD, 0x910003FD, 0xA9BF73FA,             // stp x29, x30; mov x29, sp; stp x26, x28, [sp, #-16]!
                0x580001FC, 0xF940039C,                         // ldr x28, 0x48; ldr x28, [x28]
                0xA8C173FA, 0xA8C17BFD, 0xD65F03C0,             // ldp x26, x28; ldp x29, x30; ret
                0xA9BF7BFD, 0xF9400BFD,                         // stp x29, x30, [sp, #-16]!; ldr x29, [sp, #16]
                0xA9BF6BFB, 0xF81F0FFC,                         // stp x27, x26, [sp, #-16]!; str x28, [sp, #-16]!
                0x5800011C, 0xF940039C,                         // ldr x28, 0x50; ldr x28, [x28]
                0xF84107FC, 0xA8C16BFB, 0xA8C17BFD, 0xD65F03C0  // ldr x28, [sp], #16; ldp x27, x26; ldp x29, x30; ret
            }, words.Take(18));
            Assert.Equal(0x100ul, host.Literal(words, 3));
            Assert.Equal(0x100ul, host.Literal(words, 12));
            Assert.Equal(new[] { (72, 2), (80, 2) }, host.Code.Relocations.Relocations);
        }

        [Fact]
        public void CppCompatibleFrameStoresInputsAndLoadsOutput()
        {
            var host = new TestHost(signature: CppFunction(
                new[] { Var(TypeClass.TypeDInt, 8), Var(TypeClass.LREAL, 0), Var(TypeClass.DWORD, 16) }, Var(TypeClass.LREAL, 24)));
            Assert.Equal(new uint[] {
                0xD10083FF, 0xFD0003E0, 0xF90007E0, 0xF9000BE1, // sub sp, sp, #0x20; str d0, [sp]; str x0, [sp, #8]; str x1, [sp, #16]
                0xA9BF7BFD, 0x910003FD, 0xD10043FF,             // stp x29, x30; mov x29, sp; sub sp, sp, #0x10
                0xFD400FA0,                                     // ldr d0, [x29, #24]
                0x910043FF, 0xA8C17BFD, 0x910083FF, 0xD65F03C0  // add sp, sp, #0x10; ldp x29, x30; add sp, sp, #0x20; ret
            }, host.Compile(null, 16));
            Assert.Empty(host.Code.Errors);
        }

        [Fact]
        public void CppCompatibleFrameCopiesStackInputs()
        {
            var inputs = Enumerable.Range(0, 9).Select(i => (IVariable)Var(TypeClass.LWORD, 8 * i)).ToArray();
            var host = new TestHost(signature: CppFunction(inputs, Var(TypeClass.DWORD, 80)));
            uint[] words = host.Compile(null);
            Assert.Equal(new uint[] { 0xA9BF27E8, 0x910003E8, 0xD10143FF, 0xF90003E0 }, words.Take(4)); // stp x8, x9; mov x8, sp; sub sp, sp, #0x50; str x0, [sp]
            TestHost.Find(words,
                0xF9001FE7, 0xF9400909, 0xF90023E9, // str x7, [sp, #56]; ldr x9, [x8, #16]; str x9, [sp, #64]
                0xF9402BE8, 0xF9402FE9,             // ldr x8, [sp, #80]; ldr x9, [sp, #88]
                0xA9BF7BFD, 0x910003FD, 0xB94053A0, // stp x29, x30; mov x29, sp; ldr w0, [x29, #80]
                0xA8C17BFD, 0x910183FF, 0xD65F03C0); // ldp x29, x30; add sp, sp, #0x60; ret
            Assert.Empty(host.Code.Errors);

            host = new TestHost(signature: CppFunction(inputs, Var(TypeClass.DWORD, 80), Var(TypeClass.DWORD, 88)));
            host.Compile(null);
            Assert.Contains("Internal Error (ARM64): Invalid c++ compatible attribute", host.Code.Errors);
        }

        [Fact]
        public void GlobalDataPointerIsReusedWithinAreaAndReloadedAfterJump()
        {
            var host = new TestHost();
            var be = host.BackEnd;
            int nOffset1 = -1, nOffset2 = -1, nOffset3 = -1;
            uint[] words = host.Compile(() =>
            {
                Assert.Equal(26u, be.GetGlobalDataPointer(TypeClass.DWORD, 0x1000, 1, out nOffset1).Num);
                be.GetGlobalDataPointer(TypeClass.DWORD, 0x1010, 1, out nOffset2);
                be.CodeJump("L");
                be.DefineLabel("L");
                be.GetGlobalDataPointer(TypeClass.DWORD, 0x1010, 1, out nOffset3);
            });
            Assert.Equal((0, 16, 0), (nOffset1, nOffset2, nOffset3));
            int[] loads = Enumerable.Range(0, words.Length).Where(i => (words[i] & 0xFF00001F) == 0x5800001A).ToArray();
            Assert.Equal(2, loads.Length);
            Assert.Equal(new[] { 0x1000ul, 0x1010ul }, loads.Select(i => host.Literal(words, i)));
            Assert.Equal(new[] { 1, 1 }, host.Code.Relocations.Relocations.Select(r => r.Area));
            Assert.Equal(words.Length * 4 - 16, host.Code.Relocations.Relocations[0].Offset);
        }

        [Fact]
        public void MisalignedFlagFollowsTheTypeSize()
        {
            var host = new TestHost();
            var be = host.BackEnd;
            bool b1 = false, b2 = true, b3 = false, b4 = true;
            host.Compile(() =>
            {
                be.GetGlobalDataPointer(TypeClass.DWORD, 0x1002, 1, out _, out b1);
                be.GetGlobalDataPointer(TypeClass.DWORD, 0x1004, 1, out _, out b2);
                be.GetGlobalDataPointer(TypeClass.LWORD, 0x1004, 1, out _, out b3);
                be.GetGlobalDataPointer(TypeClass.LWORD, 0x1008, 1, out _, out b4);
            });
            Assert.Equal((true, false, true, false), (b1, b2, b3, b4));
        }

        [Fact]
        public void OldSchemePlacesOneTableAtTheEnd()
        {
            var host = new TestHost("3.5.16.0");
            uint[] words = host.Compile(() =>
            {
                host.BackEnd.GetGlobalDataPointer(TypeClass.LWORD, 0x1000, 1, out _);
                host.BackEnd.GetGlobalDataPointer(TypeClass.LWORD, 0x2000, 2, out _);
            });
            Assert.Equal(new uint[] { 0xA9BF7BFD, 0x910003FD, 0x5800009A, 0x580000BA, 0xA8C17BFD, 0xD65F03C0 }, words.Take(6));
            Assert.Equal(new[] { 0x1000ul, 0x2000ul }, new[] { host.Literal(words, 2), host.Literal(words, 3) });
            Assert.Equal(10, words.Length);
        }

        [Fact]
        public void NewSchemeOpensATableWhenCodeOutgrowsTheReach()
        {
            var host = new TestHost();
            uint[] words = host.Compile(() =>
            {
                host.BackEnd.GetGlobalDataPointer(TypeClass.LWORD, 0x1000, 1, out _);
                for (int i = 0; i < 270000; i++)
                    host.BackEnd.CodeMove(host.Gp(19), host.Gp(20));
                host.BackEnd.GetGlobalDataPointer(TypeClass.LWORD, 0x2000, 2, out _);
            });
            Assert.Empty(host.Code.Errors);
            int[] loads = Enumerable.Range(0, words.Length).Where(i => (words[i] & 0xFF00001F) == 0x5800001A).ToArray();
            Assert.Equal(new[] { 0x1000ul, 0x2000ul }, loads.Select(i => host.Literal(words, i)));
            int nBranch = System.Array.IndexOf(words, 0x14000003u); // b over a table of one entry
            Assert.InRange(nBranch, loads[0], loads[1]);
            Assert.Equal(0x1000ul, host.Literal(words, loads[0]));
            Assert.Equal(4 * (nBranch + 1), host.Code.Relocations.Relocations[0].Offset);
        }

        [Fact]
        public void BreakpointCarriesGlobalDataStateAndSuccessor()
        {
            var host = new TestHost();
            var be = host.BackEnd;
            host.Compile(() =>
            {
                be.GetGlobalDataPointer(TypeClass.DWORD, 0x1000, 1, out _);
                be.DefineBreakpoint(new LiteralExpression(0, new DataType(TypeClass.DWORD)));
                IRegister reg = be.AllocateGPRegister();
                be.CodeLoadConstant(1, TypeClass.DWORD, reg); // at 16, after stp, mov, str x19 and ldr
                be.FreeRegister(reg);
            });
            Breakpoint bp = host.Code.Breakpoints.Single();
            Assert.Equal((1, 0x1000), (bp.AreaGPRegister, bp.OffsetGPRegister));
            Assert.Equal(new[] { 20 }, bp.Successors);
        }

        [Fact]
        public void CommentsErrorsAndAssertsReachTheCode()
        {
            var host = new TestHost();
            var be = host.BackEnd;
            host.Compile(() =>
            {
                be.AppendComment("hello");
                be.AppendError("bad");
                be.Assert(true, "fine");
                be.Assert(false, "boom");
            });
            Assert.Contains(";hello", host.Code.Listing);
            Assert.Equal(new[] { "bad", "Internal Error (ARM64): boom" }, host.Code.Errors);
        }

        [Fact]
        public void PushAndPopPairRegistersOfAKind()
        {
            var host = new TestHost();
            var be = host.BackEnd;
            IRegister x1 = host.Gp(1), x2 = host.Gp(2), x3 = host.Gp(3), d1 = host.Fpu(1), d2 = host.Fpu(2);
            uint[] words = host.Compile(() =>
            {
                foreach (IRegister[] regs in new[] { new[] { x1 }, new[] { x1, x2 }, new[] { x1, x2, x3 }, new[] { d1, d2 }, new[] { x1, d1 } })
                {
                    be.CodePush(regs);
                    be.CodePop(regs);
                }
            });
            TestHost.Find(words,
                0xF81F0FE1, 0xF84107E1,                         // str x1, [sp, #-16]!; ldr x1, [sp], #16
                0xA9BF0BE1, 0xA8C10BE1,                         // stp x1, x2, [sp, #-16]!; ldp x1, x2, [sp], #16
                0xA9BF0BE1, 0xF81F0FE3, 0xF84107E3, 0xA8C10BE1, // stp x1, x2; str x3; ldr x3; ldp x1, x2
                0x6DBF0BE1, 0x6CC10BE1,                         // stp d1, d2, [sp, #-16]!; ldp d1, d2, [sp], #16
                0xF81F0FE1, 0xFC1F0FE1, 0xFC4107E1, 0xF84107E1); // str x1; str d1; ldr d1; ldr x1
            Assert.Equal(48, host.Pou.CodeGeneratorStackSize);
            Assert.Empty(host.Code.Errors);
        }

        [Fact]
        public void LoadStoreOffsetForms()
        {
            var host = new TestHost();
            var be = host.BackEnd;
            IRegister x1 = host.Gp(1), x2 = host.Gp(2);
            uint[] words = host.Compile(() =>
            {
                be.CodeLoad(TypeClass.DWORD, x1, null, 16380, x2);
                be.CodeLoad(TypeClass.LWORD, x1, null, -8, x2);
                be.CodeStore(TypeClass.DWORD, x1, null, 3, x2);
                be.CodeStore(TypeClass.REAL, x1, null, 4, host.Fpu(2));
            });
            TestHost.Find(words,
                0xB97FFC22, // ldr w2, [x1, #16380]
                0xF85F8022, // ldur x2, [x1, #-8]
                0xB8003022, // stur w2, [x1, #3]
                0xBD000422); // str s2, [x1, #4]
            Assert.Empty(host.Code.Errors);

            host = new TestHost();
            host.Compile(() => host.BackEnd.CodeLoad(TypeClass.LWORD, host.Gp(1), null, 40000, host.Gp(2)));
            Assert.Contains("Internal Error (ARM64): Invalid load/store offset", host.Code.Errors);
        }
    }
}
