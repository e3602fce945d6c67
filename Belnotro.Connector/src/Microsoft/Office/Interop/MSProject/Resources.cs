/*
 * Declares a COM interface over a resource collection, letting managed code count resources, fetch
 * one by integer or variant index, add one, and iterate with foreach. Calls bind by vtable
 * position, so member order must stay fixed.
 */
namespace Microsoft.Office.Interop.MSProject;

using System.CodeDom.Compiler;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Wrapper for Resources
/// </summary>
[ComImport]
[Guid("000C0C42-0000-0000-C000-000000000046")]
public interface Resources : IEnumerable
{
	/// <summary>
	/// Reserves two vtable slots ahead of Count; removing it shifts every later call to a different
	/// native method.
	/// </summary>
	[SpecialName]
	void _VtblGap1_2();

	[DispId(65525)]
	int Count
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(65525)]
		get;
	}

	[DispId(65521)]
	[IndexerName("UniqueID")]
	Resource this[[In] int Index]
	{
		[DispId(65521)]
		[return: MarshalAs(UnmanagedType.Interface)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		get;
	}

	[return: MarshalAs(UnmanagedType.Interface)]
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(65526)]
	Resource Add([In][Optional][MarshalAs(UnmanagedType.Struct)] object Name, [In][Optional][MarshalAs(UnmanagedType.Struct)] object Before);

	[DispId(0)]
	[return: MarshalAs(UnmanagedType.Interface)]
	[MethodImpl(MethodImplOptions.InternalCall)]
	[SpecialName]
	Resource get_Item([In][MarshalAs(UnmanagedType.Struct)] object Index);

	/// <summary>
	/// Uses the standard enumerator dispatch ID; the marshaler wraps the native IEnumVARIANT as an
	/// IEnumerator so foreach works.
	/// </summary>
	[DispId(-4)]
	[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
	[MethodImpl(MethodImplOptions.InternalCall)]
	new IEnumerator GetEnumerator();
}
