using System;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Host;
using BackEndARM64 = PELTELOR.ElreVia.CodeARM64.CodeARM64;

namespace Example
{
    /// <summary>
    /// Plays the host's part: creates the back end as the compiler does, compiles one small POU
    /// and prints its listing, its bytes and its errors.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            APEnvironment.CompilerVersionMgr = new CompilerVersionManager(new Version(3, 5, 17, 0));
            APEnvironment.TargetSettingsProvider = new TargetSettingsProvider();

            var adapter = new CodeAdapter();
            var scope = new Scope();
            scope.Signatures.Add(new Signature { Name = "PLC_PRG", POUType = Operator.PROGRAM });
            var pou = new CompiledPOU("PLC_PRG", 0);
            adapter.CurrentPOU = pou;
            adapter.Scope = scope;

            var backEnd = new BackEndARM64();
            backEnd.Setup(new TargetSettings());
            backEnd.Initialize(new FrontEnd(backEnd, adapter), adapter, scope);

            backEnd.GeneratePOUProlog(false, 16, 0, pou);

            // nCounter := nCounter + 1; nCounter is a global DWORD at 0x1004 in data area 1
            IRegister regGlobal = backEnd.GetGlobalDataPointer(TypeClass.DWORD, 0x1004, 1, out int nOffset);
            IRegister regCounter = backEnd.AllocateRegister(TypeClass.DWORD);
            backEnd.CodeLoad(TypeClass.DWORD, regGlobal, null, nOffset, regCounter);
            backEnd.CodeIncrement(regCounter, 1);
            backEnd.CodeStore(TypeClass.DWORD, regGlobal, null, nOffset, regCounter);

            // IF nCounter >= 100 THEN call the external function at 0x10000
            backEnd.CodeJump(Operator.Less, TypeClass.DWORD, regCounter, 100, "done");
            IRegister regAddress = backEnd.AllocateRegister(TypeClass.POINTER);
            backEnd.CodeLoadConstant(0x10000, TypeClass.POINTER, regAddress);
            backEnd.CodeCall(regAddress, true);
            backEnd.FreeRegister(regAddress);
            backEnd.DefineLabel("done");
            backEnd.FreeRegister(regCounter);

            backEnd.GeneratePOUEpilog(false, 16);
            var code = (CompiledCode)backEnd.GenerateCode(pou);

            Console.WriteLine(code.Listing);
            Console.WriteLine("Code: " + BitConverter.ToString(code.Code).Replace("-", " "));
            Console.WriteLine("Errors: " + (code.Errors.Count == 0 ? "none" : string.Join(Environment.NewLine, code.Errors)));
        }
    }
}
