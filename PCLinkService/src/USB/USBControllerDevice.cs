/*
 * Holds an Antecedent and Dependent string pair in declared, sequential field order.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;

namespace PCLinkService.USB
{
    [StructLayout(LayoutKind.Sequential)]
    public struct USBControllerDevice
    {
        public String      Antecedent;
        public String      Dependent;
    }
}
