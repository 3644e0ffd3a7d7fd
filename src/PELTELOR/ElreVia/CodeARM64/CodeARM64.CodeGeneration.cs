using System;
using System.Collections.Generic;
using PELTELOR.ElreVia.Utilities;
using PELTELOR.ElreVia.Core;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.LanguageModel;

namespace PELTELOR.ElreVia.CodeARM64
{
	public partial class CodeARM64 : IRiscBackEnd12, IRiscBackEnd11, IRiscBackEnd10, IRiscBackEnd9, IRiscBackEnd8, IRiscBackEnd7, IRiscBackEnd6, IRiscBackEnd5, IRiscBackEnd4, IRiscBackEnd3, IRiscBackEnd2, IRiscBackEnd, IRiscBackEndMisalignedAccess, ITryCatchBackEnd, IRiscBackEndExceptionInfo, ICPPCompatibleBackEnd, IRiscBackEndVectorUnit
	{

		#region IRiscBackEnd Member

		public IRegister GetGlobalDataPointer(TypeClass tc, int nAddress, int iArea, out int nOffset)
		{	
			// The cached GP register is reused when it already points into this area and the
			// offset fits the load/store immediate for this type, which avoids reloading the
			// address.
			if (_globaldatainfo.IsAreaValid(iArea))
			{
				int nNewOffset = nAddress - _globaldatainfo.CurrentLoadedAddress;
				if (FitsInLoadStoreOffset(tc, nNewOffset))
				{
					nOffset = nNewOffset;
					return R_GP;
				}
			}

			IBreakpoint2 bp = _code.PendingBreakpoint as IBreakpoint2;
            if(null != bp)
			{
				// GP is about to be reloaded, so a pending breakpoint must not rely on the earlier
				// GP area and offset.
				bp.AreaGPRegister = -1;
				bp.OffsetGPRegister = 0;
			}

			// GP is set to the 8-byte aligned base at or below the address, with the remainder
			// returned as the offset. For example, address 0x1003 gives base 0x1000 and offset 3,
			// assuming Align rounds down.
			int nBase = (int)Align((uint)nAddress, 8);
			nOffset = nAddress - nBase;

			_globaldatainfo.SetCurrent(nBase, iArea);
			CodeLoadAddressConstant(R_GP, (uint)nBase, iArea);
			return R_GP;
		}



		public IRegister GetGlobalDataPointer(TypeClass tc, int nAddress, int iArea, out int nOffset, out bool bMisaligned)
		{
			bMisaligned = false;
			switch (GetTypeSize(tc))
			{
				case 1:
					bMisaligned = false;
					break;
				case 2:
					// The misalignment check depends only on the data size. Sizes not listed here,
					// such as 1, are reported as aligned.
					bMisaligned = nAddress % 2 != 0;
					break;
				case 4:
					bMisaligned = nAddress % 4 != 0;
					break;
				case 8:
					bMisaligned = nAddress % 8 != 0;
					break;
			}
			return GetGlobalDataPointer(tc, nAddress, iArea, out nOffset);
		}
		#endregion

		#region IRiscBackEnd3 Member

		public void GeneratePOUProlog(bool bSystemEntry, int nStackSize, int iArea, ICompiledPOU cpou)
		{
			_code = FrontEnd.CreateDefaultCompiledCode() as IRiscCompiledCode5;

			_constantTables = new LList<IConstantTable>();

			if(bVersionGreaterEqualV351700)
				_constantTables.Add (new NewConstantTable(CalculateConstantTableStartOffset()));
			else
				_constantTables.Add (new ConstantTable());

			RegMan.Reset();
			_globaldatainfo.Invalidate();

			this._bInstancePointerUsed = false;
			
			_nCodegenStack = 0;
			_nMaxCodegenStack = 0;


			_nCPPCompatibleStack = 0;
			_bCPPCompatible = false;

			if (null != (_signature = this._scope[cpou.SignatureId]) && CPPCompatible(_signature))
			{

				this.AppendComment("cpp compatible prolog");
				_nCPPCompatibleStack = GenerateCPPCompatibleProlog(this._signature);
				this.RecordCodegenStack(this._nCPPCompatibleStack);
				_bCPPCompatible = true;
				this.AppendComment("end cpp compatible prolog");

			}

			this.CodePush(R_FP, R_LR);
			this.CodeMove(R_SP, R_FP);			
			
			CodeAllocateStack(nStackSize);
			this._mieProlog = new MultipleInstructionEntry();
			this.AppendInstruction(_mieProlog);

			if (bSystemEntry && (cpou.Name != "__RELOCATE__CODE"))
			{
				ISignature[] arSignatures = Scope.FindSignature("SysCpuDebugHandler");
				if (arSignatures != null)
				{
					if (arSignatures.Length == 1)
					{
						CodeLoadAddressConstant(R_BP, (ulong)arSignatures[0].FPDataLocation.Offset, arSignatures[0].FPDataLocation.Area);
						CodeLoad(TypeClass.LWORD, R_BP, null, 0, R_BP, 0);
					}
				}
			}
		}

