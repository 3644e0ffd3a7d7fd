using System.Linq;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Host;
using Xunit;

namespace CodeARM64.Tests
{
    public class CallTests
    {
        [Fact]
        public void InternalCallReloadsGlobalDataPointer()
        {
            var host = new TestHost();
            var be = host.BackEnd;
            uint[] words = host.Compile(() =>
            {
                be.GetGlobalDataPointer(TypeClass.DWORD, 0x1000, 1, out _);
                be.CodeCall(host.Gp(19), false);
                be.GetGlobalDataPointer(TypeClass.DWORD, 0x1000, 1, out _);
            });
            int nCall = TestHost.Find(words, 0xD63F0260); // blr x19
            Assert.Equal(0x5800001Au, words[nCall - 1] & 0xFF00001F); // ldr x26, <literal>
            Assert.Equal(0x5800001Au, words[nCall + 1] & 0xFF00001F);
        }

        [Fact]
        public void ExternalCallSavesCallerSavedRegisters()
        {
            var host = new TestHost();
            var be = host.BackEnd;
            uint[] words = host.Compile(() =>
            {
                host.Gp(1).Use();
                host.Gp(19).Use();
                host.Fpu(0).Use();
                be.CodeCall(host.Gp(20), true);
                host.Gp(0).Use();
                be.CodeCall(host.Gp(20), true);
            });
            TestHost.Find(words,
                0x910003E0,             // mov x0, sp
                0xF81F0FE1, 0xFC1F0FE0, // str x1, [sp, #-16]!; str d0, [sp, #-16]!
                0xD63F0280,             // blr x20
                0xFC4107E0, 0xF84107E1, // ldr d0, [sp], #16; ldr x1, [sp], #16
                0xF81F0FE0, 0x910043E0, // str x0, [sp, #-16]!; add x0, sp, #0x10
                0xF81F0FE1, 0xFC1F0FE0, 0xD63F0280, 0xFC4107E0, 0xF84107E1,
                0xF84107E0);            // ldr x0, [sp], #16
        }

        [Fact]
        public void ExternalCallWithExceptionInfo()
        {
            var host = new TestHost();
            uint[] words = host.Compile(() => host.BackEnd.CodeCall(host.Gp(20), true, true));
            TestHost.Find(words,
                0x910003E0, 0xF81F0FFD,                         // mov x0, sp; str x29, [sp, #-16]!
                0xD28A497A, 0xF2A9A83A, 0xF2C8297A, 0xF2EA6A9A, // mov x26, #STACKMARKER64 (movz, movk x3)
                0xF81F0FFA, 0xD280001A,                         // str x26, [sp, #-16]!; mov x26, #0x0
                0xD63F0280, 0xF90003FD,                         // blr x20; str x29, [sp]
                0xF84107FA, 0xF84107FD);                        // ldr x26, [sp], #16; ldr x29, [sp], #16
        }

        [Fact]
        public void CppExternalFunctionCallPassesArgumentsAndResult()
        {
            var dint = new DataType(TypeClass.TypeDInt);
            var lreal = new DataType(TypeClass.LREAL);
            var sig = new Signature { Name = "Ext", POUType = Operator.FUNCTION, Outputs = new[] { new Variable(dint, new DataLocation(0)) } };
            sig.Attributes.Add(CompileAttributes.ATTRIBUTE_CPPEXTERNAL);
            IAssignmentExpression Arg(int nOffset, long lValue, DataType type) => new AssignmentExpression(
                new VariableExpression(new Variable(type, new DataLocation(nOffset))), new LiteralExpression(lValue, type), type);
            // given in reverse: the input offsets decide the order
            var call = new CallExpression(Enumerable.Range(0, 9).Select(i => Arg(8 * i, i + 1, dint))
                .Append(Arg(72, 0x4000000000000000, lreal)).Reverse().ToArray());
            var target = new LiteralExpression(0x1234, new DataType(TypeClass.POINTER));

            var host = new TestHost();
            var be = host.BackEnd;
            IRegister result = null;
            uint[] words = host.Compile(() =>
            {
                host.Gp(0).Use();
                host.Gp(19).Use();
                result = be.GenerateExternalFunctionCall(call, sig, target);
                host.Gp(0).Free();
                host.Gp(19).Free();
                be.FreeRegister(result);
            });
            Assert.Equal(20u, result.Num);
            TestHost.Find(words,
                0xA9BF4FE0, 0xD10043FF,             // stp x0, x19, [sp, #-16]!; sub sp, sp, #0x10
                0x52800020, 0x52800041, 0x52800062, 0x52800083, // mov w0, #0x1; mov w1, #0x2; ...
                0x528000A4, 0x528000C5, 0x528000E6, 0x52800107, // ... mov w7, #0x8
                0x52800133, 0xB90003F3,             // mov w19, #0x9; str w19, [sp]
                0xD2E80013, 0x9E670260,             // mov x19, #0x4000000000000000; fmov d0, x19
                0xD2824693, 0xD63F0260,             // mov x19, #0x1234; blr x19
                0x910043FF, 0xAA0003F4,             // add sp, sp, #0x10; mov x20, x0
                0xA8C14FE0);                        // ldp x0, x19, [sp], #16
            Assert.Equal(0x910043FF, words[host.Code.Breakpoints.Single().Successors[0] / 4 - 1]);

            sig.Outputs = new[] { new Variable(lreal, new DataLocation(0)) };
            host = new TestHost();
            host.Compile(() =>
            {
                result = host.BackEnd.GenerateExternalFunctionCall(new CallExpression(), sig, target);
                host.BackEnd.FreeRegister(result);
            });
            Assert.Equal((0u, RegisterType.Fpu), (result.Num, result.Type));
            Assert.Empty(host.Code.Errors);
        }

