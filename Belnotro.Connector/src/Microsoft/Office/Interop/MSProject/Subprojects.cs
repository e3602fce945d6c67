/*
 * Declares a COM collection interface for subprojects that exposes only Count, placed after four
 * reserved vtable slots so it binds to the right native method.
 */
namespace Microsoft.Office.Interop.MSProject;

using System.CodeDom.Compiler;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// Wrapper for Subprojects
/// </summary>
[ComImport]
[Guid("00020B1B-0000-0000-C000-000000000046")]
[DefaultMember("Item")]
public interface Subprojects : IEnumerable
{
	[SpecialName]
	void _VtblGap1_4();

	[DispId(65525)]
	int Count
	{
		[DispId(65525)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		get;
	}
}
