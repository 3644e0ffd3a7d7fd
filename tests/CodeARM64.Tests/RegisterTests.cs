/*
 * Checks the back end's register manager: the numbers given to the special pointers, the order in
 * which general and floating registers are handed out, how an allocation hint is honoured, and
 * that CheckRegisterManager reports registers left allocated.
 */
using PELTELOR.ElreVia.Core.LanguageModel;
using Xunit;

namespace CodeARM64.Tests
{
    public class RegisterTests
    {
        [Fact]
        public void InitializeSetsSpecialRegistersAndAllocationOrder()
        {
            var host = new TestHost();
            var be = host.BackEnd;
            Assert.Equal(27u, be.InstancePointer.Num);
            Assert.Equal(29u, be.FramePointer.Num);
            Assert.Equal(31u, be.StackPointer.Num);
            // The global data pointer is only queried after the prolog has run.
            be.GeneratePOUProlog(false, 0, 0, host.Pou);
            Assert.Equal(26u, be.GetGlobalDataPointer(TypeClass.DWORD, 0x100, 1, out _).Num);

            uint[] order = new uint[8];
            for (int i = 0; i < 8; i++)
                order[i] = be.AllocateGPRegister().Num;
            // Allocation starts at 19 and runs upward to 25 before 18, so none of these eight is
            // 26, 27 or 29, which hold the pointers above.
            Assert.Equal(new uint[] { 19, 20, 21, 22, 23, 24, 25, 18 }, order);
            IRegister fpu = be.AllocateFPURegister();
            Assert.Equal((8u, RegisterType.Fpu), (fpu.Num, fpu.Type));
        }

        [Fact]
        public void AllocationByTypeHintAndCheck()
        {
            var host = new TestHost();
            var be = host.BackEnd;
            be.GeneratePOUProlog(false, 0, 0, host.Pou);
            // The LREAL allocation takes a floating register, which leaves the first general
            // register, 19, for the DWORD.
            Assert.Equal(RegisterType.Fpu, be.AllocateRegister(TypeClass.LREAL).Type);
            IRegister gp = be.AllocateRegister(TypeClass.DWORD);
            Assert.Equal((19u, RegisterType.Gp), (gp.Num, gp.Type));

            // the hint is taken when free and of the right kind only
            be.RegMan.NextRegister = host.Gp(5);
            Assert.Same(host.Gp(5), be.AllocateRegister(TypeClass.DWORD));
            // The hint is used once, and the next allocation returns to the normal order, here 20.
            Assert.Equal(20u, be.AllocateRegister(TypeClass.DWORD).Num);
            be.RegMan.NextRegister = host.Fpu(3);
            // A floating hint does not apply to a general allocation, which takes 21.
            Assert.Equal(21u, be.AllocateGPRegister().Num);

            // Three general and one floating register are still held, so the check fails and logs
            // to the adapter. Freeing every listed register of both kinds then makes it pass.
            Assert.False(be.CheckRegisterManager());
            Assert.Contains("Internal Error (ARM64): Register not freed", host.Adapter.Errors);
            foreach (RegisterType type in new[] { RegisterType.Gp, RegisterType.Fpu })
                foreach (IRegister reg in be.RegMan.GetRegisterList(type))
                    be.FreeRegister(reg);
            Assert.True(be.CheckRegisterManager());
        }
    }
}
