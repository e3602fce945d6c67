/*
 * Declares a dispatch-based COM interface whose one declared member returns the Tasks collection
 * of a selection, placed after a two-slot gap that keeps its vtable offset.
 */
namespace Microsoft.Office.Interop.MSProject;

using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.MSProject;

/// <summary>
/// Wrapper for Selection
/// </summary>
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
[ComImport]
[Guid("00020B18-0000-0000-C000-000000000046")]
public interface Selection
{
	[SpecialName]
	void _VtblGap1_2();

	[DispId(1)]
	Tasks Tasks { [DispId(1)][return: MarshalAs(UnmanagedType.Interface)] [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)] get; }
}
