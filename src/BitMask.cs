/*
 * Keeps one flag per index in a byte array that grows whenever Has or Set is called with an index
 * past its end. Because it is a struct, a copy made before the first call keeps a null array of
 * its own.
 */
using UnityEngine;
using System;

public struct BitMask
{
    /* The code to manage arbitrary length bit masks  */

    byte[] mask;

    public bool Has(int index)
    {
        ExpandIfNeeded(index);
        // Byte index/8 holds the flag and index & 7 picks the bit from the low end; for example,
        // index 10 reads bit 2 of byte 1.
        return (mask[index / 8] >> (index & 7) & 1) != 0;
    }

    public void Set(int index, bool on)
    {
        ExpandIfNeeded(index);
        if (on)
            mask[index / 8] |= (byte)(1 << (index & 7));
        else
            mask[index / 8] &= (byte)~(1 << (index & 7));        
    }

    void ExpandIfNeeded(int index)
    {
        if (mask == null)
            mask = new byte[index / 8 + 1];
        else if ((mask.Length - 1) * 8 < index)
        {
            var t = new byte[index / 8 + 1];
            Array.Copy(mask, t, mask.Length);
            mask = t;
        }
    }
}