		public void GenerateTryProlog()
		{
			RegMan.Reset();
			// The handler starts with the codegen stack depth at the body's maximum, so its pushes
			// are counted on top of it.
			this._nCodegenStack = this._nMaxCodegenStack;
			_globaldatainfo.Invalidate();

			this.CodePush(R_FP, R_LR);
			// This loads SP from the frame slot at FP-1 times StackDisplacement, so the handler
			// continues on the stack recorded by the interrupted frame; CodeCall stores the
			// exception SP in that slot.
			this.CodeLoad(TypeClass.LWORD, R_SP, null, StackDisplacement, R_FP, -1);
			this._mieProlog = new MultipleInstructionEntry();
			this.AppendInstruction(_mieProlog);
			ISignature[] arSignatures = Scope.FindSignature("SysCpuDebugHandler");
			if (arSignatures != null)
			{
				if (arSignatures.Length == 1)
				{
					CodeLoadAddressConstant(R_BP, (ulong)arSignatures[0].FPDataLocation.Offset, arSignatures[0].FPDataLocation.Area);
					CodeLoad(TypeClass.LWORD, R_BP, null, 0, R_BP, 0);
				}
			}


		}

		public void GeneratePOUEpilog(bool bSystemExit, int nStackSize)
		{
			// free stack and epilogue code
			this._gpRegsToSave.Clear();
			this._fpuRegsToSave.Clear();

			foreach (IRegister reg in RegMan.GetRegisterList(RegisterType.GeneralPurpose))
				if (reg.EverUsed)
					this._gpRegsToSave.Add(reg);
			if (_bInstancePointerUsed)
				this._gpRegsToSave.Add(R_IP);
			if (bSystemExit)
			{
				this._gpRegsToSave.Add(R_GP);
				this._gpRegsToSave.Add(R_BP);
			}
			foreach (IRegister reg in RegMan.GetRegisterList(RegisterType.Floating))
				if (reg.EverUsed)
					this._fpuRegsToSave.Add(reg);

			// Saved registers are only known once the whole body has been emitted, so their pushes
			// are inserted back at the prolog placeholder. The pops below run in reverse order
			// (FPU first, then GP) so they mirror those pushes.
			int increase = this.CodePrologPush(_mieProlog, this._gpRegsToSave.ToArray());
			increase += this.CodePrologPush(_mieProlog, this._fpuRegsToSave.ToArray());
            RecordCodegenStack(increase);


            this.CodePop(this._fpuRegsToSave.ToArray());
            this.CodePop(this._gpRegsToSave.ToArray());


            if (this._bCPPCompatible)
			{	
				this.GenerateCPPCompatibleEpilog(this._signature);
			}

			// The teardown runs in reverse order of the prolog: the locals are freed, then FP/LR
			// are restored, then the stack reserved by the C++-compatible prolog, and only then
			// the return.
			this.CodeFreeStack(nStackSize);
            this.CodePop(R_FP, R_LR);
			if (this._nCPPCompatibleStack > 0)
			{
				this.AppendComment("free cpp compatible stack");
				this.CodeFreeStack(this._nCPPCompatibleStack);
				this.RecordCodegenStack(-this._nCPPCompatibleStack);
			}

			this.CodeReturn(R_LR);
			(this.CurrentPOU as ICompiledPOU5).CodeGeneratorStackSize = this._nMaxCodegenStack;

			// Every push recorded during code generation must have been balanced by the time the
			// epilog ends.
			this.Assert(_nCodegenStack == 0, "Stack not clear");
		}

        public void GenerateTryEpilog()
        {
			// free stack and epilogue code
			this._gpRegsToSave.Clear();
			this._fpuRegsToSave.Clear();

			foreach (IRegister reg in RegMan.GetRegisterList(RegisterType.GeneralPurpose))
				if (reg.EverUsed)
					this._gpRegsToSave.Add(reg);
			// A try handler always saves IP, GP and BP, whether or not the body used them.
			this._gpRegsToSave.Add(R_IP);
			this._gpRegsToSave.Add(R_GP);
			this._gpRegsToSave.Add(R_BP);
			foreach (IRegister reg in RegMan.GetRegisterList(RegisterType.Floating))
				if (reg.EverUsed)
					this._fpuRegsToSave.Add(reg);
			
			int increase = this.CodePrologPush(_mieProlog, this._gpRegsToSave.ToArray());
			increase += this.CodePrologPush(_mieProlog, this._fpuRegsToSave.ToArray());
            RecordCodegenStack(increase);


            this.CodePop(this._fpuRegsToSave.ToArray());
            this.CodePop(this._gpRegsToSave.ToArray());

			this.CodePop(R_FP, R_LR);
			this.CodeReturn(R_LR);
			(this.CurrentPOU as ICompiledPOU5).CodeGeneratorStackSize = this._nMaxCodegenStack;
		}

		public ICompiledCode GenerateCode(ICompiledPOU cpou)
		{
			// The order matters. Jump sizes must be final before constant-table offsets are
			// computed from instruction sizes, and both must be done before the code is generated.
			this.OptimizeJumpInstructions();
			this.ResolveConstantTables();
            this._code.Generate(cpou);
			return this._code;			
		}

