/*
 * Extension helpers that derive typed opcodes and sort opcodes by the operands they take.
 */
using System;

namespace TorsaLia
{
    public static class OpHelper
    {
        public static Op Op4Type(this Op baseOp, ValueType type)
        {
            // Typed variants follow the base op one after another: ValueType value 1 yields
            // baseOp, value 2 the next opcode.
            return (Op) ((byte)baseOp + ((int)type - 1));
        }
    
        // 34-36
        public static bool IsConstOp(this Op op)
        {
            return op >= Op.CONST_NIL && op <= Op.CONST_I32;
        }
        
        // 44-57, IF, ELSE, I_U8, CONTINUE
        public static bool IsArgOp(this Op op)
        {
            // Covers the L_NIL through L_COPY range plus the control and allocation ops listed.
            return (op >= Op.L_NIL && op <= Op.L_COPY) ||
                    op == Op.I_U8  || op == Op.IF     || op == Op.ELSE || op == Op.CONTINUE ||
                    op == Op.CALL  || op == Op.O_NEW  || op == Op.A_NEW;
        }
        
        public static bool IsArg2Op(this Op op)
        {
            return op == Op.LONG_IF || op == Op.LONG_JUMP;
        }
    }
}