        [Fact]
        public void RegisterMoves()
        {
            var host = new TestHost();
            var be = host.BackEnd;
            uint[] words = host.Compile(() =>
            {
                be.CodeMove(host.Gp(1), host.Gp(2));
                be.CodeMove(host.Gp(1), be.StackPointer);
                be.CodeMove(be.StackPointer, host.Gp(1));
                be.CodeMove(host.Fpu(1), host.Fpu(2));
                be.CodeMove(host.Gp(1), host.Fpu(2));
            });
            // mov x2, x1; mov sp, x1; mov x1, sp; fmov d2, d1
            TestHost.Find(words, 0xAA0103E2, 0x9100003F, 0x910003E1, 0x1E604022, 0xA8C17BFD);
            Assert.Equal(new[] { "Internal Error (ARM64): Incompatible register type" }, host.Code.Errors);
        }

        [Fact]
        public void IncrementCopiesAndBitAccess()
        {
            var host = new TestHost();
            var be = host.BackEnd;
            IRegister x1 = host.Gp(1), x2 = host.Gp(2);
            uint[] words = host.Compile(() =>
            {
                be.CodeIncrement(x1, 4);
                be.CodeMemcopy(x1, x2, 12);
                be.CodeStringCopy(x1, x2, 8, TypeClass.STRING);
                Assert.True(be.HasDirectAccess(TypeClass.DWORD, default));
                be.CodeRegisterBitAccess(x1, x2, default, 3);
            });
            TestHost.Find(words,
                0x11001021,                                     // add w1, w1, #0x4
                0xF9400033, 0xF9000053, 0xB9400833, 0xB9000853, // ldr x19, [x1]; str x19, [x2]; ldr w19, [x1, #8]; str w19, [x2, #8]
                0xF9400033, 0xF9000053);
            Assert.Equal(new[] { "Internal Error (ARM64): Invalid bit access!" }, host.Code.Errors);
        }

        [Fact]
        public void CppInstancePointer()
        {
            var host = new TestHost();
            uint[] words = host.Compile(() => host.BackEnd.InitCPPInstancePointer(24));
            // ldr x19, [x27]; ldur x19, [x19, #-8]; sub x27, x27, x19; str x27, [x29, #24]
            TestHost.Find(words, 0xF9400373, 0xF85F8273, 0xCB13037B, 0xF9000FBB);
        }

        [Fact]
        public void LoadConstantForms()
        {
            var host = new TestHost();
            var be = host.BackEnd;
            IRegister x1 = host.Gp(1);
            uint[] words = host.Compile(() =>
            {
                be.CodeLoadConstant(0, TypeClass.LWORD, x1);
                be.CodeLoadConstant(0x1234, TypeClass.LWORD, x1);
                be.CodeLoadConstant(0x12340000ABCD, TypeClass.LWORD, x1);
                be.CodeLoadConstant(-1, TypeClass.DWORD, x1);
                be.CodeLoadConstant(0x3FF0000000000000, TypeClass.LREAL, host.Fpu(1));
            });
            TestHost.Find(words,
                0xD2800001, 0xD2824681,             // mov x1, #0x0; mov x1, #0x1234
                0xD29579A1, 0xF2C24681,             // mov x1, #0xabcd; movk x1, #0x1234, lsl #32
                0x529FFFE1, 0x72BFFFE1,             // mov w1, #0xffff; movk w1, #0xffff, lsl #16
                0xD2E7FE13, 0x9E670261);            // mov x19, #0x3ff0000000000000; fmov d1, x19
        }
    }
}