        #region Code Generation
		#region Jump
		private void OptimizeJumpInstructions()
		{
			IList<IRiscCompiledCodeEntry> lCode = this._code.InstructionList;
            ICollection<IRiscLabel> cLabel = this._code.LabelTable.Values;

            this._hsBranches.Clear();

			bool bChanged;
			// Branch distances depend on instruction sizes, and a branch's size can change with
			// its distance, so the pass repeats until no distance changes. Only after that fixed
			// point is reached are the branches encoded.
			do
			{
				bChanged = false;

				// iterate all labels and calculate distance between each label and its branch-destinations
				foreach (IRiscLabel label in cLabel)
				{
					int[] nUsages = label.Usages;
					int nLabelIndex = label.InstructionIndex;

					for (int i = 0; i < nUsages.Length; ++i)
					{
						int nJmpIdx = nUsages[i];
						if (lCode[nJmpIdx] is BranchInstruction)
						{
							BranchInstruction jump = lCode[nJmpIdx] as BranchInstruction;
							if (!this._hsBranches.Contains(jump))
								this._hsBranches.Add(jump);

							int nCurrentDistance = jump.Distance;
							// The distance is the label-to-branch distance plus 4, and it must
							// match the convention BranchInstruction uses when it encodes its
							// displacement.
							int nNewDistance = this._code.GetDistance(nLabelIndex, nJmpIdx) + 4;

							if (nNewDistance != nCurrentDistance)
							{
								jump.Distance = nNewDistance;
								bChanged = true;
							}
						}
					}
				}
			}
			while (bChanged);

			// Encoding happens once per branch after the loop ends, so every branch uses its final
			// distance. The hash set keeps a branch that is used for several labels from being
			// encoded twice.
			foreach (BranchInstruction branch in this._hsBranches)
				branch.Code();
		}

		public IRiscJumpTable CreateJumpTable(TypeClass tc, long lStart, long lEnd)
		{
			return new JumpTable(tc, lStart, lEnd);
		}

		/// <summary>
		/// Jumps through the jump table: the entry for regSelector - Start, added to the table's
		/// address, is the target. The table follows the dispatch directly.
		/// </summary>
		public void CodeJumpTable(IRegister regSelector, IRiscJumpTable jumpTable)
		{
			JumpTable jt = jumpTable as JumpTable;
			IRegister regTable = RegMan.AllocateRegister(RegisterType.Gp);
			IRegister regEntry = RegMan.AllocateRegister(RegisterType.Gp);

			// No constant table may come between the ADR and the jump table.
			CheckConstantTableReach(20 + jt.CodeSize);

			IRegister regIndex = regSelector;
			if (jt.Start != 0)
			{
				this.CodeOperatorConst(Operator.Minus, jt.TypeClass, regSelector, jt.Start, ref regEntry);
				regIndex = regEntry;
			}

			uint nInstr = 0x10000000u; // ADR: the table lies 4 instructions ahead
			SetBits(ref nInstr, 5, 19, 4);
			SetRd(ref nInstr, regTable);
			this.AppendInstruction(nInstr);

			this.CodeLoad(TypeClass.DWORD, regTable, regIndex, 0, regEntry, 2);

			nInstr = 0x8B20C000u; // ADD (extended register, SXTW)
			SetRm(ref nInstr, regEntry);
			SetRn(ref nInstr, regTable);
			SetRd(ref nInstr, regTable);
			this.AppendInstruction(nInstr);

			nInstr = 0xD61F0000u; // BR
			SetRn(ref nInstr, regTable);
			this.AppendInstruction(nInstr);

			this.AppendInstruction(jt);
			jt.UseLabels(this._code);

			this.FreeRegister(regEntry);
			this.FreeRegister(regTable);
		}
		#endregion

		#region Constant Tables
		private void AddAndResolveConstantTableOld()
		{
			Assert(_constantTables.Count == 1, "Error in constant table");
			if (this.CurrentConstantTable.Count == 0)
				return;

			int nTableIndex = this._code.AppendEntry(this.CurrentConstantTable);
			int nTableOffset = this._code.GetOffset(nTableIndex);

			// calculate pc-offset for all load functions based on positions
			int nCurrentOffset = 0;
			foreach (IRiscCompiledCodeEntry entry in this._code.InstructionList)
			{
				if (entry is LoadPCRelativeInstruction)
				{
					LoadPCRelativeInstruction instruction = entry as LoadPCRelativeInstruction;
					// Offset is measured from the start of this load instruction: the table start
					// plus the entry's offset within the table, minus the bytes of code emitted
					// before the load.
					int nOffset = nTableOffset + this.CurrentConstantTable.GetOffset(instruction.ConstantTableEntry) - nCurrentOffset;
					Assert(nOffset % 4 == 0, "Invlid pc-relative offset!");
					nOffset = nOffset / 4;
					Assert(FitsInUnsigned19((uint)nOffset), "Error: pc-relative load offset out of range");

					uint nInstr = instruction.Instruction;
					SetBits(ref nInstr, 5, 19, (uint)nOffset);
					instruction.Instruction = nInstr;
				}

				// The running offset has to advance after the entry is examined, so that each load
				// sees its own start address and not the address after it.
				nCurrentOffset += (int)entry.CodeSize;
			}
		}

