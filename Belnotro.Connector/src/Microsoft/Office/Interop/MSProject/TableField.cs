/*
 * Declares a COM interface for one table field, letting callers read or set its field identifier
 * and its title.
 */
namespace Microsoft.Office.Interop.MSProject;

using System.CodeDom.Compiler;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Wrapper for TableField
/// </summary>
[ComImport]
[Guid("747D4BA8-FB3B-4C2C-B615-02CB6EBF0AE7")]
[DefaultMember("Title")]
public interface TableField
{
	[SpecialName]
	void _VtblGap1_4();

	[DispId(2)]
	PjField Field
	{
		[DispId(2)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		get;
		[DispId(2)]
		[param: In]
		[MethodImpl(MethodImplOptions.InternalCall)]
		set;
	}

	/// <summary>
	/// Reserves four vtable slots between Field and Title so Title binds to its own native slot.
	/// </summary>
	[SpecialName]
	void _VtblGap2_4();

	[DispId(0)]
	string Title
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
}
