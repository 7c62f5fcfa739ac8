/*
 * Declares two IUnknown-based COM interfaces whose Guid attributes fix their interface IDs;
 * PreserveSig makes every method return its HRESULT as an int, and the three callbacks each
 * receive a raw pointer argument.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CalroTor.Windows.Platform;

[ComVisible(true)]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("19108294-0441-4AFF-8013-FA0A730B0BEA")]
public interface IUserNotificationCallback
{
    [PreserveSig]
    int OnBalloonUserClick(IntPtr point);

    [PreserveSig]
    int OnLeftClick(IntPtr point);

    [PreserveSig]
    int OnContextMenu(IntPtr point);
}

[ComVisible(true)]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("7307055C-B24A-486B-9F25-163E597A28A9")]
public interface IQueryContinue
{
    [PreserveSig]
    int QueryContinue();
}