		private void ResolveConstantTables()
		{
			if (!bVersionGreaterEqualV351700)
			{
				AddAndResolveConstantTableOld();
				return;
			}
			IConstantTable ct = CurrentConstantTable;
			// A table that was never placed and holds at least one entry is appended at the end of
			// the code. An empty table is not emitted.
			if (ct.InstructionIndex < 0  &&  ct.Count >0)
			{
				ct.InstructionIndex = AppendConstantTable(false);
			}
			// calculate pc-offset for all load functions based on positions
			int nCurrentOffset = 0;
			foreach (IRiscCompiledCodeEntry entry in this._code.InstructionList)
			{
				if (entry is LoadPCRelativeInstruction)
				{
					LoadPCRelativeInstruction instruction = entry as LoadPCRelativeInstruction;
					IConstantTable cts = _constantTables[instruction.ConstantTableIndex];
					if (cts.CodeOffset < 0)
					{
						cts.CodeOffset = this._code.GetOffset(cts.InstructionIndex);
					}
					// Each load resolves against the table it was assigned to
					// (ConstantTableIndex), so several tables can sit inside one function. A
					// table's code offset is fetched once and cached, with a negative value
					// meaning it is not yet known.
					int nOffset = cts.CodeOffset + cts.GetOffset(instruction.ConstantTableEntry) - nCurrentOffset;
					Assert(nOffset % 4 == 0, "Invlid pc-relative offset!");
					nOffset = nOffset / 4;

					// Here the table can lie before the load, so the word offset may be negative
					// and must fit a signed 19-bit field. Bits above 19 of the cast value are
					// dropped by SetBits.
					if (bVersionGreaterEqualV351700)
						Assert(FitsInSigned19(nOffset), "Error: pc-relative load offset out of range");
					else
						Assert(FitsInUnsigned19((uint)nOffset), "Error: pc-relative load offset out of range");

					uint nInstr = instruction.Instruction;
					SetBits(ref nInstr, 5, 19, (uint)nOffset);
					instruction.Instruction = nInstr;
				}

				nCurrentOffset += (int)entry.CodeSize;
			}
		}

		/// <summary>
		/// The code offset a new table starts at: the size of the code so far. Branches count
		/// with their long form until they are coded.
		/// </summary>
		private int CalculateConstantTableStartOffset()
		{
			IList<IRiscCompiledCodeEntry> lCode = this._code.InstructionList;
			if (this._codeCounted != this._code)
			{
				this._codeCounted = this._code;
				this._nCountedEntries = 0;
				this._nCountedSize = 0;
			}
			for (; this._nCountedEntries < lCode.Count; this._nCountedEntries++)
				this._nCountedSize += (int)lCode[this._nCountedEntries].CodeSize;
			return this._nCountedSize;
		}

		/// <summary>
		/// Places the current constant table at the end of the code, with a branch over it when
		/// asked, and returns its index in the instruction list.
		/// </summary>
		private int AppendConstantTable(bool bJumpOver)
		{
			IConstantTable ct = this.CurrentConstantTable;
			if (bJumpOver)
				this._code.AppendEntry(new Instruction(BranchInstruction.MakeUnconditionalBranch(4 + (int)ct.CodeSize)));
			return this._code.AppendEntry(ct);
		}

		/// <summary>
		/// Bytes kept free below s_uiMaxPCRelativeOffset: the register pushes of a prolog are
		/// inserted after the code behind them has been counted.
		/// </summary>
		private const int s_nConstantTableReserve = 512;

		/// <summary>
		/// New scheme: when code of uiSize bytes would put the current table out of reach of its
		/// first load, the table is placed here with a branch over it and a new one is opened.
		/// </summary>
		private void CheckConstantTableReach(uint uiSize)
		{
			NewConstantTable ct = this.CurrentConstantTable as NewConstantTable;
			if (ct == null || ct.Count == 0)
				return;

			long lReach = CalculateConstantTableStartOffset() + uiSize + 4 + ct.CodeSize - ct.StartOffset;
			if (lReach + s_nConstantTableReserve > s_uiMaxPCRelativeOffset)
			{
				ct.InstructionIndex = AppendConstantTable(true);
				this._constantTables.Add(new NewConstantTable(CalculateConstantTableStartOffset()));
			}
		}

		/// <summary>
		/// Loads a 64 bit address through the current constant table (LDR literal).
		/// </summary>
		private void CodeLoadAddressConstant(IRegister reg, ulong ulAddress, int iArea)
		{
			ConstantTableEntry cte = new ConstantTableEntry(ulAddress, iArea);
			this.CurrentConstantTable.AddEntry(cte);
			uint nInstr = 0x58000000u; // LDR (literal, 64 bit)
			SetRt(ref nInstr, reg);
			this.AppendInstruction(new LoadPCRelativeInstruction(nInstr, cte, this._constantTables.Count - 1));
		}
		#endregion

		#region Code emitting
		/// <summary>
		/// Generates conditional jump-instruction
		/// </summary>
		/// <param name="regCond">Contains the condition</param>
		/// <param name="stLabel">Name of the label where the execution should jump to</param>
		public void CodeJump(IRegister regCond, String stLabel, bool bJumpIfFalse)
		{
			this.CodeJump(regCond, stLabel, bJumpIfFalse, true, false);
		}

		public void CodeJump(IRegister regCond, string stLabel, bool bJumpIfFalse, bool bInvalidateGlobalPointer, bool b64Bit)
		{
			if (bInvalidateGlobalPointer)
				this._globaldatainfo.Invalidate();

			this.AppendInstruction(MakeCMPImmediate(regCond, 0, false, b64Bit));
			Operator nOp;
			if (bJumpIfFalse)
			{
				nOp = Operator.Equal;
			}
			else
			{
				nOp = Operator.NotEqual;
			}
			this.AppendInstruction(new BranchInstruction(nOp));
			this._code.UseLabel(stLabel);
		}

		/// <summary>
		/// Uncoditional jump
		/// </summary>
		/// <param name="stLabel">Label to jump to</param>
		public void CodeJump(String stLabel)
		{
			this._globaldatainfo.Invalidate();
			this.AppendInstruction(new BranchInstruction(Operator.None));
			this._code.UseLabel(stLabel);
		}

