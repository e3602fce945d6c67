/*
 * Holds the fixed list of verb descriptors and answers lookups against it. Each descriptor pairs a
 * wire verb name with its payload and result types, risk level, data-change flag, optional
 * confirmation threshold and window requirement. Two private dictionaries are built once from All
 * during static initialization. One is keyed by wire name and the other by the underscore tool
 * name that VerbDescriptor derives. ByName and ByToolName read only those maps, so they return
 * null for any name not in the list. Types are not keys: tasks:indent and tasks:outdent share
 * payload and result types but remain separate entries.
 */
using Belnotro.Protocol.Dtos;

namespace Belnotro.Protocol;

/// <summary>The verb catalog: single source of truth for every wire verb (read/write/edit-write/admin/meta).</summary>
public static class VerbCatalog
{
    /// <summary>All registered verbs in canonical order.</summary>
    public static readonly IReadOnlyList<VerbDescriptor> All =
    [
        new("connector:ping", typeof(PingPayload), typeof(PingResult), Risk.Read, false),
        new("project:summary", typeof(ProjectSummaryPayload), typeof(ProjectSummaryResult), Risk.Read, false),
        new("tasks:query", typeof(TasksQueryPayload), typeof(TasksQueryResult), Risk.Read, false),
        new("task:get", typeof(TaskGetPayload), typeof(TaskGetResult), Risk.Read, false),
        new("resources:query", typeof(ResourcesQueryPayload), typeof(ResourcesQueryResult), Risk.Read, false),
        new("assignments:query", typeof(AssignmentsQueryPayload), typeof(AssignmentsQueryResult), Risk.Read, false),
        new("calendars:list", typeof(CalendarsListPayload), typeof(CalendarsListResult), Risk.Read, false),
        new("fields:list", typeof(FieldsListPayload), typeof(FieldsListResult), Risk.Read, false),
        new("links:query", typeof(LinksQueryPayload), typeof(LinksQueryResult), Risk.Read, false),
        new("selection:get", typeof(SelectionGetPayload), typeof(SelectionGetResult), Risk.Read, false, Window: true),
        new("timeline:get", typeof(TimelineGetPayload), typeof(TimelineGetResult), Risk.Read, false, Window: true),
        new("files:list", typeof(FilesListPayload), typeof(FilesListResult), Risk.Read, false),
        new("tasks:update", typeof(TasksUpdatePayload), typeof(TasksUpdateResult), Risk.Write, true, ConfirmOverItems: 20),
        new("tasks:create", typeof(TasksCreatePayload), typeof(TasksCreateResult), Risk.Write, true, ConfirmOverItems: 30),
        new("tasks:delete", typeof(TasksDeletePayload), typeof(TasksDeleteResult), Risk.Destructive, true),
        new("tasks:indent", typeof(TasksIndentPayload), typeof(TasksIndentResult), Risk.Write, true, ConfirmOverItems: 30),
        new("tasks:outdent", typeof(TasksIndentPayload), typeof(TasksIndentResult), Risk.Write, true, ConfirmOverItems: 30),
        new("tasks:move", typeof(TasksMovePayload), typeof(TasksMoveResult), Risk.Write, true, ConfirmOverItems: 30, Window: true),
        new("links:add", typeof(LinksAddPayload), typeof(LinksAddResult), Risk.Write, true, ConfirmOverItems: 50),
        new("links:remove", typeof(LinksRemovePayload), typeof(LinksRemoveResult), Risk.Write, true, ConfirmOverItems: 50),
        new("links:chain", typeof(LinksChainPayload), typeof(LinksChainResult), Risk.Write, true, ConfirmOverItems: 50),
        new("resources:create", typeof(ResourcesCreatePayload), typeof(ResourcesCreateResult), Risk.Write, true, ConfirmOverItems: 20),
        new("resources:update", typeof(ResourcesUpdatePayload), typeof(ResourcesUpdateResult), Risk.Write, true, ConfirmOverItems: 20),
        new("resources:delete", typeof(ResourcesDeletePayload), typeof(ResourcesDeleteResult), Risk.Destructive, true),
        new("assignments:add", typeof(AssignmentsAddPayload), typeof(AssignmentsAddResult), Risk.Write, true, ConfirmOverItems: 30),
        new("assignments:update", typeof(AssignmentsUpdatePayload), typeof(AssignmentsUpdateResult), Risk.Write, true, ConfirmOverItems: 30),
        new("assignments:remove", typeof(AssignmentsRemovePayload), typeof(AssignmentsRemoveResult), Risk.Write, true, ConfirmOverItems: 30),
        new("fields:rename", typeof(FieldsRenamePayload), typeof(FieldsRenameResult), Risk.Write, true),
        new("project:options", typeof(ProjectOptionsPayload), typeof(ProjectOptionsResult), Risk.Write, true),
        new("project:info", typeof(ProjectInfoPayload), typeof(ProjectInfoResult), Risk.Write, true),
        new("view:apply", typeof(ViewApplyPayload), typeof(ViewApplyResult), Risk.Read, false, Window: true),
        new("views:list", typeof(ViewsListPayload), typeof(ViewsListResult), Risk.Read, false),
        new("view:define", typeof(ViewDefinePayload), typeof(ViewDefineResult), Risk.Write, false, Window: true),
        new("table:define", typeof(TableDefinePayload), typeof(TableDefineResult), Risk.Write, false, Window: true),
        new("filter:define", typeof(FilterDefinePayload), typeof(FilterDefineResult), Risk.Write, false, Window: true),
        new("project:update", typeof(ProjectUpdatePayload), typeof(ProjectUpdateResult), Risk.Destructive, true),
        new("file:export", typeof(FileExportPayload), typeof(FileExportResult), Risk.Destructive, false),
        new("resources:level", typeof(ResourcesLevelPayload), typeof(ResourcesLevelResult), Risk.Destructive, true),
        new("view:bars", typeof(ViewBarsPayload), typeof(ViewBarsResult), Risk.Read, false, Window: true),
        new("view:text", typeof(ViewTextPayload), typeof(ViewTextResult), Risk.Read, false, Window: true),
        new("project:calculate", typeof(ProjectCalculatePayload), typeof(ProjectCalculateResult), Risk.Write, true),
        new("project:move", typeof(ProjectMovePayload), typeof(ProjectMoveResult), Risk.Destructive, true),
        new("tasks:shift", typeof(TasksShiftPayload), typeof(TasksShiftResult), Risk.Write, true, ConfirmOverItems: 20),
        new("view:outline", typeof(ViewOutlinePayload), typeof(ViewOutlineResult), Risk.Read, false, Window: true),
        new("tasks:sort", typeof(TasksSortPayload), typeof(TasksSortResult), Risk.Write, true, Window: true),
        new("baseline:clear", typeof(BaselineClearPayload), typeof(BaselineClearResult), Risk.Destructive, true),
        new("wbs:renumber", typeof(WbsRenumberPayload), typeof(WbsRenumberResult), Risk.Write, true),
        new("fields:define", typeof(FieldsDefinePayload), typeof(FieldsDefineResult), Risk.Write, true),
        new("calendars:update", typeof(CalendarsUpdatePayload), typeof(CalendarsUpdateResult), Risk.Destructive, true),
        new("file:link", typeof(FileLinkPayload), typeof(FileLinkResult), Risk.Write, false),
        new("file:save", typeof(FileSavePayload), typeof(FileSaveResult), Risk.Destructive, false),
        new("file:backup", typeof(FileBackupPayload), typeof(FileBackupResult), Risk.Destructive, false),
        new("file:backups", typeof(FileBackupsPayload), typeof(FileBackupsResult), Risk.Read, false),
        new("file:restore", typeof(FileRestorePayload), typeof(FileRestoreResult), Risk.Destructive, true),
        new("baseline:save", typeof(BaselineSavePayload), typeof(BaselineSaveResult), Risk.Destructive, true),
        new("baseline:edit", typeof(BaselineEditPayload), typeof(BaselineEditResult), Risk.Write, true),
        new("batch:run", typeof(BatchRunPayload), typeof(BatchRunResult), Risk.Destructive, true),
        new("edit:undo", typeof(EditUndoPayload), typeof(EditUndoResult), Risk.Write, true),
        new("view:goto", typeof(ViewGotoPayload), typeof(ViewGotoResult), Risk.Read, false, Window: true),
        new("tasks:select", typeof(TasksSelectPayload), typeof(TasksSelectResult), Risk.Read, false, Window: true),
        new("filter:set", typeof(FilterSetPayload), typeof(FilterSetResult), Risk.Write, false, Window: true),
        new("filter:clear", typeof(FilterClearPayload), typeof(FilterClearResult), Risk.Write, false, Window: true),
    ];

