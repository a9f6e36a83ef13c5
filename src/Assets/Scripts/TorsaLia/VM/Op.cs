namespace TorsaLia
{
    // The types a value can have; numbered from 1 so that Op4Type(op, type) adds (type - 1)
    // to a typed op of the first type (CONST_NIL + (I32 - 1) == CONST_I32).
    public enum ValueType : byte
    {
        NIL = 1,
        BOOL,
        I32,
    }

    // The VM's instructions; the typed groups run one op per ValueType, in ValueType's order.
    public enum Op : byte
    {
        // 34-36: push a constant of each type
        CONST_NIL = 34,
        CONST_BOOL,
        CONST_I32,

        // 44-57: local slot ops, followed by a slot argument
        L_NIL = 44,
        L_COPY = 57,

        // followed by one byte argument
        I_U8,
        IF,
        ELSE,
        CONTINUE,
        CALL,
        O_NEW,
        A_NEW,

        // followed by a two byte argument
        LONG_IF,
        LONG_JUMP,
    }
}