		public bool CodeJump(Operator op, TypeClass tcOperands, IRegister reg1, IRegister reg2, string stLabel)
		{
			if (this.IsString(tcOperands))
				return false;

			this._globaldatainfo.Invalidate();
			
			if (IsReal(tcOperands))
				this.AppendInstruction(this.MakeFCMP(reg1, reg2, tcOperands	== TypeClass.LREAL));
			else
				this.AppendInstruction(this.MakeCMP(reg1, reg2, this.IsLType(tcOperands)));

			this.AppendInstruction(new BranchInstruction(op, this.IsSigned(tcOperands), this.IsReal(tcOperands)));
			this._code.UseLabel(stLabel);

			return true;
		}

		public bool CodeJump(Operator op, TypeClass tcOperands, IRegister reg, long l, string stLabel)
		{
			if (this.IsString(tcOperands))
				return false;

			if (this.IsReal(tcOperands))
			{
				// r3.32364		fcmp d0 , #0.0
				if (l != 0)
					return false;
				this.AppendInstruction(this.MakeFCMPWithZero(reg, tcOperands == TypeClass.LREAL));
			}
			else
			{
				this._unionJump.m_long = l;
				// The CMP immediate is 12 bits wide, optionally shifted left by 12. Any other
				// constant is rejected and left to the caller: for example, 0x5000 is encoded as 5
				// shifted by 12, while 0x5001 returns false.
				if (l >= 0 && l <= 4095)
					// r3.29080		cmp wzr , r0
					this.AppendInstruction(this.MakeCMPImmediate(reg, (uint)l, false, this.IsLType(tcOperands)));
				else if (this._unionJump.m_uint1 == 0 && FitsInShiftedUnsigned12(this._unionJump.m_uint0))
					// r3.29080		cmp wzr , r0
					this.AppendInstruction(this.MakeCMPImmediate(reg, this._unionJump.m_uint0 >> 12, true, this.IsLType(tcOperands)));
				else				
				// nicht erlaubt
					return false;
			}

			this._globaldatainfo.Invalidate();
			this.AppendInstruction(new BranchInstruction(op, this.IsSigned(tcOperands), this.IsReal(tcOperands)));
			this._code.UseLabel(stLabel);

			return true;
		}

		///<summary>Defines a label for a jump-instruction</summary>
		///<param name = "stLabel">Name of the label</param>

		public string DefineLabel(string stLabel)
		{
			return this.DefineLabel(stLabel, true);
		}

		string DefineLabel(string stLabel, bool bInvalidateGlobalPointer)
		{
			if (bInvalidateGlobalPointer)
				this._globaldatainfo.Invalidate();
			return this._code.DefineLabel(stLabel);
		}
		#endregion

		#region Call instructions
		/// <summary>
		/// Generates code for a call. The address of the function has to be calculated in address-register
		/// </summary>
		/// <param name="regAddress">Register which contains address of the function</param>
		/// <param name="bExternal">true: System-internal call taking care of C-Compatibility, false: call for internal function</param>
		public void CodeCall(IRegister regAddress, bool bExternal)
		{
			this.CodeCall(regAddress, bExternal, false);
		}
		
		public void CodeCall(IRegister regAddress, bool bExternal, bool bGenerateExceptionInfo)
		{
			IRegister regPrm = null;
			bool bAlignedPrm = false;
			if (bExternal)
			{
				// Prepare for possible varargs call using C convention, so set X27=SP before stack is moved for this invocation.
				// Indirect (FB) calls don't have access to the parameter list, so we have to generate extra code for all calls just
				// in case.
				regPrm = R_PRM;	// X27
				// X27 carries the caller's SP for a possible varargs call. When X27 is already
				// live it is pushed first, so the SP value it must hold is the SP from before that
				// push: SP plus the stack alignment.
				if (regPrm.Usage != Usage.Free)
				{
					CodePush(regPrm);
					this.CodeOperatorConst(Operator.Plus, TypeClass.POINTER, R_SP, this._nStackAlignment, ref regPrm);
					bAlignedPrm = true;
				}
				else
				{
					CodeMove(R_SP, regPrm);
				}
				this._gpRegsToSave.Clear();
				this._fpuRegsToSave.Clear();
				foreach (IRegister reg in this.RegMan.GetRegisterList(RegisterType.GeneralPurpose))
				{
					// push only those which are used and destroyed by the C code
					if (reg.Usage != Usage.Free && !IsCalleeSavedRegister(reg) && reg != regPrm)
						this._gpRegsToSave.Add(reg);
				}
				foreach (IRegister reg in this.RegMan.GetRegisterList(RegisterType.Floating))
				{
					// push only those which are used and destroyed by the C code
					if (reg.Usage != Usage.Free && !IsCalleeSavedRegister(reg)) 
						this._fpuRegsToSave.Add(reg);
				}

				CodePush(this._gpRegsToSave.ToArray());
				CodePush(this._fpuRegsToSave.ToArray());
				if (bGenerateExceptionInfo){
					CodePush(R_FP);
					// We need the global data where it was at the callee side i.e. before this call, so save GP too
					CodeLoadConstant((long)CodegeneratorConstants.STACKMARKER64, TypeClass.LWORD, R_GP);
					CodePush(R_GP);
					// initialise GP to NULL, NULL (as word), debugger will not want to look at GP only data at Callee entry until proper GP gets loaded
                    CodeLoadConstant(0, TypeClass.LWORD, R_GP);
                }

			}

			uint nInstr = 0xD63F0000u; // BLR
			SetRn(ref nInstr, regAddress);
			this.AppendInstruction(nInstr);
			
			// nach call wird Globaldatapointer ungültig
			this._globaldatainfo.Invalidate();


			if (bExternal)
			{
				if (bGenerateExceptionInfo)
				{
					if (bVersionGreaterEqualV351600)
					{
						// After the call returns, SP is stored into the FP-relative slot that the
						// try prolog reads back.
						CodeStore(TypeClass.LWORD, R_SP, null, 0, R_FP, -1); // Exception stack pointer in frame pointer
					}
					// The pops run in exactly the reverse order of the pushes made before the
					// call. X27 is popped only when it was pushed.
					CodePop(R_GP);
					CodePop(R_FP);
				}
				this.CodePop(this._fpuRegsToSave.ToArray());
				this.CodePop(this._gpRegsToSave.ToArray());
				if (bAlignedPrm)
					this.CodePop(regPrm);
			}
        }

