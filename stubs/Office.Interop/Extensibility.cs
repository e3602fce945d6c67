// Stands in for Office's add-in interface IDTExtensibility2 and its enums (namespace Extensibility), with the
// members an add-in's entry class implements. The GUID is this stand-in's own; no COM layout is claimed.
namespace Extensibility;

using System;
using System.Runtime.InteropServices;

/// <summary>How the add-in was connected.</summary>
public enum ext_ConnectMode
{
	ext_cm_AfterStartup = 0,
	ext_cm_Startup = 1,
	ext_cm_External = 2,
	ext_cm_CommandLine = 3,
}

/// <summary>Why the add-in is being disconnected.</summary>
public enum ext_DisconnectMode
{
	ext_dm_HostShutdown = 0,
	ext_dm_UserClosed = 1,
}

/// <summary>
/// The host calls these on the add-in's entry object: OnConnection with its application object first, then
/// OnStartupComplete; OnBeginShutdown and OnDisconnection when it closes.
/// </summary>
[ComImport]
[Guid("7BE1BD80-6196-4586-A01B-732580B49B6F")]
public interface IDTExtensibility2
{
	void OnConnection([MarshalAs(UnmanagedType.IDispatch)] object Application, ext_ConnectMode ConnectMode, [MarshalAs(UnmanagedType.IDispatch)] object AddInInst, ref Array custom);

	void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom);

	void OnAddInsUpdate(ref Array custom);

	void OnStartupComplete(ref Array custom);

	void OnBeginShutdown(ref Array custom);
}
