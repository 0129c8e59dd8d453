/*
 * Carries an RGBA color across COM as four 16-bit channels, laid out in declaration order with
 * 2-byte packing, so the struct is 8 bytes in all.
 */
using System;
using System.Runtime.InteropServices;

namespace Renga
{
    [StructLayout(LayoutKind.Sequential, Pack=2), Guid("27DD5096-D0CB-47CA-AFFC-C564478BBF53"), TypeIdentifier("0ec5d324-8b9f-4d30-84ed-ab711618d1c1", "Renga.Color")]
    public struct Color
    {
        public ushort Red;
        public ushort Green;
        public ushort Blue;
        public ushort Alpha;
    }
}