		private void CodeCall(IExpression expCallTarget)
		{
			IRegister regCallAddress = this.FrontEnd.Generate(expCallTarget);
			uint nInstr = 0xD63F0000u; // BLR
			SetRn(ref nInstr, regCallAddress.Num);
			this.AppendInstruction(nInstr);

			// nach call wird Globaldatapointer ungültig
			this._globaldatainfo.Invalidate();
			this.FreeRegister(regCallAddress);
		}

		public void CodeReturn(IRegister regAddress)
		{
			uint nInstr = 0xD65F0000u; // RET
			SetRn(ref nInstr, regAddress);
			this.AppendInstruction(nInstr);
		}
		#endregion

		#region Load and store instructions 
		private void AppendInstruction(uint nInstr)
		{
			this.AppendInstruction(new Instruction(nInstr));
		}

		private void AppendInstruction(IRiscCompiledCodeEntry entry)
		{
			CheckConstantTableReach(entry.CodeSize);
			this._code.AppendEntry(entry);
		}

		/// <summary>
		/// Pushes the registers, 16 bytes a step: two registers of a kind by STP (the first at the
		/// lower address), a lone one by STR.
		/// </summary>
		public void CodePush(params IRegister[] regs)
		{
			foreach (IRegister[] step in GetPushSteps(regs))
			{
				this.AppendInstruction(MakePushPop(step, true));
				RecordCodegenStack(16);
			}
		}

		/// <summary>
		/// Undoes CodePush of the same registers.
		/// </summary>
		public void CodePop(params IRegister[] regs)
		{
			List<IRegister[]> steps = GetPushSteps(regs);
			for (int i = steps.Count - 1; i >= 0; i--)
			{
				this.AppendInstruction(MakePushPop(steps[i], false));
				RecordCodegenStack(-16);
			}
		}

		/// <summary>
		/// Pushes the registers into the prolog placeholder; returns the bytes pushed.
		/// </summary>
		private int CodePrologPush(MultipleInstructionEntry mie, IRegister[] regs)
		{
			int nBytes = 0;
			foreach (IRegister[] step in GetPushSteps(regs))
			{
				mie.AddInstruction(MakePushPop(step, true));
				nBytes += 16;
			}
			return nBytes;
		}

		private List<IRegister[]> GetPushSteps(IRegister[] regs)
		{
			List<IRegister[]> steps = new List<IRegister[]>();
			for (int i = 0; i < regs.Length; i++)
			{
				if (i + 1 < regs.Length && regs[i + 1].Type == regs[i].Type)
					steps.Add(new IRegister[] { regs[i], regs[++i] });
				else
					steps.Add(new IRegister[] { regs[i] });
			}
			return steps;
		}

		private uint MakePushPop(IRegister[] step, bool bPush)
		{
			uint nInstr;
			if (step.Length == 2)
			{
				nInstr = bPush ? 0xA9800000u : 0xA8C00000u; // STP pre-index, LDP post-index (X)
				if (step[0].Type == RegisterType.Floating)
					nInstr ^= 0xC4000000u; // D registers
				SetImm7S(ref nInstr, bPush ? -2 : 2);
				SetRt2(ref nInstr, step[1]);
			}
			else
			{
				nInstr = bPush ? 0xF8000C00u : 0xF8400400u; // STR pre-index, LDR post-index (X)
				if (step[0].Type == RegisterType.Floating)
					nInstr |= 0x04000000u; // D register
				SetImm9S(ref nInstr, bPush ? -16 : 16);
			}
			SetRn(ref nInstr, R_SP);
			SetRt(ref nInstr, step[0]);
			return nInstr;
		}

		private void RecordCodegenStack(int nBytes)
		{
			this._nCodegenStack += nBytes;
			if (this._nCodegenStack > this._nMaxCodegenStack)
				this._nMaxCodegenStack = this._nCodegenStack;
		}

		private void CodeAllocateStack(int nSize)
		{
			if (nSize > 0)
				CodeAddSubImmediate(true, R_SP, nSize, R_SP, true);
		}

		private void CodeFreeStack(int nSize)
		{
			if (nSize > 0)
				CodeAddSubImmediate(false, R_SP, nSize, R_SP, true);
		}

