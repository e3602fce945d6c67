/*
 * Declares a COM collection of table fields whose only declared member is the enumerator, so
 * callers reach fields through foreach rather than by index or count.
 */
namespace Microsoft.Office.Interop.MSProject;

using System.CodeDom.Compiler;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Wrapper for TableFields
/// </summary>
[ComImport]
[Guid("BF6D2103-92D3-4162-9816-A3D811BCF8CA")]
[DefaultMember("Item")]
public interface TableFields : IEnumerable
{
	[DispId(-4)]
	[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
	[MethodImpl(MethodImplOptions.InternalCall)]
	new IEnumerator GetEnumerator();
}
