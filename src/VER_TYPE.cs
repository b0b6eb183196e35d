/*
 * Declares six named constants whose implicit values run from zero upward in declaration order.
 */
using System.Windows.Forms;

namespace TellaDex
{
    public enum VER_TYPE
    {
        VER_TBIT,
        VER_WXYD,
        VER_YLT,
        VER_WXJG,
        VER_NC,
        VER_YD,
    }
}
