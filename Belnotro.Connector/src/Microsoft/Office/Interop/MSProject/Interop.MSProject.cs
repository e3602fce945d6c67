/*
 * Declares the managed view of part of a project-scheduling application's COM object model: task
 * and dependency collections, views, windows, and the application's event source. Calls go
 * straight to the COM object. They are bound by vtable slot, or by DispId on IDispatch interfaces,
 * so member order, gap placeholders and DispIds together form the contract. The event side pairs a
 * source interface, which the application calls on a sink, with an event interface whose events
 * let C# code attach the delegates declared here. Collections expose DispId -4 so that foreach
 * works through the enumerator marshaler.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
namespace Microsoft.Office.Interop.MSProject
{
	/// <summary>
	/// The GUID names the COM interface, so application objects cast to it. Members are
	/// bound by vtable slot, so their order must match the COM layout exactly.
	/// </summary>
	[CompilerGenerated]
	[Guid("000C0C40-0000-0000-C000-000000000046")]
	[ComImport]
	public interface Tasks : System.Collections.IEnumerable
	{
		/// <summary>
		/// The runtime treats a SpecialName method whose name begins with _VtblGap as reserved
		/// slots, not a callable member. The number after the last underscore is how many slots it
		/// skips, so two slots come before Count. Removing or resizing it shifts every later member
		/// onto the wrong native function.
		/// </summary>
		[SpecialName]
		void _VtblGap1_2();

		/// <summary>
		/// With no InterfaceType attribute the interface is dual, so early-bound calls reach this
		/// getter by its slot position after the gap.
		/// </summary>
		[DispId(65525)]
		int Count
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(65525)]
			get;
		}

		/// <summary>
		/// IndexerName renames the accessor to get_UniqueID, so tasks[5] in C# calls this
		/// int-indexed member, not get_Item. Code that wants the Item lookup must call get_Item(5)
		/// explicitly.
		/// </summary>
		[DispId(65521)]
		[IndexerName("UniqueID")]
		Task this[[In] int Index]
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(65521)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}

		/// <summary>
		/// Both arguments travel as VARIANTs. When a C# caller omits one, Type.Missing is passed
		/// and the application applies its own default. For example, Add("Design") supplies only
		/// Name.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(65526)]
		[return: MarshalAs(UnmanagedType.Interface)]
		Task Add([In][Optional][MarshalAs(UnmanagedType.Struct)] object Name, [In][Optional][MarshalAs(UnmanagedType.Struct)] object Before);

		/// <summary>
		/// DispId 0 marks the default value member. Index is marshalled as a VARIANT, so any key
		/// type the application accepts can be passed.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[SpecialName]
		[DispId(0)]
		[return: MarshalAs(UnmanagedType.Interface)]
		Task get_Item([In][MarshalAs(UnmanagedType.Struct)] object Index);

		/// <summary>
		/// DispId -4 requests the IEnumVARIANT enumerator, and the custom marshaler wraps it as
		/// IEnumerator. Each element then arrives as object and must be cast to Task.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(-4)]
		[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		System.Collections.IEnumerator GetEnumerator();
	}

	/// <summary>
	/// Here GetEnumerator occupies the first slot and the gap comes after it, unlike Tasks, so each
	/// interface's order must be kept exactly as declared.
	/// </summary>
	[CompilerGenerated]
	[Guid("A7C6ACB1-58C6-11D2-AE5A-00C04FB6F701")]
	[DefaultMember("Item")]
	[ComImport]
	public interface TaskDependencies : System.Collections.IEnumerable
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(-4)]
		[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		System.Collections.IEnumerator GetEnumerator();

		/// <summary>
		/// Skips two slots between the enumerator and Add.
		/// </summary>
		[SpecialName]
		void _VtblGap1_2();

		/// <summary>
		/// If Type is omitted, DefaultParameterValue supplies pjFinishToStart; if Lag is omitted,
		/// Type.Missing is passed. So deps.Add(pred) asks for a finish-to-start link with the
		/// application's own lag default.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(65526)]
		[return: MarshalAs(UnmanagedType.Interface)]
		TaskDependency Add([In][MarshalAs(UnmanagedType.Interface)] Task From, [In][Optional][DefaultParameterValue(PjTaskLinkType.pjFinishToStart)] PjTaskLinkType Type, [In][Optional][MarshalAs(UnmanagedType.Struct)] object Lag);
	}

	/// <summary>
	/// Members follow DispIds 1 to 5, then a five-slot gap, then LagType at DispId 7; keeping that
	/// sequence keeps each accessor on its native slot.
	/// </summary>
	[CompilerGenerated]
	[Guid("A7C6ACB0-58C6-11D2-AE5A-00C04FB6F701")]
	[ComImport]
	public interface TaskDependency
	{
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1)]
		void Delete();

		[DispId(2)]
		Task From
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(2)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}

		[DispId(3)]
		Task To
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(3)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}

		/// <summary>
		/// Type has a setter, so the link type of an existing dependency can be changed in place.
		/// </summary>
		[DispId(4)]
		PjTaskLinkType Type
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(4)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(4)]
			[param: In]
			set;
		}

		/// <summary>
		/// Lag is a VARIANT in both directions, so a read returns a boxed value whose runtime type
		/// the caller must check before converting.
		/// </summary>
		[DispId(5)]
		object Lag
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(5)]
			[return: MarshalAs(UnmanagedType.Struct)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(5)]
			[param: In]
			[param: MarshalAs(UnmanagedType.Struct)]
			set;
		}

		/// <summary>
		/// Five slots lie between the Lag setter and LagType.
		/// </summary>
		[SpecialName]
		void _VtblGap1_5();

		[DispId(7)]
		PjFormatUnit LagType
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(7)]
			get;
		}
	}

	/// <summary>
	/// One gap slot comes before Name. DefaultMember("Name") makes Name the member late-bound
	/// callers get when they name none.
	/// </summary>
	[CompilerGenerated]
	[Guid("103EF3DC-9FCE-4611-8C8B-F306C8881CA5")]
	[DefaultMember("Name")]
	[ComImport]
	public interface View
	{
		[SpecialName]
		void _VtblGap1_1();

		[DispId(0)]
		string Name
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(0)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(0)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			set;
		}
	}

	/// <summary>
	/// Because the interface is IDispatch-only, every call is dispatched by DispId through Invoke,
	/// not by slot order. Caption at DispId 0 is the default value.
	/// </summary>
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[CompilerGenerated]
	[Guid("00020B02-0000-0000-C000-000000000046")]
	[DefaultMember("Caption")]
	[ComImport]
	public interface Window
	{
		/// <summary>
		/// Without MarshalAs, a string on a COM interface marshals as a BSTR by default, matching
		/// the explicit BStr used elsewhere in this file.
		/// </summary>
		[DispId(0)]
		string Caption
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(0)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(0)]
			set;
		}

		/// <summary>
		/// The upper pane; ProjectSummaryHandler reads its view's name and caption late-bound.
		/// </summary>
		Pane TopPane { get; }
	}

	/// <summary>
	/// Handler delegates: their parameter lists must equal the sink method's.
	/// </summary>
	[CompilerGenerated]
	public delegate void _EProjectApp2_ProjectAssignmentNewEventHandler([MarshalAs(UnmanagedType.Interface)] Project pj, int ID);
	/// <summary>
	/// Cancel is passed by reference, so the value the handler leaves in it goes back to the
	/// application when the handler returns.
	/// </summary>
	[CompilerGenerated]
	public delegate void _EProjectApp2_ProjectBeforeAssignmentChangeEventHandler([MarshalAs(UnmanagedType.Interface)] Assignment asg, PjAssignmentField Field, [MarshalAs(UnmanagedType.Struct)] object NewVal, ref bool Cancel);

	/// <summary>
	/// The application calls these methods on a sink by DispId, since the interface is IDispatch.
	/// Their parameter lists fix what each event delegate must accept.
	/// </summary>
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[CompilerGenerated]
	[Guid("5066D7C4-1ED7-48C4-ACE7-299E109D368C")]
	[ComImport]
	public interface _EProjectApp2
	{
		[SpecialName]
		void _VtblGap1_1();

		/// <summary>
		/// Because Cancel is a ref parameter, a sink can write to it and the application reads the
		/// result after the call returns.
		/// </summary>
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(6)]
		void ProjectBeforeTaskDelete([MarshalAs(UnmanagedType.Interface)] Task tsk, ref bool Cancel);

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(7)]
		void ProjectBeforeResourceDelete([MarshalAs(UnmanagedType.Interface)] Resource res, ref bool Cancel);

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(8)]
		void ProjectBeforeAssignmentDelete([MarshalAs(UnmanagedType.Interface)] Assignment asg, ref bool Cancel);

		/// <summary>
		/// NewVal arrives as a VARIANT, so its runtime type varies with Field; a handler must check
		/// the type before casting it.
		/// </summary>
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(9)]
		void ProjectBeforeTaskChange([MarshalAs(UnmanagedType.Interface)] Task tsk, PjField Field, [MarshalAs(UnmanagedType.Struct)] object NewVal, ref bool Cancel);

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(10)]
		void ProjectBeforeResourceChange([MarshalAs(UnmanagedType.Interface)] Resource res, PjField Field, [MarshalAs(UnmanagedType.Struct)] object NewVal, ref bool Cancel);

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(11)]
		void ProjectBeforeAssignmentChange([MarshalAs(UnmanagedType.Interface)] Assignment asg, PjAssignmentField Field, [MarshalAs(UnmanagedType.Struct)] object NewVal, ref bool Cancel);

		/// <summary>
		/// Eight slots are skipped here. The matching gap in the event interface is sixteen,
		/// because each event there takes two slots.
		/// </summary>
		[SpecialName]
		void _VtblGap2_8();

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(16)]
		void WindowSelectionChange([MarshalAs(UnmanagedType.Interface)] Window Window, [MarshalAs(UnmanagedType.Interface)] Selection sel, [MarshalAs(UnmanagedType.Struct)] object selType);

		[SpecialName]
		void _VtblGap3_2();

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(19)]
		void WindowActivate([MarshalAs(UnmanagedType.Interface)] Window activatedWindow);

		[SpecialName]
		void _VtblGap4_6();

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(26)]
		void ProjectTaskNew([MarshalAs(UnmanagedType.Interface)] Project pj, int ID);

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(27)]
		void ProjectResourceNew([MarshalAs(UnmanagedType.Interface)] Project pj, int ID);

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(28)]
		void ProjectAssignmentNew([MarshalAs(UnmanagedType.Interface)] Project pj, int ID);

		/// <summary>
		/// All flags and enum values arrive by value, so changes a handler makes to them are not
		/// returned to the application.
		/// </summary>
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(29)]
		void ProjectBeforeSaveBaseline([MarshalAs(UnmanagedType.Interface)] Project pj, bool Interim, PjBaselines bl, PjSaveBaselineFrom InterimCopy, PjSaveBaselineTo InterimInto, bool AllTasks, bool RollupToSummaryTasks, bool RollupFromSubtasks, [MarshalAs(UnmanagedType.Interface)] EventInfo Info);

		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(30)]
		void ProjectBeforeClearBaseline([MarshalAs(UnmanagedType.Interface)] Project pj, bool Interim, PjBaselines bl, PjSaveBaselineTo InterimFrom, bool AllTasks, [MarshalAs(UnmanagedType.Interface)] EventInfo Info);

		[SpecialName]
		void _VtblGap5_13();

		/// <summary>
		/// Both strings arrive as BSTRs and are converted to managed strings before the handler
		/// sees them.
		/// </summary>
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(32)]
		void OnUndoOrRedo([MarshalAs(UnmanagedType.BStr)] string bstrLabel, [MarshalAs(UnmanagedType.BStr)] string bstrGUID, bool fUndo);
	}

	/// <summary>
	/// ComEventInterface names _EProjectApp2 as the source interface and the provider type. The
	/// runtime uses it to hook handlers added to these events to the application's source
	/// interface.
	/// </summary>
	[ComEventInterface(typeof(_EProjectApp2), typeof(_EProjectApp2))]
	[CompilerGenerated]
	[Guid("000C025D-0000-0000-C000-000000000046")]
	[ComImport]
	public interface _EProjectApp2_Event
	{
		/// <summary>
		/// Each event has add and remove accessors, so one skipped source method equals two slots
		/// here. This gap of 2 matches the one-slot gap in _EProjectApp2.
		/// </summary>
		[SpecialName]
		void _VtblGap1_2();

		/// <summary>
		/// A handler attached with += stays subscribed until it is removed with -=.
		/// </summary>
		event _EProjectApp2_ProjectBeforeTaskDeleteEventHandler ProjectBeforeTaskDelete;

		event _EProjectApp2_ProjectBeforeResourceDeleteEventHandler ProjectBeforeResourceDelete;

		event _EProjectApp2_ProjectBeforeAssignmentDeleteEventHandler ProjectBeforeAssignmentDelete;

		event _EProjectApp2_ProjectBeforeTaskChangeEventHandler ProjectBeforeTaskChange;

		event _EProjectApp2_ProjectBeforeResourceChangeEventHandler ProjectBeforeResourceChange;

		event _EProjectApp2_ProjectBeforeAssignmentChangeEventHandler ProjectBeforeAssignmentChange;

		/// <summary>
		/// 16 = 2 × 8, the skip in _EProjectApp2 at the same point.
		/// </summary>
		[SpecialName]
		void _VtblGap2_16();

		event _EProjectApp2_WindowSelectionChangeEventHandler WindowSelectionChange;

		/// <summary>
		/// 4 = 2 × 2, matching the two-slot gap before WindowActivate in the source interface.
		/// </summary>
		[SpecialName]
		void _VtblGap3_4();

		event _EProjectApp2_WindowActivateEventHandler WindowActivate;

		/// <summary>
		/// 12 = 2 × 6, matching the six-slot gap before ProjectTaskNew.
		/// </summary>
		[SpecialName]
		void _VtblGap4_12();

		event _EProjectApp2_ProjectTaskNewEventHandler ProjectTaskNew;

		event _EProjectApp2_ProjectResourceNewEventHandler ProjectResourceNew;

		event _EProjectApp2_ProjectAssignmentNewEventHandler ProjectAssignmentNew;

		event _EProjectApp2_ProjectBeforeSaveBaselineEventHandler ProjectBeforeSaveBaseline;

		event _EProjectApp2_ProjectBeforeClearBaselineEventHandler ProjectBeforeClearBaseline;

		/// <summary>
		/// 26 = 2 × 13, matching the thirteen-slot gap before OnUndoOrRedo.
		/// </summary>
		[SpecialName]
		void _VtblGap5_26();

		event _EProjectApp2_OnUndoOrRedoEventHandler OnUndoOrRedo;
	}

	/// <summary>
	/// Takes the single Window parameter of the WindowActivate source method.
	/// </summary>
	[CompilerGenerated]
	public delegate void _EProjectApp2_WindowActivateEventHandler([MarshalAs(UnmanagedType.Interface)][In] Window activatedWindow);

	/// <summary>
	/// [In][Out] on Cancel mirrors the ref parameter of the source method, so the handler's
	/// assignment travels back to the application.
	/// </summary>
	[CompilerGenerated]
	public delegate void _EProjectApp2_ProjectBeforeTaskChangeEventHandler([MarshalAs(UnmanagedType.Interface)][In] Task tsk, PjField Field, [MarshalAs(UnmanagedType.Struct)][In] object NewVal, [In][Out] ref bool Cancel);

	[CompilerGenerated]
	public delegate void _EProjectApp2_ProjectResourceNewEventHandler([MarshalAs(UnmanagedType.Interface)][In] Project pj, [In] int ID);

	[CompilerGenerated]
	public delegate void _EProjectApp2_OnUndoOrRedoEventHandler([MarshalAs(UnmanagedType.BStr)] string bstrLabel, [MarshalAs(UnmanagedType.BStr)] string bstrGUID, bool fUndo);

	/// <summary>
	/// selType arrives as a VARIANT and is boxed on the managed side, so a handler must check its
	/// type before use.
	/// </summary>
	[CompilerGenerated]
	public delegate void _EProjectApp2_WindowSelectionChangeEventHandler([MarshalAs(UnmanagedType.Interface)][In] Window Window, [MarshalAs(UnmanagedType.Interface)][In] Selection sel, [MarshalAs(UnmanagedType.Struct)][In] object selType);

	/// <summary>
	/// COM interop interfaces take no vtable slots from a base interface. So Name is redeclared
	/// with new, and the gaps count from this interface's own first slot.
	/// </summary>
	[CompilerGenerated]
	[Guid("0880E27C-C621-4349-96AD-56520C827E14")]
	[DefaultMember("Name")]
	[ComImport]
	public interface ViewCombination : View
	{
		[SpecialName]
		void _VtblGap1_1();

		[DispId(0)]
		new string Name
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(0)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(0)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			set;
		}

		/// <summary>
		/// Four slots lie between the Name setter and ShowInMenu.
		/// </summary>
		[SpecialName]
		void _VtblGap2_4();

		[DispId(3)]
		bool ShowInMenu
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(3)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(3)]
			[param: In]
			set;
		}

		[SpecialName]
		void _VtblGap3_3();

		/// <summary>
		/// TopView and BottomView return ViewSingle, so Table, Filter and Group of either pane are
		/// reached through that interface.
		/// </summary>
		ViewSingle TopView
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1001)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}

		[SpecialName]
		void _VtblGap4_1();

		ViewSingle BottomView
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1002)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}
	}

	/// <summary>
	/// The layout matches ViewCombination up to ShowInMenu. After that the slots differ, so the two
	/// interfaces cannot share a declaration.
	/// </summary>
	[CompilerGenerated]
	[Guid("F15FDE9E-FDC1-44D2-A0D0-249AD48F58FE")]
	[DefaultMember("Name")]
	[ComImport]
	public interface ViewSingle : View
	{
		[SpecialName]
		void _VtblGap1_1();

		[DispId(0)]
		new string Name
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(0)]
			[return: MarshalAs(UnmanagedType.BStr)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(0)]
			[param: In]
			[param: MarshalAs(UnmanagedType.BStr)]
			set;
		}

		[SpecialName]
		void _VtblGap2_4();

		[DispId(3)]
		bool ShowInMenu
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(3)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(3)]
			[param: In]
			set;
		}

		[SpecialName]
		void _VtblGap3_2();

		/// <summary>
		/// Screen has only a getter and returns a PjViewScreen value.
		/// </summary>
		[DispId(6)]
		PjViewScreen Screen
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(6)]
			get;
		}

		/// <summary>
		/// Table follows Screen with no gap. Filter and Group each follow a one-slot gap, with
		/// DispIds 1003 and 1004 on their getters.
		/// </summary>
		Table Table
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1002)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}

		[SpecialName]
		void _VtblGap4_1();

		Filter Filter
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1003)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}

		[SpecialName]
		void _VtblGap5_1();

		Group Group
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1004)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}

		[SpecialName]
		void _VtblGap6_1();

		/// <summary>
		/// HighlightFilter is the only writable property after Screen, and it comes last, after a
		/// one-slot gap.
		/// </summary>
		[DispId(1005)]
		bool HighlightFilter
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1005)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1005)]
			[param: In]
			set;
		}
	}

	/// <summary>
	/// The indexer is redeclared with new for the same slot reason as the view interfaces. Its
	/// VARIANT Index can carry an int or a string.
	/// </summary>
	[Guid("CE4F7D83-369B-43CF-96A8-29C2DE2B8658")]
	[CompilerGenerated]
	[ComImport]
	public interface ViewsCombination : Views
	{
		[SpecialName]
		void _VtblGap1_1();

		[DispId(0)]
		new View this[[In][MarshalAs(UnmanagedType.Struct)] object Index]
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(0)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}
	}

	[CompilerGenerated]
	[Guid("B4097887-EC12-4683-9622-9974EF26353C")]
	[ComImport]
	public interface ViewsSingle : Views
	{
		[SpecialName]
		void _VtblGap1_1();

		/// <summary>
		/// The result is typed as View, so a caller that needs Table or Filter casts it to
		/// ViewSingle, which performs a QueryInterface on the COM object.
		/// </summary>
		[DispId(0)]
		new View this[[In][MarshalAs(UnmanagedType.Struct)] object Index]
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(0)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}
	}

	/// <summary>
	/// Parameters match ProjectBeforeAssignmentDelete, with Cancel passed both ways.
	/// </summary>
	[CompilerGenerated]
	public delegate void _EProjectApp2_ProjectBeforeAssignmentDeleteEventHandler([MarshalAs(UnmanagedType.Interface)][In] Assignment asg, [In][Out] ref bool Cancel);
	/// <summary>
	/// Parameters match ProjectTaskNew: the project and an int ID.
	/// </summary>
	[CompilerGenerated]
	public delegate void _EProjectApp2_ProjectTaskNewEventHandler([MarshalAs(UnmanagedType.Interface)][In] Project pj, [In] int ID);
	/// <summary>
	/// Nine parameters, in the same order and types as ProjectBeforeSaveBaseline in the source
	/// interface.
	/// </summary>
	[CompilerGenerated]
	public delegate void _EProjectApp2_ProjectBeforeSaveBaselineEventHandler([MarshalAs(UnmanagedType.Interface)][In] Project pj, [In] bool Interim, PjBaselines bl, PjSaveBaselineFrom InterimCopy, PjSaveBaselineTo InterimInto, [In] bool AllTasks, [In] bool RollupToSummaryTasks, [In] bool RollupFromSubtasks, [MarshalAs(UnmanagedType.Interface)][In] EventInfo Info);
	/// <summary>
	/// Six parameters, in the same order and types as ProjectBeforeClearBaseline in the source
	/// interface.
	/// </summary>
	[CompilerGenerated]
	public delegate void _EProjectApp2_ProjectBeforeClearBaselineEventHandler([MarshalAs(UnmanagedType.Interface)][In] Project pj, [In] bool Interim, PjBaselines bl, PjSaveBaselineTo InterimFrom, [In] bool AllTasks, [MarshalAs(UnmanagedType.Interface)][In] EventInfo Info);
	/// <summary>
	/// NewVal is a VARIANT and Cancel is passed both ways, as in ProjectBeforeResourceChange.
	/// </summary>
	[CompilerGenerated]
	public delegate void _EProjectApp2_ProjectBeforeResourceChangeEventHandler([MarshalAs(UnmanagedType.Interface)][In] Resource res, PjField Field, [MarshalAs(UnmanagedType.Struct)][In] object NewVal, [In][Out] ref bool Cancel);

	/// <summary>
	/// Parameters match ProjectBeforeResourceDelete, with Cancel passed both ways.
	/// </summary>
	[CompilerGenerated]
	public delegate void _EProjectApp2_ProjectBeforeResourceDeleteEventHandler([MarshalAs(UnmanagedType.Interface)][In] Resource res, [In][Out] ref bool Cancel);
	/// <summary>
	/// Parameters match ProjectBeforeTaskDelete, with Cancel passed both ways.
	/// </summary>
	[CompilerGenerated]
	public delegate void _EProjectApp2_ProjectBeforeTaskDeleteEventHandler([MarshalAs(UnmanagedType.Interface)][In] Task tsk, [In][Out] ref bool Cancel);
}