    /// <summary>
    /// Static field initializers run in textual order, so this declaration must stay below All;
    /// placed above it, All would still be null and initializing the class would fail. Ordinal
    /// comparison makes lookups exact and case-sensitive, so ByName("tasks:update") finds its entry
    /// while "Tasks:Update" returns null. ToDictionary throws on a repeated key. Adding a verb
    /// whose name already appears therefore makes the type initializer fail, and every later use of
    /// VerbCatalog throws.
    /// </summary>
    private static readonly Dictionary<string, VerbDescriptor> ByNameMap =
        All.ToDictionary(v => v.Name, StringComparer.Ordinal);

    /// <summary>
    /// Keyed by ToolName, so ByToolName("tasks_update") resolves to the tasks:update descriptor.
    /// ToolName only swaps colons for underscores, so two distinct wire names can collide here even
    /// when ByNameMap accepts both. For example, "a:b" and "a_b" both become "a_b", and
    /// ToDictionary would then throw during static initialization. None of the listed names
    /// contains an underscore, so no pair collides now. Lookups are also ordinal, so a tool name
    /// must match exactly, including case.
    /// </summary>
    private static readonly Dictionary<string, VerbDescriptor> ByToolNameMap =
        All.ToDictionary(v => v.ToolName, StringComparer.Ordinal);

    /// <summary>Looks up a descriptor by wire verb name; null if unknown.</summary>
    public static VerbDescriptor? ByName(string name) => ByNameMap.GetValueOrDefault(name);

    /// <summary>Looks up a descriptor by tool name; null if unknown.</summary>
    public static VerbDescriptor? ByToolName(string toolName) => ByToolNameMap.GetValueOrDefault(toolName);
}
