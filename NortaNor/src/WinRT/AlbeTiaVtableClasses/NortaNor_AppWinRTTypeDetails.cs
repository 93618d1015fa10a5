/*
 * Lists the COM interfaces that a managed object exposes to WinRT callers: one
 * INotifyPropertyChanged entry, pairing its IID with the ABI vtable that routes calls into the
 * projection.
 */
using System;
using System.Runtime.InteropServices;
using WinRT;

namespace WinRT.AlbeTiaVtableClasses
{
    /// <summary>
    /// Type details for NortaNor_AppWinRTTypeDetails.
    /// </summary>
    internal sealed class NortaNor_AppWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {

        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            // Each call builds a new array, so a caller that keeps or changes it does not affect
            // later results.
            global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] entries = [
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry { IID = ABI.System.ComponentModel.INotifyPropertyChangedMethods.IID, Vtable = ABI.System.ComponentModel.INotifyPropertyChangedMethods.AbiToProjectionVftablePtr },
            ];
            return entries;
        }
    }
}
