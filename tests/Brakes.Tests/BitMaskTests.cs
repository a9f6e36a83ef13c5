/*
 * Tests the set, clear and read rules of BitMask, including bits far above any touched so far and
 * bits that were never set.
 */
using Xunit;

namespace Brakes.Tests
{
	// BitMask: a mask of any length that grows as higher bits are touched.
	public class BitMaskTests
	{
		[Fact]
		public void BitsSetAndClearedKeepTheirStateAcrossGrowth()
		{
			var mask = new BitMask();
			mask.Set(3, true);
			mask.Set(9, true);
			// Bit 100 makes the mask grow well past the lower bits; bits 3 and 9 set before must
			// keep their state.
			mask.Set(100, true);
			mask.Set(9, false);

			Assert.True(mask.Has(3));
			Assert.False(mask.Has(9));
			Assert.True(mask.Has(100));
			Assert.False(mask.Has(99));
			Assert.False(mask.Has(101));
		}

		[Fact]
		public void UntouchedBitsAreOffEvenBeyondTheEnd()
		{
			var empty = new BitMask();
			Assert.False(empty.Has(0));
			Assert.False(empty.Has(70));

			var mask = new BitMask();
			mask.Set(7, true);
			// Clearing a bit beyond the current end must not turn it on, and bits past it still
			// read as off.
			mask.Set(200, false);
			Assert.True(mask.Has(7));
			Assert.False(mask.Has(200));
			Assert.False(mask.Has(500));
		}
	}
}
