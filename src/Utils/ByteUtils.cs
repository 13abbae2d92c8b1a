using System;
using System.Collections.Generic;
using System.Linq;

namespace IXSALIA.Utils
{
    /// <summary>
    /// Helpers for showing bytes.
    /// </summary>
    public static class ByteUtils
    {
        /// <summary>
        /// Returns the bytes as hex text, two upper case digits a byte.
        /// </summary>
        public static string ToHexString(IEnumerable<byte> bytes)
        {
            return Convert.ToHexString(bytes.ToArray());
        }
    }
}