		/// <summary>
		/// ADD/SUB (immediate) of up to 24 bits: the part above bit 11 shifted by 12, then the rest.
		/// A negative value swaps ADD and SUB.
		/// </summary>
		private void CodeAddSubImmediate(bool bSub, IRegister regSource, long lValue, IRegister regDest, bool b64Bit)
		{
			if (lValue < 0)
			{
				bSub = !bSub;
				lValue = -lValue;
			}
			Assert(lValue <= 0xFFFFFF, "Invalid immediate");

			uint uiHigh = (uint)(lValue >> 12) & 0xFFFu;
			uint uiLow = (uint)lValue & 0xFFFu;
			uint nBase = bSub ? 0x51000000u : 0x11000000u; // SUB/ADD (immediate, 32 bit)
			SetBit(ref nBase, 31, b64Bit);
			if (uiHigh != 0)
			{
				AppendImmediate(uiHigh, true);
				regSource = regDest;
			}
			if (uiLow != 0 || uiHigh == 0)
				AppendImmediate(uiLow, false);

			void AppendImmediate(uint uiImm12, bool bShift)
			{
				uint nInstr = nBase;
				SetBit(ref nInstr, 22, bShift); // LSL #12
				SetImm12U(ref nInstr, uiImm12);
				SetRn(ref nInstr, regSource);
				SetRd(ref nInstr, regDest);
				this.AppendInstruction(nInstr);
			}
		}

		/// <summary>
		/// Loads regValue from [regBase + nOffset], or from [regBase + regIndex LSL nScale].
		/// </summary>
		public void CodeLoad(TypeClass tc, IRegister regBase, IRegister regIndex, int nOffset, IRegister regValue, int nScale = -1)
		{
			CodeLoadStore(true, tc, regBase, regIndex, nOffset, regValue, nScale);
		}

		/// <summary>
		/// Stores regValue to [regBase + nOffset], or to [regBase + regIndex LSL nScale].
		/// </summary>
		public void CodeStore(TypeClass tc, IRegister regBase, IRegister regIndex, int nOffset, IRegister regValue, int nScale = -1)
		{
			CodeLoadStore(false, tc, regBase, regIndex, nOffset, regValue, nScale);
		}

		private void CodeLoadStore(bool bLoad, TypeClass tc, IRegister regBase, IRegister regIndex, int nOffset, IRegister regValue, int nScale)
		{
			int nSize = GetTypeSize(tc);
			Assert(nSize > 0 && CheckTypeSize(nSize), "Invalid type size");
			uint nInstr = 0x39000000u; // STRB (unsigned offset)
			SetBits(ref nInstr, 30, 2, (uint)System.Numerics.BitOperations.Log2((uint)nSize));
			SetBit(ref nInstr, 26, regValue.Type == RegisterType.Floating);
			SetBit(ref nInstr, 22, bLoad);

			if (regIndex != null)
			{
				// register offset, LSL #0 or LSL #log2(size)
				Assert(nOffset == 0 && (nScale <= 0 || (1 << nScale) == nSize), "Invalid index scale");
				nInstr = (nInstr & ~0x01000000u) | 0x00206800u;
				SetBit(ref nInstr, 12, nScale > 0);
				SetRm(ref nInstr, regIndex);
			}
			else if (nOffset >= 0 && nOffset % nSize == 0 && FitsInUnsigned12((uint)(nOffset / nSize)))
			{
				SetImm12U(ref nInstr, (uint)(nOffset / nSize));
			}
			else if (FitsInUnscaledOffset(nOffset))
			{
				// LDUR/STUR
				nInstr &= ~0x01000000u;
				SetImm9S(ref nInstr, nOffset);
			}
			else
			{
				Assert(false, "Invalid load/store offset");
			}

			SetRn(ref nInstr, regBase);
			SetRt(ref nInstr, regValue);
			this.AppendInstruction(nInstr);
		}

		/// <summary>
		/// MOVZ and MOVK for each non-zero halfword (W for 32 bit types); an FPU register gets the
		/// bits through a general purpose register.
		/// </summary>
		public void CodeLoadConstant(long l, TypeClass tc, IRegister reg)
		{
			if (reg.Type == RegisterType.Floating)
			{
				TypeClass tcBits = IsLType(tc) ? TypeClass.LWORD : TypeClass.DWORD;
				IRegister regTemp = RegMan.AllocateRegister(RegisterType.Gp);
				CodeLoadConstant(l, tcBits, regTemp);
				CodeMoveToFPU(regTemp, reg, tcBits);
				this.FreeRegister(regTemp);
				return;
			}

			bool b64Bit = IsLType(tc);
			ulong ulValue = b64Bit ? (ulong)l : (uint)l;
			uint nMov = b64Bit ? 0xD2800000u : 0x52800000u; // MOVZ
			for (int nHalfword = 0; nHalfword < (b64Bit ? 4 : 2); nHalfword++)
			{
				ushort usValue = (ushort)(ulValue >> (16 * nHalfword));
				if (usValue == 0 && !(nHalfword == 0 && ulValue == 0))
					continue;

				uint nInstr = nMov;
				SetBits(ref nInstr, 21, 2, (uint)nHalfword);
				SetImm16(ref nInstr, usValue);
				SetRd(ref nInstr, reg);
				this.AppendInstruction(nInstr);
				nMov |= 0x20000000u; // MOVK for the following halfwords
			}
		}

		public void CodeMove(IRegister regSource, IRegister regDest)
		{
			if (regDest == regSource)
				return;

			if (regSource.Type == RegisterType.GeneralPurpose && regDest.Type == RegisterType.GeneralPurpose)
			{
				uint nInstr;
				// Register 31 means SP in ADD but the zero register in ORR, so a move that
				// involves SP has to use ADD #0.
				if (regSource == R_SP || regDest == R_SP)
				{
					nInstr = 0x91000000u; // ADD (immediate, 64 bit)
					this.SetRd(ref nInstr, regDest);
					this.SetRn(ref nInstr, regSource);
					this.AppendInstruction(nInstr);
				}
				else
				{
					nInstr = 0xAA000000u; // ORR (shifted register, 64 bit)
					// regN = zero
					this.SetRn(ref nInstr, 31);
					this.SetRm(ref nInstr, regSource);
					this.SetRd(ref nInstr, regDest);
					this.AppendInstruction(nInstr);
				}

				return;
			}

			if (regSource.Type == RegisterType.Floating && regDest.Type == RegisterType.Floating)
			{
				uint nInstr = 0x1E604000u; // FMOV (double)
				this.SetRd(ref nInstr, regDest);
				this.SetRn(ref nInstr, regSource);
				this.AppendInstruction(nInstr);
				return;
			}

			Assert(false, "Incompatible register type");
		}

