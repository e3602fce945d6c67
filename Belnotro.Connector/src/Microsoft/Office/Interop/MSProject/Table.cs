/*
 * Declares a COM interface for a table, with a read-write name and access to its field collection.
 */
namespace Microsoft.Office.Interop.MSProject;

using System.CodeDom.Compiler;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Wrapper for Table
/// </summary>
[ComImport]
[Guid("54EFF41A-4603-4771-80EE-F313BF9FAEC2")]
[DefaultMember("Name")]
public interface Table
{
	[SpecialName]
	void _VtblGap1_1();

	[DispId(0)]
	string Name
	{
		[DispId(0)]
		[return: MarshalAs(UnmanagedType.BStr)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		get;
		[DispId(0)]
		[param: In]
		[param: MarshalAs(UnmanagedType.BStr)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		set;
	}

	/// <summary>
	/// Reserves fifteen vtable slots between Name and TableFields; changing the count makes
	/// TableFields call a different native method.
	/// </summary>
	[SpecialName]
	void _VtblGap2_15();

	[DispId(9)]
	TableFields TableFields
	{
		[DispId(9)]
		[return: MarshalAs(UnmanagedType.Interface)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		get;
	}
}
