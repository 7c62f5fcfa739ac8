/*
 * The Windows calls and constants that MainWindow.cs uses for the taskbar icon and for the checks
 * of the protected install folder. The access masks name the rights that would let another
 * principal change a protected file or folder (ModifyObject), swap a child folder of a parent
 * folder (ReplaceChild), or swap a folder at the volume root (ReplaceVolumeChild), where ordinary
 * users may still create new folders.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace CalroTor.Windows;

sealed partial class MainWindow
{
	const int SetIconMessage = 0x0080, IconBig = 1;
	/// <summary>The file at the install root that holds the installation id and nothing else.</summary>
	const string InstallMarkerName = "installation.id";
	const int Delete = 0x10000, WriteDac = 0x40000, WriteOwner = 0x80000, GenericAll = 0x10000000, GenericWrite = 0x40000000,
		AddFile = 0x2, AddSubdirectory = 0x4, WriteExtendedAttributes = 0x10, DeleteChild = 0x40, WriteAttributes = 0x100;
	const int ReplaceVolumeChild = DeleteChild | WriteDac | WriteOwner | GenericAll;
	const int ReplaceChild = ReplaceVolumeChild | Delete | GenericWrite;
	const int ModifyObject = ReplaceChild | AddFile | AddSubdirectory | WriteExtendedAttributes | WriteAttributes;

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	static extern nint SendMessageW(nint window, int message, nint wParam, nint lParam);

	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	static extern bool GetVolumeNameForVolumeMountPointW(string mountPoint, StringBuilder volumeName, int length);
}
