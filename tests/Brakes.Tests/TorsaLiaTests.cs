/*
 * Checks the Op extension helpers. Op4Type turns a base opcode and a ValueType into a typed
 * opcode, and IsConstOp, IsArgOp and IsArg2Op sort opcodes by the operands they carry. For every
 * op checked here, IsArgOp and IsArg2Op never both hold.
 */
using TorsaLia;
using Xunit;

namespace Brakes.Tests
{
	// The VM's opcode helpers.
	public class TorsaLiaTests
	{
		[Fact]
		public void OpHelperPicksTypedOpsAndSortsOpsByTheirArguments()
		{
			Assert.Equal(Op.CONST_NIL, Op.CONST_NIL.Op4Type(ValueType.NIL));
			Assert.Equal(Op.CONST_I32, Op.CONST_NIL.Op4Type(ValueType.I32));
			Assert.Equal((Op)46, Op.L_NIL.Op4Type(ValueType.I32));

			Assert.True(Op.CONST_NIL.IsConstOp());
			Assert.True(Op.CONST_NIL.Op4Type(ValueType.BOOL).IsConstOp());
			Assert.True(Op.CONST_I32.IsConstOp());
			Assert.False(((Op)33).IsConstOp());
			Assert.False(((Op)37).IsConstOp());

			Assert.True(Op.L_NIL.IsArgOp());
			Assert.True(Op.L_NIL.Op4Type(ValueType.I32).IsArgOp());
			Assert.True(Op.L_COPY.IsArgOp());
			// Each of these ops must report one argument but not two. The op's name is passed as
			// the assertion message, so a failure names the op that broke the rule.
			foreach (var op in new[] { Op.I_U8, Op.IF, Op.ELSE, Op.CONTINUE, Op.CALL, Op.O_NEW, Op.A_NEW })
			{
				Assert.True(op.IsArgOp(), op.ToString());
				Assert.False(op.IsArg2Op(), op.ToString());
			}
			Assert.False(Op.CONST_I32.IsArgOp());
			Assert.False(((Op)43).IsArgOp());

			Assert.True(Op.LONG_IF.IsArg2Op());
			Assert.True(Op.LONG_JUMP.IsArg2Op());
			Assert.False(Op.LONG_IF.IsArgOp());
			Assert.False(Op.IF.IsArg2Op());
		}
	}
}
