/*
 * Base class for transpiler patches: a subclass copies the target method's IL into a list, uses
 * FindOperation to find an anchor instruction, then builds replacement instructions with the
 * TryAddOp helpers and splices them in. Each TryAddOp helper resolves its field, method or
 * constructor through AccessTools. If the member is missing, it throws a descriptive exception, so
 * a changed game method stops the patch instead of getting an unbound operand. Every added
 * instruction bumps newOpIndex, which error messages print to show which added instruction failed.
 * The counter lives in the instance, so each transpiler call that builds a fresh patcher starts
 * counting at zero.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Text;

namespace HarmonyPatcher
{
    // Base Harmony patch class which generates stability against changes in target method opcode set by using checks
    // to test for the presence of specific instructions. 
    //
    // Most of the methods have obvious meaning and behaviour. TryAddOp checks that static fields exist before adding opcodes,
    // raising an exception if there is an error, preventing the possibility of adding unbound references/operands
    // to opcodes.

    public class HarmonyPatcher
    {
        /// <summary>
        /// Count of instructions this instance has added through AddOp; it is read only when
        /// building error messages.
        /// </summary>
        int newOpIndex;

        public override string ToString()
        {
            return GetType().Name;
        }


        /// <summary>
        /// Joins the type names with commas, so {int, string} becomes "Int32, String"; a null or
        /// empty array gives "None".
        /// </summary>
        public string ParamsToString(Type[] @params)
        {
            if (@params == null || @params.Length == 0)
                return "None";
            StringBuilder s = new StringBuilder();
            for (int i = 0; i < @params.Length; i++)
            {
                s.Append(@params[i].Name);
                if (i < @params.Length - 1)
                    s.Append(", ");
            }
            return s.ToString();
        }


        // Attempts to locate the index in the instruction list where a specific opcode and operand reference can be found
        //
        // Returns true if the specified opcode and field/method references are found in the instruction list and sets 
        // the output parameter to that index, otherwise returns false
        protected bool FindOperation(List<CodeInstruction> list, OpCode opCode, object operand,
            out int index, bool reverse = false, int startIndex = -1)
        {
            // A startIndex of -1 means the whole list: the last element when searching backwards,
            // otherwise the first; e.g. 20 instructions searched in reverse start at 19.
            if (startIndex == -1)
                startIndex = reverse ? list.Count - 1 : 0;
            for (int i = startIndex; reverse ? i >= 0 : i < list.Count; i += reverse ? -1 : 1)
            {
                // Opcode and operand must both match. A null operand argument matches only
                // instructions with no operand; otherwise Equals compares it with the
                // instruction's operand, such as the FieldInfo returned by AccessTools.Field.
                if (opCode.Equals(list[i].opcode))
                {
                    if (operand != null ? operand.Equals(list[i].operand) : list[i].operand == null)
                    {
                        index = i;
                        return true;
                    }
                }
            }
            // The index is -1 on failure, so callers must check the return value before using it.
            index = -1;
            return false;
        }

        /// <summary>
        /// Returns the first LocalBuilder, from startIndex in the chosen direction, loaded by an
        /// Ldloc_S whose declared type equals localType exactly. The opCode argument appears only
        /// in the exception text. Throws when none is found rather than returning null.
        /// </summary>
        protected LocalBuilder FindLocalVariable(List<CodeInstruction> list, OpCode opCode, Type localType,
            bool reverse = false, int startIndex = -1)
        {
            if (startIndex == -1)
                startIndex = reverse ? list.Count - 1 : 0;
            for (int i = startIndex; reverse ? i >= 0 : i < list.Count; i += reverse ? -1 : 1)
            {
                if (list[i].opcode.Equals(OpCodes.Ldloc_S) && list[i].operand is LocalBuilder local
                    && local.LocalType == localType)
                {
                    return local;
                }
            }

            throw new Exception(OpToString(opCode, localType) + ": Local variable could not be found for " + ToString());
        }

        string OpToString(OpCode op, Type classType)
        {
            // Produces text like "Beehive_Patches patch 2 {ldfld - BlockEntityBeehive}", naming
            // the patch class and how many instructions had been added before the failure.
            return $"{ToString()} patch {newOpIndex} {{{op.Name} - {classType.Name}}}";
        }
        string OpToString(OpCode op, Type classType, string varName)
        {
            return $"{ToString()} patch {newOpIndex} {{{op.Name} - {classType.Name}.{varName}}}";
        }
        /// <summary>
        /// This is the only path that appends to the list, so newOpIndex always equals the number
        /// of instructions this instance has added.
        /// </summary>
        void AddOp(List<CodeInstruction> list, OpCode opCode, object operand)
        {
            list.Add(new CodeInstruction(opCode, operand));
            newOpIndex++;
        }

        /// <summary>
        /// Adds the instruction without any lookup, so the operand is used exactly as passed.
        /// </summary>
        protected void TryAddOp_Basic(List<CodeInstruction> list, OpCode opCode, object operand = null)
        {
            AddOp(list, opCode, operand);
        }

        /// <summary>
        /// Looks up op_Implicit on classType that takes a single classType argument.
        /// </summary>
        protected void TryAddOp_Implicit(List<CodeInstruction> list, OpCode opCode, Type classType)
        {
            TryAddOp_Method(list, opCode, classType, "op_Implicit", new Type[] { classType });
        }

        protected void TryAddOp_Method(List<CodeInstruction> list, OpCode opCode, Type classType,
            string methodName, Type[] @params = null, Type[] generics = null)
        {
            object method = null;
            try
            {
                // Any exception from the lookup or from the null check below is caught and
                // replaced with one naming the patch, the instruction number and the member, so a
                // missing method always aborts the transpiler.
                method = AccessTools.Method(classType, methodName, @params, generics);
                if (method == null)
                    throw new NullReferenceException("Method operand cannot be null");
                AddOp(list, opCode, method);
            }
            catch
            {
                throw new Exception(OpToString(opCode, classType, methodName) + $": Method {methodName} could not be found in classType");
            }
        }

        protected void TryAddOp_Field(List<CodeInstruction> list, OpCode opCode,
            Type classType, string fieldName)
        {
            object field = null;
            try
            {
                // Same pattern as TryAddOp_Method: a missing field becomes an exception naming the
                // field and the instruction number.
                field = AccessTools.Field(classType, fieldName);
                if (field == null)
                    throw new NullReferenceException("Field operand cannot be null");
                AddOp(list, opCode, field);
            }
            catch
            {
                throw new Exception(OpToString(opCode, classType, fieldName) + $": Field {fieldName} could not be found in classType");
            }
        }

        protected void TryAddOp_NewObj(List<CodeInstruction> list, Type classType, Type[] @params)
        {
            object constructor = null;
            try
            {
                // Emits Newobj with the constructor of classType that matches the given parameter
                // types; the failure message lists those types via ParamsToString.
                constructor = AccessTools.Constructor(classType, @params);
                if (constructor == null)
                    throw new NullReferenceException("Field operand cannot be null");
                AddOp(list, OpCodes.Newobj, constructor);
            }
            catch
            {
                throw new Exception(OpToString(OpCodes.Newobj, 
                    classType, ParamsToString(@params)) + ": Constrcutor could not be found in classType");
            }
        }

    }
}
