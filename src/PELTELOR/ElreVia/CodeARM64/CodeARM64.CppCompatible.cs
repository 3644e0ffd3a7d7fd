using System;
using System.Collections.Generic;

using System.Linq;



using System.Reflection;

using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.LanguageModel;

using PELTELOR.ElreVia.Utilities;



namespace PELTELOR.ElreVia.CodeARM64
{
	public partial class CodeARM64
        : IRiscBackEnd12
        , IRiscBackEnd11
        , IRiscBackEnd10
        , IRiscBackEnd9
        , IRiscBackEnd8
		, IRiscBackEnd7
		, IRiscBackEnd6
		, IRiscBackEnd5
		, IRiscBackEnd4
        , IRiscBackEnd3 
		, IRiscBackEnd2
        , IRiscBackEnd
        , IRiscBackEndMisalignedAccess
        , ITryCatchBackEnd
        , IRiscBackEndExceptionInfo
        , ICPPCompatibleBackEnd
        , IRiscBackEndVectorUnit
	{

		#region Implementation of IRiscBackEnd9

        /// <summary>
        /// Holds the general purpose and floating point register lists for one call; both lists
        /// start as null.
        /// </summary>
        private class CallInfo
        {
            public List<IRegister> _regListGP = null;
            public List<IRegister> _regListFPU = null;
        };

        /// <summary>
        /// Generate CPPC compatible prolog
        /// </summary>
        /// <param name="signature"></param>
        /// <returns></returns>
        private int GenerateCPPCompatibleProlog(ISignature signature)
        {
            // Stays at -1 unless the stack copy below is set up. Only the stack-passed branch
            // reads it, and that branch is reached only when NeedsStackCopy returned true.
            int nTempOffset = -1;

            //Sort variables
            SortedList<int, IVariable> slSortedVariables = SortVariables(signature.AllInputs);

            // get simple types 
            List<TypeClass> tcInputs = GetInputTypes(slSortedVariables);

            //Find registers to use
            IRegister rStackPointer = null;
            IRegister rTemp = null;
            // A copy is needed once more than 8 integer or more than 8 real inputs exist. In that
            // case some parameters live on the caller's stack and must be moved into the new
            // frame.
            bool bCopyStack = NeedsStackCopy(tcInputs);
            if (bCopyStack)
            {
                //store register
                rStackPointer = RegMan.GetRegister((uint)R.R8, RegisterType.GP);
                // R8 and R9 are pushed before use, so the caller's values survive. They are
                // reloaded from the saved slot at the end of the prolog.
                rTemp = RegMan.GetRegister((uint)R.R9, RegisterType.GP);
                CodePush(rStackPointer, rTemp);

                //Copy stack pointer
                CodeMove(R_SP, rStackPointer);
                // The pushed pair takes 16 bytes. The caller's stack arguments therefore start 16
                // bytes above the copied stack pointer.
                nTempOffset = 16;
            }

            // allocate stack
            int nParameterSize = tcInputs.Count * 8;
            //Align parameter size
            nParameterSize = (int)Align((uint)nParameterSize, (byte)_nStackAlignment);
            // Every input gets an 8 byte slot, whatever its size. For example, 3 inputs give 24
            // bytes, which are then rounded up to the stack alignment (32 if the alignment is 16).
            CodeAllocateStack(nParameterSize);

            //Write all parameters in order
            int nRegisterOffset = 0;
            for (int nIndex = 0; nIndex < tcInputs.Count; nIndex++)
            {
                TypeClass tc = tcInputs[nIndex];
                int nSize = Adapter.GetTypeSize(tc);
                //Invalid parameter type, only BYTE, WORD, DWORD and LWORD allowed
                Assert(nSize <= 8, "invalid parameter type");

                // The register index is counted separately for integer and real inputs. For that
                // reason, the loop index is not used directly as the register number.
                int nRegisterTarget = GetParameterRegister(nIndex, tcInputs);
                if (nRegisterTarget >= 0)
                {
                    //Push into register
                    TypeClass tcReg = TypeClass.PT_LWORD;
                    IRegister rTarget = RegMan.GetRegister((uint)nRegisterTarget, RegisterType.GP);

                    // Real inputs come from an FPU register with the same index. They are stored
                    // as LREAL, so all 8 bytes of the slot are written.
                    if (Adapter.IsReal(tc))
                    {
                        tcReg = TypeClass.PT_LREAL;
                        rTarget = RegMan.GetRegister((uint)nRegisterTarget, RegisterType.FPU);
                    }


                    // Register-passed values are spilled into the frame slot that matches their
                    // input position. This keeps the frame in signature order.
                    CodeStore(tcReg, R_SP, null, nRegisterOffset, rTarget, -1);
                }
                else
                {
                    //Push on stack
                    Assert(FitsInUnsignedScaledOffset(TypeClass.PT_LWORD, (uint)nRegisterOffset), "Too many parameter in external function call");
                    // Each stack-passed argument is read through the saved stack pointer copy. The
                    // read offset advances only for stack arguments, while the slot offset
                    // advances for every input.
                    CodeLoad(TypeClass.PT_LWORD, rStackPointer, null, nTempOffset, rTemp);
                    CodeStore(TypeClass.PT_LWORD, R_SP, null, nRegisterOffset, rTemp);
                    nTempOffset += 8;
                }
                nRegisterOffset += 8;
            }

            if (bCopyStack)
            {
                // The saved R8/R9 pair sits just above the parameter area, so it is read back at
                // nParameterSize and nParameterSize + 8.
                CodeLoad(TypeClass.PT_LWORD, R_SP, null, nParameterSize, rStackPointer);
                CodeLoad(TypeClass.PT_LWORD, R_SP, null, nParameterSize + 8, rTemp);
                // The pushed pair stays on the stack and is included in the returned frame size.
                // Recording -16 keeps the code generator's stack bookkeeping consistent with that.
                RecordCodegenStack(-16);
				return nParameterSize + 16;
			}

            return nParameterSize;
        }

        /// <summary>
        ///  Check if stack copy needed 
        /// </summary>
        /// <param name="tcInputs"></param>
        /// <returns></returns>
        private bool NeedsStackCopy(List<TypeClass> tcInputs)
        {
            // Integer and real inputs are counted independently. This matches
            // GetParameterRegister, which places 8 of each kind in registers.
            int nIntCount = tcInputs.Count(x => !Adapter.IsReal(x));

            if ((tcInputs.Count(x => Adapter.IsReal(x)) > 8) || (nIntCount > 8))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Generate CPPC copatible epilog
        /// </summary>
        /// <param name="signature"></param>
        private void GenerateCPPCompatibleEpilog(ISignature signature)
        {
            AppendComment("cpp compatible epilog");
            IVariable[] pars = signature.Outputs;
            // Only exactly one output is accepted here. With none or several outputs, the assert
            // fires and no return register is loaded.
            if (pars == null || pars.Length != 1)
            {
                //Invalid signature
                Assert(false, "Invalid c++ compatible attribute");
                return;
            }

            //Determine return type
            IVariable varOutput;
            // Because the output count was checked above, varOutput is not null here.
            TypeClass tcRet = DetermineOutputType(signature, out varOutput);

            //Check if int or floating point
            IRegister rReturnType = RegMan.GetRegister((uint)R.R0, RegisterType.GP);
            // Real results are returned in FPU register 0, and all other results in general
            // purpose register 0.
            if (Adapter.IsReal(tcRet))
            {
                rReturnType = RegMan.GetRegister((uint)R.R0, RegisterType.FPU);
            }

            // Loading into an occupied return register would overwrite a live value.
            Assert(rReturnType.Usage == Usage.Free, "Register already in use");

            //Load variable to register
            CodeLoad(tcRet, R_FP, null, varOutput.DataLocation.Offset, rReturnType);
            AppendComment("cpp compatible epilog end");
        }

        /// <summary>
        /// sort all variables in slave_input_offset order
        /// </summary>
        /// <param name="vars"></param>
        /// <returns></returns>
        private SortedList<int, IVariable> SortVariables(IVariable[] vars)
        {
            SortedList<int, IVariable> slReturnVal = new SortedList<int, IVariable>();
            
            foreach (IVariable var in vars)
            {
                // The input offset is the sort key. Two inputs with the same offset make
                // SortedList.Add throw.
                slReturnVal.Add(var.DataLocation.Offset, var);
            }

            return slReturnVal;
        }




        /// <summary>
        /// Determine and return tc of output, var output is set to the variable of the function interface
        /// </summary>
        /// <param name="signToCall"></param>
        /// <returns></returns>
        private TypeClass DetermineOutputType(ISignature signToCall, out IVariable varOutput)
        {
            varOutput = null;
            TypeClass tcRet = TypeClass.PT_LWORD;

            // More than one output is rejected. With zero outputs the method returns LWORD and
            // varOutput stays null.
            Assert(signToCall.Outputs.Length <= 1, "Invalid signature for external call");

            if (signToCall.Outputs.Length >= 1)
            {
                varOutput = signToCall.Outputs[0];
                // Non-scalar types that behave like scalars are returned as a 64 bit integer.
                if (!Adapter.IsScalar(varOutput.CompiledType.Class) && Adapter.IsLikeScalar(varOutput.CompiledType))
                {
                     tcRet = TypeClass.PT_LWORD;
                }
                else if (varOutput.CompiledType.Class == TypeClass.PT_ENUM)
                {
                    // Enums are returned as their base type.
                    tcRet = varOutput.CompiledType.BaseType.Class;
                }
                else
                {
                    tcRet = varOutput.CompiledType.Class;
                }

                // After an error is reported, LWORD is used so that code generation can continue.
                if (!Adapter.IsScalar(tcRet))
                {
                    AppendError("Structured return value not allowed in external function calls");
                    tcRet = TypeClass.PT_LWORD;
                }
            }
            return tcRet;
        }

        /// <summary>
        /// Check if given type is tc; if so (interface as parameter), cast structured value to integer
        /// </summary>
        /// <param name="tcParam"></param>
        /// <param name="assign"></param>
        /// <returns></returns>
        private TypeClass CheckInputType(TypeClass tcParam, IAssignmentExpression assign)
        {
            if (tcParam == TypeClass.PT_USERDEF)
            {

                // Only interface unions may be passed here as user-defined types, and they are
                // then treated as DWORD.
                Assert(IsInterfaceUnion(assign.Type as IUserdefType), "Structured value types not allowed in external function calls");

                tcParam = TypeClass.PT_DWORD; //Is handled 
            }

            return tcParam;
        }

        /// <summary>
        /// Check if interface of union type
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private bool IsInterfaceUnion(IType type)
        {
            if (type.Class == TypeClass.PT_USERDEF)
            {
                //Check if this is an interface
                IUserdefType udt = type as IUserdefType;
                // The union's signature is looked up in scope. A missing signature counts as "not
                // an interface".
                ISignature signUnion = _scope[udt.SignatureId];
                if (signUnion != null && signUnion.GetFlag(SignatureFlag.SIGNATURE_IS_INTERFACE))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the required stack size for n parameters
        /// </summary>
        /// <param name="tcInputs"></param>
        /// <returns></returns>
        private int GetParameterStackSize(List<TypeClass> tcInputs)
        {
            int nStackSize = 0;
            for (int nIndexParameter = 0; nIndexParameter < tcInputs.Count; nIndexParameter++)
            {
                // Only parameters that get no register take stack space, each 8 bytes. The total
                // is rounded up to the stack alignment.
                if (GetParameterRegister(nIndexParameter, tcInputs) < 0)
                {
                    nStackSize += 8;
                }
            }

            //Align parameter size
            nStackSize = (int)Align((uint)nStackSize, (byte)_nStackAlignment);
            return nStackSize;
        }

        /// <summary>
        /// Returns the register index that should be used for the parameter with the given index. The result is -1 to pass parameter via stack.
        /// </summary>
        /// <param name="iIndexParameter"></param>
        /// <param name="tcInputs"></param>
        /// <returns></returns>
        private int GetParameterRegister(int iIndexParameter, List<TypeClass> tcInputs)
        {
            // Walks all inputs up to the requested index, counting integer and real registers used
            // so far. This makes the cost quadratic over a full parameter list.
            uint uiRegisterCountInteger = 0, uiRegisterCountFloating = 0;
            //Get right register
            for (int nIndex = 0; nIndex <= iIndexParameter; nIndex++)
            {
                //Deterime type
                TypeClass tc = tcInputs[nIndex];
                // User-defined inputs (interface unions) are counted as integer registers.
                if (tc == TypeClass.PT_USERDEF)
                {
                    tc = TypeClass.PT_LWORD;
                }
                Assert(Adapter.IsScalar(tc), "Scalar type expected");

                bool bIsFloating = Adapter.IsReal(tc);
                uint registerIndex = uiRegisterCountInteger;

                if (bIsFloating)
                {
                    registerIndex = uiRegisterCountFloating;
                }

                // For example, with inputs INT, REAL, INT, the second INT gets integer register
                // index 1 and the REAL gets FPU index 0.
                if (nIndex == iIndexParameter)
                {
                    //Test if this "register" is on the stack
                    if (registerIndex > 7)
                    {
                        return -1;
                    }

                    return (int)registerIndex;
                }

                //Update register count
                if (bIsFloating)
                {
                    uiRegisterCountFloating++;
                }
                else
                {
                    uiRegisterCountInteger++;
                }

            }
            return -1;
        }
        /// <summary>
        /// Returns if the signature has the c++ compatible attribute
        /// </summary>
        /// <param name="sign"></param>
        /// <returns></returns>
        private bool CPPCompatible(ISignature sign)
        {
            //First check the type of the calling 
            if (sign.POUType == Operator.FUNCTION || sign.POUType == Operator.PROGRAM)
            {
                //Are attributes found?
                if (sign.HasAttribute(CompileAttributes.ATTRIBUTE_CPPCOMPATIBLE) || sign.HasAttribute(CompileAttributes.ATTRIBUTE_CPPEXTERNAL))
                {
                    // Only functions and programs can carry the attribute. Other POU types always
                    // return false.
                    return true;
                }
            }


            return false;
        }
        
        /// <summary>
        /// Invokes GenerateRValue of FrontEnd - !!!may cause errors!!!
        /// </summary>
        /// <param name="assign"></param>
        /// <returns></returns>
        private IRegister InvokeGenerateRValue(IAssignmentExpression assign)
        {
            
            IRegister retReg = null;
            //There must be only one parameter in the overloaded form!
            //!!!using reflections is not so clean, but there is no possibility to invoke a more specific overload
            //For example, if we get an interface union type, there is no possibility to invoke IRiscFrontEnd2.GenerateRValue(IAssignmentExpression)
            MethodInfo mi = FrontEnd.GetType().GetMethod("GenerateRValue");
            if(mi != null && mi.GetParameters().Length == 1)
            {
                object[] invokeParams = { assign };
                retReg = (IRegister)mi.Invoke(FrontEnd, invokeParams);
            }


            return retReg;
        }
        #endregion

        #region Special registers 
        static IRegister R_GP = null;
        static IRegister R_IP = null;
        static IRegister R_FP = null;
        static IRegister R_BP = null;
        static IRegister R_SP = null;
        static IRegister R_LR = null;
        static IRegister R_ZERO = null;
        #endregion

        /// <summary>
        /// Largest forward reach of a 19 bit word offset: (2^18 - 1) * 4 = 1048572 bytes.
        /// </summary>
        public static uint s_uiMaxPCRelativeOffset = 1048572; //20 bit offset x 4 byte --> 1MB - 4
    }

}
