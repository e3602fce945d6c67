// Stands in for MS Project's interop types (Microsoft.Office.Interop.MSProject): Views, Pane, List, Tables,
// Filters, Filter and Group, with only the members the connector calls. GUIDs are this stand-in's own; no COM
// layout is claimed.
namespace Microsoft.Office.Interop.MSProject;

using System.Runtime.InteropServices;

/// <summary>Base of ViewsSingle and ViewsCombination: a view by name.</summary>
[ComImport]
[Guid("359DFCB0-2501-44DD-9EE8-3ABCB431616D")]
public interface Views
{
	View this[object Index] { get; }
}

/// <summary>A window pane: the view shown in it and its caption.</summary>
[ComImport]
[Guid("5E5867BE-F851-4F55-A6E2-6300C67FD45C")]
public interface Pane
{
	View View { get; }

	string Caption { get; }
}

/// <summary>A list of names (views, tables, filters, groups), indexed from 1.</summary>
[ComImport]
[Guid("97F52DD3-42C8-4656-9356-951995A20527")]
public interface List
{
	int Count { get; }

	object this[int Index] { get; }
}

/// <summary>Tables by name.</summary>
[ComImport]
[Guid("79769149-98E8-4F99-B1D2-1741B9231384")]
public interface Tables
{
	Table this[object Index] { get; }
}

/// <summary>Filters by name.</summary>
[ComImport]
[Guid("37807F02-4147-4831-BF25-711AF3DEAEBF")]
public interface Filters
{
	Filter this[object Index] { get; }
}

[ComImport]
[Guid("9D9E5466-1F05-422D-8219-FEFC70711F1D")]
public interface Filter
{
	string Name { get; }
}

[ComImport]
[Guid("94074180-300C-4BF5-91FB-551715952073")]
public interface Group
{
	string Name { get; }
}

/// <summary>Passed to the baseline events; the connector reads nothing from it.</summary>
[ComImport]
[Guid("B0364394-48A3-43CF-BA49-F362E9C59B42")]
public interface EventInfo
{
}
