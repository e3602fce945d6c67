/*
 * Declares a COM collection interface over split parts that offers only a count and foreach
 * enumeration.
 */
namespace Microsoft.Office.Interop.MSProject;

using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Wrapper for SplitParts
/// </summary>
[ComImport]
[Guid("000C0C47-0000-0000-C000-000000000046")]
[DefaultMember("Item")]
public interface SplitParts : IEnumerable
{
	[DispId(65525)]
	int Count
	{
		[DispId(65525)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		get;
	}

	/// <summary>
	/// Reserves one vtable slot between Count and the enumerator so GetEnumerator binds to its own
	/// native slot; here Count comes before the gap, unlike in the other collections.
	/// </summary>
	[SpecialName]
	void _VtblGap1_1();

	[DispId(-4)]
	[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
	[MethodImpl(MethodImplOptions.InternalCall)]
	new IEnumerator GetEnumerator();
}
