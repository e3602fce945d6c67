// Stands in for Office's ribbon interfaces (namespace Microsoft.Office.Core): IRibbonExtensibility,
// IRibbonControl and IRibbonUI, with the members an add-in's entry class uses. GUIDs are this stand-in's own;
// no COM layout is claimed.
namespace Microsoft.Office.Core;

using System.Runtime.InteropServices;

/// <summary>Implemented by the add-in: the host asks it for its ribbon XML.</summary>
[ComImport]
[Guid("A5605A34-E051-4219-B3FA-C45BA3BBDF66")]
public interface IRibbonExtensibility
{
	string GetCustomUI(string RibbonID);
}

/// <summary>The control a ribbon callback is called for.</summary>
[ComImport]
[Guid("E6445E66-BD8A-45A7-95F5-4918E184B439")]
public interface IRibbonControl
{
	string Id { get; }

	string Tag { get; }
}

/// <summary>Given to the add-in's onLoad callback; asks the host to re-query controls' callbacks.</summary>
[ComImport]
[Guid("019DD97C-4273-4A78-B734-A64487187647")]
public interface IRibbonUI
{
	void Invalidate();

	void InvalidateControl(string ControlID);
}
