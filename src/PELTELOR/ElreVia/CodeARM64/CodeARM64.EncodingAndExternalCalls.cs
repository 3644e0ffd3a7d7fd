/*
 * Encodes AArch64 compare, conditional-select and conditional-set instructions by filling the bit
 * fields of a fixed opcode word, and maps comparison operators to condition codes for integer and
 * floating-point compares. Small helpers place register numbers and immediates into their fields
 * and check immediate ranges, including scaled and unscaled load/store offsets; type queries go to
 * Adapter, except that pointer types are sized here at 8 bytes. GenerateExternalFunctionCall emits
 * a call in the C++-compatible convention. It saves every used register and opens a fresh register
 * level, then places the arguments, ordered by data offset, in parameter registers or stack slots.
 * After the call it restores the saved state and returns the result register.
 * SetupNewRegisterLevel and RestoreRegisterLevel must be called in pairs around that work, because
 * they share _regmanList and a pool of spare managers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Utilities;
using PELTELOR.ElreVia.Core;
using System.Linq;

namespace PELTELOR.ElreVia.CodeARM64
{
    public partial class CodeARM64:
        IRiscBackEnd12,
        IRiscBackEnd11,
        IRiscBackEnd10,
        IRiscBackEnd9,
        IRiscBackEnd8,
        IRiscBackEnd7,
        IRiscBackEnd6,
        IRiscBackEnd5,
        IRiscBackEnd4,
        IRiscBackEnd3,
        IRiscBackEnd2,
        IRiscBackEnd,
        IRiscBackEndMisalignedAccess,
        ITryCatchBackEnd,
        IRiscBackEndExceptionInfo,
        ICPPCompatibleBackEnd,
        IRiscBackEndVectorUnit
    {
        /// <summary>
        /// Returns the logical complement, not the operator with its operands swapped: Less becomes
        /// GreaterOrEqual, not Greater. The unsigned forms map to unsigned forms, and any other
        /// operator yields Operator.None.
        /// </summary>
        public static Operator NegateCondition(Operator condition)
        {
            switch (condition)
            {
                case Operator.Equal:
                    return Operator.NotEqual;
                case Operator.UEqual:
                    return Operator.UNotEqual;
                case Operator.NotEqual:
                    return Operator.Equal;
                case Operator.UNotEqual:
                    return Operator.UEqual;
                case Operator.GreaterOrEqual:
                    return Operator.Less;
                case Operator.UGreaterOrEqual:
                    return Operator.ULess;
                case Operator.LessOrEqual:
                    return Operator.Greater;
                case Operator.ULessOrEqual:
                    return Operator.UGreater;
                case Operator.Greater:
                    return Operator.LessOrEqual;
                case Operator.UGreater:
                    return Operator.ULessOrEqual;
                case Operator.Less:
                    return Operator.GreaterOrEqual;
                case Operator.ULess:
                    return Operator.UGreaterOrEqual;
                default:
                    return Operator.None;
            }
        }

        /// <summary>
        /// Condition code of a compare of integers. bNegate gives the complement's code.
        /// </summary>
        public static Condition TranslateCondition(Operator op, bool bSigned, bool bNegate)
        {
            // Negation happens before the switch, so with bSigned false, Less becomes
            // GreaterOrEqual and then HS.
            if (bNegate)
                op = NegateCondition(op);
            // Signedness comes only from bSigned. The U-prefixed operators have no case here, so
            // passing one yields Condition.None.
            switch (op)
            {
                case Operator.Equal:
                    return Condition.EQ;
                case Operator.NotEqual:
                    return Condition.NE;
                case Operator.Less:
                    return bSigned ? Condition.LT : Condition.LO;
                case Operator.LessOrEqual:
                    return bSigned ? Condition.LE : Condition.LS;
                case Operator.Greater:
                    return bSigned ? Condition.GT : Condition.HI;
                case Operator.GreaterOrEqual:
                    return bSigned ? Condition.GE : Condition.HS;
                default:
                    return Condition.None;
            }
        }

        /// <summary>
        /// Condition code after FCMP. The U-operators are also true when a side is NaN (flags
        /// 0011); the others are false then. Equal and not equal have one code each: EQ (false
        /// for NaN) and NE (true for NaN).
        /// </summary>
        public static Condition TranslateConditionUnordered(Operator op)
        {
            switch (op)
            {
                case Operator.Equal:
                case Operator.UEqual:
                    return Condition.EQ;
                case Operator.NotEqual:
                case Operator.UNotEqual:
                    return Condition.NE;
                // After FCMP, N is set only for an ordered less-than, so MI is false for NaN. LT
                // (N != V) is true for the unordered flags 0011.
                case Operator.Less:
                    return Condition.MI;
                case Operator.ULess:
                    return Condition.LT;
                case Operator.LessOrEqual:
                    return Condition.LS;
                case Operator.ULessOrEqual:
                    return Condition.LE;
                case Operator.Greater:
                    return Condition.GT;
                case Operator.UGreater:
                    return Condition.HI;
                case Operator.GreaterOrEqual:
                    return Condition.GE;
                case Operator.UGreaterOrEqual:
                    return Condition.HS;
                default:
                    return Condition.None;
            }
        }

        /// <summary>
        /// Builds CSET as CSINC Rd, ZR, ZR with the inverted condition. The result is ZR (0) when
        /// the inverted condition holds, otherwise ZR+1, so Rd becomes 1 exactly when cond holds.
        /// sf stays clear, so the 32-bit register form is encoded.
        /// </summary>
        uint MakeCSET(IRegister regDest, Condition cond)
        {
            uint ui = 0x1A800400;

            SetRd(ref ui, regDest);
            // Register number 31 in Rn and Rm selects the zero register in this instruction.
            SetRn(ref ui, 31);
            SetRm(ref ui, 31);

            uint uiCond = (uint)cond;
            // AArch64 conditions come in complementary pairs that differ only in bit 0. EQ (0000)
            // becomes NE (0001), which gives CSINC the inverse it needs.
            SetBit(ref uiCond, 0, !GetBit(uiCond, 0));
            SetCondition(ref ui, uiCond);

            return ui;
        }

        /// <summary>
        /// CMP is encoded as SUBS with the shifted-register form and a zero shift. The difference
        /// is discarded into register 31, and only the flags are kept.
        /// </summary>
        uint MakeCMP(IRegister reg1, IRegister reg2, bool b64Bit)
        {
            uint ui = 0x6b000000;

            if (b64Bit)
            {
                SetBit(ref ui, 31, true); // sf
            }

            SetRd(ref ui, 31);
            SetRn(ref ui, reg1);
            SetRm(ref ui, reg2);

            return ui;
        }

        /// <summary>
        /// Immediate CMP is SUBS with an immediate, discarding the result into register 31. When
        /// bShift is set, imm12 is shifted left by 12, so uiImm12 = 5 compares against 0x5000.
        /// </summary>
        uint MakeCMPImmediate(IRegister reg1, uint uiImm12, bool bShift, bool b64Bit)
        {
            Assert(FitsInUnsigned12(uiImm12), "Invalid imm12!");

            uint ui = 0x71000000;

            if (b64Bit)
            {
                SetBit(ref ui, 31, true); // sf = 1
            }

            SetRd(ref ui, 31);
            SetRn(ref ui, reg1);
            SetImm12U(ref ui, uiImm12);
            SetBit(ref ui, 22, bShift); // sh = 1 or 0

            return ui;
        }

        /// <summary>
        /// Floating-point compare of Rn with Rm. It writes only NZCV, which
        /// TranslateConditionUnordered then reads.
        /// </summary>
        uint MakeFCMP(IRegister reg1, IRegister reg2, bool b64Bit)
        {
            uint ui = 0x1E202010;
            if (b64Bit)
            {
                SetBit(ref ui, 22, true); // ftype = 1 -> 64 bit operands
            }
            SetRn(ref ui, reg1);
            SetRm(ref ui, reg2);
            return ui;
        }

        uint MakeFCMPWithZero(IRegister reg, bool b64Bit)
        {
            uint ui = 0x1E202000;
            if (b64Bit)
            {
                SetBit(ref ui, 22, true); // ftype = 1 -> 64 bit operands
            }
            // Bit 3 selects the compare-with-zero form, so no Rm is set and the field stays 0.
            SetBit(ref ui, 3, true);
            SetRn(ref ui, reg);
            return ui;
        }

        /// <summary>
        /// CSEL writes Rn to Rd when cond holds, otherwise Rm. Rn is reg1 and Rm is reg2.
        /// </summary>
        uint MakeCSEL(IRegister reg1, IRegister reg2, IRegister regDest, Condition cond, bool b64Bit)
        {
            uint ui = 0x1A800000;

            if(b64Bit)
            {
                SetBit(ref ui, 31, true); // sf = 1
            }

            SetRn(ref ui, reg1);
            SetRm(ref ui, reg2);
            SetRd(ref ui, regDest);
            SetCondition(ref ui, (uint)cond);

            return ui;
        }


        /// <summary>
        /// The condition field is bits 12..15 in CSEL, CSINC and the other conditional-select
        /// encodings.
        /// </summary>
        void SetCondition(ref uint ui, uint uiCondition)
        {
            SetBits(ref ui, 12, 4, uiCondition); 
        }

        /// <summary>
        /// The 12-bit unsigned immediate goes into bits 10..21. The range is checked first so the
        /// value cannot spill into neighbouring fields.
        /// </summary>
        void SetImm12U(ref uint ui, uint uiImm12)
        {
            Assert(FitsInUnsigned12(uiImm12), "Invalid imm12");
            SetBits(ref ui, 10, 12, uiImm12);
        }

        /// <summary>
        /// The signed 7-bit field at bits 15..21 takes the low 7 bits of the two's complement value
        /// once the range check passes.
        /// </summary>
        void SetImm7S(ref uint ui, int nImmediate)
        {
            Assert(FitsInSigned7(nImmediate), "Invalid imm7");
            SetBits(ref ui, 15, 7, (uint)nImmediate);
        }
        /// <summary>
        /// The signed 9-bit field sits at bits 12..20.
        /// </summary>
        void SetImm9S(ref uint ui, int nImmediate)
        {
            Assert(FitsInSigned9(nImmediate), "Invalid imm9");
            SetBits(ref ui, 12, 9, (uint)nImmediate);
        }
        /// <summary>
        /// The 16-bit immediate sits at bits 5..20.
        /// </summary>
        void SetImm16(ref uint ui, ushort usImmediate)
        {
            SetBits(ref ui, 5, 16, usImmediate);
        }

        // Register

        void SetRd(ref uint ui, IRegister reg)
        {
            // Rd and Rt share bits 0..4, Rn uses bits 5..9, Rt2 and Ra use bits 10..14, and Rm and
            // Rs use bits 16..20. The uint overloads allow number 31 to be written directly.
            SetBits(ref ui, 0, 5, reg.Num);
        }

        void SetRd(ref uint ui, uint uiValue)
        {
            SetBits(ref ui, 0, 5, uiValue);
        }

        void SetRt(ref uint ui, IRegister reg)
        {
            SetBits(ref ui, 0, 5, reg.Num);
        }

        void SetRt2(ref uint ui, IRegister reg)
        {
            SetBits(ref ui, 10, 5, reg.Num);
        }

        void SetRn(ref uint ui, IRegister reg)
        {
            SetBits(ref ui, 5, 5, reg.Num);
        }

        void SetRa(ref uint ui, uint uiValue)
        {
            SetBits(ref ui, 10, 5, uiValue);
        }

        void SetRn(ref uint ui, uint uiValue)
        {
            SetBits(ref ui, 5, 5, uiValue);
        }

        void SetRs(ref uint ui, IRegister reg)
        {
            SetBits(ref ui, 16, 5, reg.Num);
        }

        void SetRm(ref uint ui, IRegister reg)
        {
            SetBits(ref ui, 16, 5, reg.Num);
        }

        void SetRm(ref uint ui, uint uiValue)
        {
            SetBits(ref ui, 16, 5, uiValue);
        }

        // Bits
        void SetBits(ref uint ui, int nPos, int nLen, uint uiValue)
        {
            BitHelper.SetBits(ref ui, nPos, nLen, uiValue);
        }

        static bool GetBit(uint ui, int nPosition)
        {
            return BitHelper.GetBit(ui, nPosition) == 1;
        }

        void SetBit(ref uint ui, int nPos, bool bSet)
        {
            BitHelper.SetBit(ref ui, nPos, bSet);
        }

        static uint GetBits(uint ui, int nPosition, int nLength)
        {
            return BitHelper.GetBits(ui, nPosition, nLength);
        }
        
        bool FitsInSigned7(int nValue)
        {
            return BitHelper.FitsInSigned(nValue, 7);
        }

        bool FitsInSigned9(int nValue)
        {
            return BitHelper.FitsInSigned(nValue, 9);
        }

        bool FitsInUnsigned16(uint ui)
        {
            return BitHelper.FitsInUnsigned(ui, 16);
        }

        bool FitsInUnsigned12(uint ui)
        {
            return BitHelper.FitsInUnsigned(ui, 12);
        }

        bool FitsInUnsigned19(uint ui)
        {
            return BitHelper.FitsInUnsigned(ui, 19);
        }

        bool FitsInSigned19(int n)
        {
            return BitHelper.FitsInSigned(n, 19);
        }

        /// <summary>
        /// Accepts only values whose set bits all lie in bits 12..23, that is imm12 &lt;&lt; 12.
        /// Example: 0x5000 passes and 0x5001 fails; 0 also passes.
        /// </summary>
        bool FitsInShiftedUnsigned12(uint ui)
        {
            uint uiBitmask = 0xff000fff;
            if( (ui & uiBitmask ) == 0 )
                return true;
            
            return false;
        }

        bool FitsInUnscaledOffset(int nOffset)
        {
            return FitsInSigned9(nOffset);
        }

        /// <summary>
        /// Negative offsets can only use the unscaled signed 9-bit form (-256..-1). Non-negative
        /// offsets are tried as scaled unsigned 12-bit offsets.
        /// </summary>
        bool FitsInLoadStoreOffset(TypeClass tc, int nOffset)
        {
            if (nOffset < 0)
                return FitsInUnscaledOffset(nOffset);

            return FitsInUnsignedScaledOffset(tc, (uint)nOffset);
        }

        /// <summary>
        /// Divides the byte offset by the element size before the 12-bit check. Example: a 4-byte
        /// type at offset 400 gives 100, which fits. Sizes other than 0, 1, 2 and 4 take the
        /// default branch and shift by 2.
        /// </summary>
        bool FitsInUnsignedScaledOffset(TypeClass tc, uint uiByteOffset)
        {
            int nSize = GetTypeSize(tc);
            uint uiOffset = uint.MaxValue;
        	switch ( nSize )
            {
                case 0:
                case 1:
                    uiOffset = uiByteOffset;
                    break;
                case 2:
                    uiOffset = uiByteOffset >> 1;
                    break;
                case 4:
                    uiOffset = uiByteOffset >> 2;
                    break;
                default:
                    uiOffset = uiByteOffset >> 2;
                    break;
            }
            return FitsInUnsigned12(uiOffset);
        }
        
        /// <summary>
        /// Alignment means the address is a multiple of the type size, and pointer types count as
        /// 8.
        /// </summary>
        bool IsAligned(TypeClass tc, int nAddress)
        {
            int n = GetTypeSize(tc);
            return nAddress % n == 0;
        }

        bool IsPointerType(TypeClass tc)
        {
            // Under this version flag, C++ references are treated as pointers, so they share
            // pointer sizing and integer handling.
            if (bVersionGreaterEqualV351640)
                return tc == TypeClass.TypePointer || tc == TypeClass.TypeCppRef;
            else
                return tc == TypeClass.TypePointer;    
        }

        bool IsLType(TypeClass tc)
        {
            if (IsPointerType(tc))
                return true;
            return Adapter.IsLType(tc);
        }

        bool IsLInteger(TypeClass tc)
        {
            if (IsPointerType(tc))
                return true;
            return Adapter.IsLInteger(tc);
        }

        int GetTypeSize(TypeClass tc)
        {
            if (IsPointerType(tc))
                return 8;
            return Adapter.GetTypeSize(tc);
        }

        bool IsSigned(TypeClass tc)
        {
            return Adapter.IsSigned(tc);
        }

        bool IsString(TypeClass tc)
        {
            return Adapter.IsString(tc);
        }

        bool IsReal(TypeClass tc)
        {
            return Adapter.IsReal(tc);
        }

        bool IsScalar(TypeClass tc)
        {
            return Adapter.IsScalar(tc);
        }

        bool IsCommutative(Operator op)
        {
            return Adapter.IsCommutative(op);
        }

        ICompiledPOU CurrentPOU
        {
            get { return Adapter.CurrentPOU; }
        }

        static uint Align(uint uiValue, byte byAlignment)
        {
            return BitHelper.Align(uiValue, byAlignment);
        }

        /// <summary>
        /// Accepts only the sizes an integer register access can have: 0, 1, 2, 4 or 8 bytes.
        /// </summary>
        static bool CheckTypeSize(int nSize)
        {
            return nSize == 0 || nSize == 1 || nSize == 2 || nSize == 4 || nSize == 8;
        }

        /// <summary>
        /// Setting this before evaluating an expression asks the register manager to place the
        /// result there. GenerateExternalFunctionCall clears it again after each argument.
        /// </summary>
        IRegister NextRegister
        {
            get { return RegMan.NextRegister; }
            set { RegMan.NextRegister = value; }
        }

        /// <summary>
        /// Loads the pointer held at R_IP, reads the value 8 bytes before the address it points to,
        /// and subtracts that value from R_IP. The adjusted R_IP is then stored in the frame at
        /// nInstancePtrOffset.
        /// </summary>
        public void InitCPPInstancePointer(int nInstancePtrOffset)
        {
            IRegister reg = AllocateRegister(TypeClass.TypePointer);
           	CodeLoad(TypeClass.TypePointer, R_IP, null, 0, reg);
            //1. load R_P
            //2. load [R_P - 8]
            CodeLoad(TypeClass.TypePointer, reg, null, -8, reg);
            // R_IP is passed by ref, so the subtraction's result lands in R_IP itself; the
            // temporary reg is only a source.
            CodeOperator(Operator.Minus, TypeClass.TypePointer, R_IP, reg, ref R_IP);
            // 3. store R_P -> [R_FP + nInstancePtrOffset]
            CodeStore(TypeClass.TypePointer, R_FP, null, nInstancePtrOffset, R_IP);
            FreeRegister(reg);
        }

        public IRegister GenerateExternalFunctionCall(ICallExpression call, ISignature signToCall,
            IExpression expCallTarget)
        {
            return GenerateExternalFunctionCall(call, signToCall, expCallTarget, null);
        }

        /// <summary>
        /// The register locked in regsLocked stays marked as used in the new register level, so
        /// argument evaluation cannot overwrite it.
        /// </summary>
        public IRegister GenerateExternalFunctionCall(ICallExpression call, ISignature signToCall,
            IExpression expCallTarget, params IRegister[] regsLocked)
        {
            Assert(CPPCompatible(signToCall), "native external calls are not implemented");

            // Arguments are ordered by their parameter's data offset, and that order fixes which
            // parameter register or stack slot each one gets.
            SortedList<int, IAssignmentExpression> sortedInputAssigns = SortInputAssigns(call.InputAssigns);

            List<TypeClass> inputTypes = GetInputTypes(sortedInputAssigns);

            // Saving happens before the new level opens, so every register the caller had in use
            // is preserved across the callee.
            CodePushAllUsedRegisters();

            SetupNewRegisterLevel(regsLocked);
                
            // Only arguments without a parameter register need stack space. GetParameterRegister
            // returns a negative number for those.
            int nStackSize = GetParameterStackSize(inputTypes);
            if (nStackSize > 0)
                CodeAllocateStack(nStackSize);

            int nOffset = 0; // offset relative from new stack pointer
            for (int i = 0; i < sortedInputAssigns.Count; i++)
            {
                IAssignmentExpression ae = sortedInputAssigns.Values[i];

                // Input-Types can vary from Signature-Type, e.g. VAR_INPUT ARRAY ....
                TypeClass tc = CheckInputType(inputTypes[i], ae);
                // The parameter index and the full type list decide the register, so integer and
                // floating-point arguments can draw from separate register sequences.
                int nRegNum = GetParameterRegister(i, inputTypes);

                if (nRegNum >= 0)
                {
                    IRegister regParm =
                        RegMan.GetRegister((uint)nRegNum, IsReal(tc) ? RegisterType.FPU : RegisterType.Generic);
                    Assert(regParm.Usage == Usage.Free, "invalid register usage");

                    NextRegister = regParm;
                    IRegister reg = InvokeGenerateRValue(ae);
                    // The expression may have produced its value elsewhere despite the
                    // NextRegister hint. In that case the value is copied into the parameter
                    // register, and that register is marked used so later arguments leave it
                    // alone.
                    if (regParm != reg)
                    {
                        Assert(regParm.Usage == Usage.Free, "invalid register usage");
                        CodeMove(reg, regParm);
                        regParm.Use();
                        FreeRegister(reg);
                    }
                    else
                    {
                        Assert(regParm.Usage == Usage.Used, "invalid register usage");
                    }
                    NextRegister = null;
                }
                else
                {
                    // push 
                    IRegister reg = InvokeGenerateRValue(ae);
                    // Stack arguments go to consecutive 8-byte slots above the new stack pointer,
                    // in sorted order, whatever their type size.
                    CodeStore(tc, R_SP, null, nOffset, reg);
                    nOffset += 8; // registers are always 64 bits on ARM64
                    FreeRegister(reg);
                }
            }

            // Stack space is freed only after the call, because the callee reads its stack
            // arguments from it.
            CodeCall(expCallTarget);

            DefineBreakpoint(call);

            if (nStackSize > 0)
                CodeFreeStack(nStackSize);

            // Returns to the caller's register level before the pop, so the usage state that
            // CodePopAllUsedRegisters reads is the caller's again.
            RestoreRegisterLevel();

            // give result to caller
            IVariable varReturn;
            // The result comes back in register 0, either general or FPU depending on the output
            // type.
            TypeClass tcOut = DetermineOutputType(signToCall, out varReturn);
            IRegister regRet = RegMan.GetRegister((uint)R.R0, IsReal(tcOut) ? RegisterType.FPU : RegisterType.Generic);
            // If the caller already used register 0, it was pushed and the pop will restore it.
            // The result is therefore copied out first.
            if (regRet.Usage != Usage.Free)
            {
                // return register is still in use, move the result
                IRegister regMoveTo = AllocateRegister(tcOut);
                CodeMove(regRet, regMoveTo);
                // regMoveTo was allocated after the push. Marking it free keeps it out of the pop
                // list, so the pop mirrors the push, and marking it used afterwards keeps the
                // result.
                regMoveTo.Free();
                CodePopAllUsedRegisters();
                regMoveTo.Use();
                regRet = regMoveTo;
            }
            else
            {
                CodePopAllUsedRegisters();
                // Register 0 was free when the push happened, so it is not restored by the pop and
                // still holds the result.
                regRet.Use();
            }
            return regRet;
        }

        /// <summary>
        /// The key is the parameter's data offset, not its name. Two inputs with the same offset
        /// make SortedList.Add throw ArgumentException.
        /// </summary>
        SortedList<int, IAssignmentExpression> SortInputAssigns(IAssignmentExpression[] inputAssigns)
        {
            //Sort input parameters by name
            SortedList<int, IAssignmentExpression> sortedInputAssigns =
                new SortedList<int, IAssignmentExpression>();

            foreach (IAssignmentExpression ae in inputAssigns)
            {
                IVariable variable = null;
                IVariableExpression2 varExp = null;

                // The target must be a plain variable or a component access whose left side is a
                // variable; anything else triggers the assert.
                if (ae.LValue is IVariableExpression2)
                    varExp = ae.LValue as IVariableExpression2;
                else if (ae.LValue is ICompoAccessExpression)
                    varExp = (ae.LValue as ICompoAccessExpression).Left as IVariableExpression2;

                Assert(varExp != null, "Internal error");
                variable = varExp.GetVariable(_scope);
                sortedInputAssigns.Add(variable.DataLocation.Offset, ae);
            }

            return sortedInputAssigns;
        }

        List<TypeClass> GetInputTypes(SortedList<int, IAssignmentExpression> sortedInputAssigns)
        {
            // Determine Inputs
            List<TypeClass> inputTypes = new List<TypeClass>();
            for (int i = 0; i < sortedInputAssigns.Count; i++)
            {
                IAssignmentExpression ae = sortedInputAssigns.Values[i];
                TypeClass tc = ae.Type.Class;
                bool bUnion = false;
                // Interface unions are passed as DWord without an error.
                if (ae.Type.Class == TypeClass.TypeUserDefined)
                {
                    IUserdefType userTypeInput = ae.Type as IUserdefType;
                    bUnion = IsInterfaceUnion(userTypeInput);
                    if (bUnion)
                        tc = TypeClass.TypeDWord;
                }

                // Any other non-scalar is passed as a DWord reference, and an error is recorded so
                // compilation still reports it.
                if (!Adapter.IsScalar(tc) && bUnion == false)
                {
                    tc = TypeClass.TypeDWord; // call by reference calling convention
                    AppendError("Structured value types not allowed in external function calls");
                }

                inputTypes.Add(tc);
            }
            return inputTypes;
        }

        /// <summary>
        /// For a callee's own input variables, C++ references and user-defined types are passed as
        /// pointers; other inputs keep the class of their dereferenced type.
        /// </summary>
        List<TypeClass> GetInputTypes(SortedList<int, IVariable> alInputVariables)
        {
            List<TypeClass> inputTypes = new List<TypeClass>();
            for (int i = 0; i < alInputVariables.Count; i++)
            {
                IVariable variable = alInputVariables.Values[i];
                TypeClass tc = variable.CompiledType.DeRefType.Class;
                if (variable.CompiledType.Class == TypeClass.TypeCppRef)
                    tc = TypeClass.TypePointer;
                else if (tc == TypeClass.TypeUserDefined)
                    tc = TypeClass.TypePointer;
                inputTypes.Add(tc);
            }
            return inputTypes;
        }

        /// <summary>
        /// Collects used general registers, then used FPU registers, each group in ascending
        /// register number.
        /// </summary>
        void CodePushAllUsedRegisters()
        {
            var list1 =
                RegMan.GetRegisterList(RegisterType.Generic).Cast<IRegister>().Where(x => x.Usage != Usage.Free).OrderBy(
                    reg => reg.Num);
            CodePush(list1.ToArray());

            var list2 = RegMan.GetRegisterList(RegisterType.FPU).Cast<IRegister>().Where(x => x.Usage != Usage.Free).OrderBy(
                    reg => reg.Num);
            CodePush(list2.ToArray());
        }

        /// <summary>
        /// Pops the FPU group before the general group, reversing the push order of the groups.
        /// Both lists are built from current usage, so usage must match what it was at push time.
        /// </summary>
        void CodePopAllUsedRegisters()
        {
            var list1 = RegMan.GetRegisterList(RegisterType.FPU).Cast<IRegister>().Where(x => x.Usage != Usage.Free).OrderBy(reg => reg.Num);
            CodePop(list1.ToArray());

            var list2 = RegMan.GetRegisterList(RegisterType.Generic).Cast<IRegister>().Where(x => x.Usage != Usage.Free).OrderBy(reg => reg.Num);
            CodePop(list2.ToArray());
        }

        /// <summary>
        /// Takes a spare manager from the front of the pool, or creates one. It is reset so all
        /// registers start free, apart from the locked ones marked used by number and type.
        /// </summary>
        void SetupNewRegisterLevel(params IRegister[] regsLocked)
        {
            IRegisterManager3 rm = null;
            if (_regmanListUnused != null && _regmanListUnused.Count > 0)
            {
                rm = _regmanListUnused[0];
                _regmanListUnused.RemoveAt(0);
            }
            else
            {
                rm = CreateRegisterManager();
            }
            rm.Reset();
            if (regsLocked != null && regsLocked.Length > 0)
            {
                foreach (IRegister reg in regsLocked)
                {
                    rm.GetRegister(reg.Num, reg.Type).Use();
                }
            }
            // The new manager becomes the last entry in _regmanList, which RestoreRegisterLevel
            // later removes.
            _regmanList.Add(rm);
        }

        /// <summary>
        /// Needs at least the caller's level and the one being closed. The closing manager is
        /// passed to the previous one through RemoveClone and then returned to the pool for reuse.
        /// </summary>
        void RestoreRegisterLevel()
        {
            Assert(_regmanList.Count >= 2, "Registermanager corrupted");
            _regmanList[_regmanList.Count - 2].RemoveClone(_regmanList[_regmanList.Count - 1]);
            IRegisterManager3 r = _regmanList[_regmanList.Count - 1];
            _regmanList.RemoveAt(_regmanList.Count - 1);
            if (_regmanListUnused == null)
                _regmanListUnused = new List<IRegisterManager3>();
            _regmanListUnused.Add(r);
        }
    }
}
