using CSharpUtils.ErrorHandler;
using Microsoft.Win32;

namespace CSharpUtils.RegUtils
{
    /// <summary>
    /// Four registry root selectors, valued 0 to 3 in declared order.
    /// </summary>
    public enum HKMODE : int { HKLM, HKCU, HKCR, HKU};
}
