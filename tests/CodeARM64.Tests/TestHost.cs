/*
 * Sets up the process-wide compiler environment, a scope with one program signature and a compiled
 * POU, then initializes the ARM64 back end against them so tests can emit code and read it back as
 * 32-bit words. Compile runs prolog, body and epilog in that order before calling GenerateCode.
 * Generate stores its result in Code, which Literal reads, so Literal only works after a Generate.
 * Find and Literal help locate runs of instructions and the data an LDR loads.
 */
using System;
using System.Linq;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Host;
using Xunit;
using BackEndARM64 = PELTELOR.ElreVia.CodeARM64.CodeARM64;

namespace CodeARM64.Tests
{
    /// <summary>Plays the host: sets the environment, makes the stand-ins and drives the back end.</summary>
    internal sealed class TestHost
    {
        public readonly CodeAdapter Adapter = new CodeAdapter();
        public readonly Scope Scope = new Scope();
        public readonly BackEndARM64 BackEnd;
        public readonly CompiledPOU Pou;
        public CompiledCode Code;

        public TestHost(string stVersion = "3.5.17.0", Signature signature = null)
        {
            // APEnvironment is static, so every new host replaces the version manager and target
            // settings for the whole process. Both are set before the back end is constructed and
            // initialized.
            APEnvironment.CompilerVersionMgr = new CompilerVersionManager(new Version(stVersion));
            APEnvironment.TargetSettingsProvider = new TargetSettingsProvider();
            BackEnd = new BackEndARM64();
            Adapter.Scope = Scope;
            // The signature must be added before Pou takes its name from index 0. Without an
            // argument it is a PROGRAM named POU.
            Scope.Signatures.Add(signature ?? new Signature { Name = "POU", POUType = Operator.PROGRAM });
            Pou = new CompiledPOU(Scope.Signatures[0].Name, 0);
            Adapter.CurrentPOU = Pou;
            BackEnd.Initialize(new FrontEnd(BackEnd, Adapter), Adapter, Scope);
        }

        public IRegister Gp(uint n) => BackEnd.RegMan.GetRegister(n, RegisterType.Gp);
        public IRegister Fpu(uint n) => BackEnd.RegMan.GetRegister(n, RegisterType.Fpu);

        /// <summary>Prolog, body, epilog and GenerateCode; returns the code as instruction words.</summary>
        public uint[] Compile(Action body, int nStackSize = 0, bool bSystem = false)
        {
            BackEnd.GeneratePOUProlog(bSystem, nStackSize, 0, Pou);
            // A null body gives just the prolog and epilog.
            body?.Invoke();
            BackEnd.GeneratePOUEpilog(bSystem, nStackSize);
            return Generate();
        }

        public uint[] Generate()
        {
            Code = (CompiledCode)BackEnd.GenerateCode(Pou);
            // Every four bytes become one word in the machine's byte order, and any trailing
            // remainder of fewer than four bytes is dropped.
            return Enumerable.Range(0, Code.Code.Length / 4).Select(i => BitConverter.ToUInt32(Code.Code, i * 4)).ToArray();
        }

        /// <summary>Index of seq as a contiguous run in words; fails when it is not there.</summary>
        public static int Find(uint[] words, params uint[] seq)
        {
            // The scan checks each start index in turn, so the first match wins, and an empty seq
            // matches at 0.
            for (int i = 0; i + seq.Length <= words.Length; i++)
                if (words.Skip(i).Take(seq.Length).SequenceEqual(seq))
                    return i;
            // Assert.Fail throws with both sequences in hex, so the return after it is never
            // reached but keeps every path returning a value.
            Assert.Fail("not found: " + string.Join(" ", seq.Select(w => w.ToString("X8"))) +
                        " in " + string.Join(" ", words.Select(w => w.ToString("X8"))));
            return -1;
        }

        /// <summary>The 64-bit value an LDR (literal) at word index i reads.</summary>
        public ulong Literal(uint[] words, int i)
        {
            // Shifting left by 8 drops bits 24 to 31 and leaves the 19-bit word offset from bits 5
            // to 23 at the top. The signed shift right by 13 then sign-extends it, so an offset of
            // 2 at index 10 reads bytes 48 to 55.
            int nImm = (int)(words[i] << 8) >> 13;
            return BitConverter.ToUInt64(Code.Code, i * 4 + nImm * 4);
        }
    }
}
