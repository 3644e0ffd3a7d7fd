// Stands in for the host compiler's utility library (PELTELOR.ElreVia.Utilities): the bit helpers,
// the list type and the 64-bit union that the back end uses.
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PELTELOR.ElreVia.Utilities
{
    public static class BitHelper
    {
        /// <summary>Writes the low nLen bits of uiValue into ui at bit nPos.</summary>
        public static void SetBits(ref uint ui, int nPos, int nLen, uint uiValue)
        {
            uint uiMask = (nLen >= 32 ? uint.MaxValue : ((1u << nLen) - 1)) << nPos;
            ui = (ui & ~uiMask) | ((uiValue << nPos) & uiMask);
        }

        public static void SetBit(ref uint ui, int nPos, bool bSet)
        {
            SetBits(ref ui, nPos, 1, bSet ? 1u : 0u);
        }

        public static int GetBit(uint ui, int nPos)
        {
            return (int)((ui >> nPos) & 1u);
        }

        public static uint GetBits(uint ui, int nPos, int nLen)
        {
            return (ui >> nPos) & (nLen >= 32 ? uint.MaxValue : ((1u << nLen) - 1));
        }

        public static bool FitsInSigned(int nValue, int nBits)
        {
            long lLimit = 1L << (nBits - 1);
            return nValue >= -lLimit && nValue < lLimit;
        }

        public static bool FitsInUnsigned(uint uiValue, int nBits)
        {
            return nBits >= 32 || uiValue < (1u << nBits);
        }

        /// <summary>Rounds uiValue up to the next multiple of byAlignment.</summary>
        public static uint Align(uint uiValue, byte byAlignment)
        {
            if (byAlignment <= 1)
                return uiValue;
            return (uiValue + byAlignment - 1) / byAlignment * byAlignment;
        }
    }

    public class LList<T> : List<T>
    {
    }

    /// <summary>A 64-bit value and its two 32-bit halves, m_uint0 the low one.</summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct Int64Union
    {
        [FieldOffset(0)] public long m_long;
        [FieldOffset(0)] public uint m_uint0;
        [FieldOffset(4)] public uint m_uint1;

        public static Int64Union Empty()
        {
            return new Int64Union();
        }
    }
}