		private void CodeMoveToFPU(IRegister regSource, IRegister regDest, TypeClass tcFrom)
		{
			Assert(regSource.Type == RegisterType.GeneralPurpose, "Invalid register type!");
			Assert(regDest.Type == RegisterType.Floating, "Invalid register type!");
			Assert(!this.IsReal(tcFrom), "Unexpected type REAL/LREAL!");

			bool b64Bit = IsLType(tcFrom);
			uint nInstr = 0x1E260000u; // FMOV (general)
			if (b64Bit)
			{
				// 31 SF == 1; 22 type == 1; 19 rmode = 0; 16 opcode = 111
				this.SetBit(ref nInstr, 31, true);
				this.SetBits(ref nInstr, 22, 2, 1);
				this.SetBits(ref nInstr, 19, 2, 0);
				this.SetBits(ref nInstr, 16, 3, 7);
			}
			else
			{
				// 31 SF == 0; 22 type == 0; 19 rmode = 0; 16 opcode = 111
				this.SetBit(ref nInstr, 31, false);
				this.SetBits(ref nInstr, 22, 2, 0);
				this.SetBits(ref nInstr, 19, 2, 0);
				this.SetBits(ref nInstr, 16, 3, 7);
			}

			this.SetRn(ref nInstr, regSource);
			this.SetRd(ref nInstr, regDest);
			this.AppendInstruction(nInstr);
		}

		private void CodeMoveToGPR(IRegister regSource, IRegister regDest, TypeClass tcFrom)
		{
			Assert(regSource.Type == RegisterType.Floating, "Invalid register type!");
			Assert(regDest.Type == RegisterType.GeneralPurpose, "Invalid register type!");
			Assert(this.IsReal(tcFrom), "REAL/LREAL type expected!");

			bool b64Bit = IsLType(tcFrom);
			uint nInstr = 0x1E260000u; // FMOV (general)
			if (b64Bit)
			{
				// 31 SF == 1; 22 type == 1; 19 rmode = 0; 16 opcode = 110
				this.SetBit(ref nInstr, 31, true);
				this.SetBits(ref nInstr, 22, 2, 1);
				this.SetBits(ref nInstr, 19, 2, 0);
				this.SetBits(ref nInstr, 16, 3, 6);
			}
			else
			{
				// 31 SF == 0; 22 type == 0; 19 rmode = 0; 16 opcode = 110
				this.SetBit(ref nInstr, 31, false);
				this.SetBits(ref nInstr, 22, 2, 0);
				this.SetBits(ref nInstr, 19, 2, 0);
				this.SetBits(ref nInstr, 16, 3, 6);
			}

			this.SetRn(ref nInstr, regSource);
			this.SetRd(ref nInstr, regDest);
			this.AppendInstruction(nInstr);
		}
		#endregion

		#region Access Operators
		/// <summary>
		/// Plus and Minus of two registers (ADD/SUB shifted register), width from the type.
		/// </summary>
		public void CodeOperator(Operator op, TypeClass tc, IRegister reg1, IRegister reg2, ref IRegister regDest)
		{
			Assert(op == Operator.Plus || op == Operator.Minus, "Operator not supported");
			uint nInstr = op == Operator.Minus ? 0x4B000000u : 0x0B000000u;
			SetBit(ref nInstr, 31, this.IsLType(tc));
			SetRm(ref nInstr, reg2);
			SetRn(ref nInstr, reg1);
			SetRd(ref nInstr, regDest);
			this.AppendInstruction(nInstr);
		}

		/// <summary>
		/// Plus and Minus of a register and a constant (ADD/SUB immediate); SP may be the source.
		/// </summary>
		public void CodeOperatorConst(Operator op, TypeClass tc, IRegister reg, long l, ref IRegister regDest)
		{
			Assert(op == Operator.Plus || op == Operator.Minus, "Operator not supported");
			CodeAddSubImmediate(op == Operator.Minus, reg, l, regDest, this.IsLType(tc));
		}

		public void CodeIncrement(IRegister Reg, byte byCount)
		{
			this.CodeOperatorConst(Operator.Plus, TypeClass.DWORD, Reg, byCount, ref Reg);
		}

		public void CodeStringCopy(IRegister RegSrc, IRegister RegDest, uint uiSize, TypeClass tc)
		{
			this.FrontEnd.CodeStringCopy(RegSrc, RegDest, uiSize, tc);
		}
		public void CodeMemcopy(IRegister RegSrc, IRegister RegDest, uint count)
		{
			this.FrontEnd.CodeMemcopy(RegSrc, RegDest, count);
		}

		public bool HasDirectAccess(TypeClass tc, Access access)
		{
			return true;
		}		

		public void CodeRegisterBitAccess(IRegister regSrc, IRegister regDest, Access access, int nBitNr)
		{
			this.Assert(false, "Invalid bit access!");
		}
		#endregion
		#endregion
		#endregion
	}
}
