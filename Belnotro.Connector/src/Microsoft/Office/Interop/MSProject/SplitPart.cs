/*
 * Declares a COM interface for a split part, exposing read-write start and finish values and a
 * read-only index.
 */
namespace Microsoft.Office.Interop.MSProject;

using System;
using System.CodeDom.Compiler;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Wrapper for SplitPart
/// </summary>
[ComImport]
[Guid("000C0C48-0000-0000-C000-000000000046")]
[DefaultMember("Index")]
public interface SplitPart
{
	/// <summary>
	/// Start and Finish travel as VARIANTs, so callers get and pass untyped objects and must cast
	/// results themselves.
	/// </summary>
	[DispId(1)]
	object Start { [DispId(1)][return: MarshalAs(UnmanagedType.Struct)] [MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(1)][param: In][param: MarshalAs(UnmanagedType.Struct)] [MethodImpl(MethodImplOptions.InternalCall)] set; }

	[DispId(2)]
	object Finish { [DispId(2)][return: MarshalAs(UnmanagedType.Struct)] [MethodImpl(MethodImplOptions.InternalCall)] get; [DispId(2)][param: In][param: MarshalAs(UnmanagedType.Struct)] [MethodImpl(MethodImplOptions.InternalCall)] set; }

	/// <summary>
	/// Dispatch ID 0 makes Index the default value, matching the DefaultMember attribute.
	/// </summary>
	[DispId(0)]
	int Index { [DispId(0)][MethodImpl(MethodImplOptions.InternalCall)] get; }
}
