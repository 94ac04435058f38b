using System.Collections;
using System.Collections.Generic;
using TELTANEX.VALRIBEX.Utils;

namespace TELTANEX.VALRIBEX.Storage
{
	// A custom sorter for address 401a, (401 is class and a is element number).
    public class AddressSorter : IComparer
    {
        #region IComparer Members

        /// <summary>
        /// Requires Presets.DevicePreset to be assigned. A non-string argument reaches the parser
        /// as null through the "as" cast.
        /// </summary>
        int IComparer.Compare(object x, object y)
        {
            ushort addr1 = 0, addr2 = 0;

            Presets.DevicePreset.GetNodeAddressFromString(x as string, out addr1);
            Presets.DevicePreset.GetNodeAddressFromString(y as string, out addr2);

            // The ushort operands promote to int, so the subtraction cannot overflow and its sign
            // gives the order. For example, 5 - 401 = -396.
            return addr1 - addr2;
        }

        #endregion

    }
}
