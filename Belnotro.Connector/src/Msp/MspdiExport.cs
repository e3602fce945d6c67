/*
 * Exports the active Microsoft Project plan to a temporary MSPDI XML file, parses it in one pass,
 * and returns task rows and flattened resource calendars. Serves decides whether this path may
 * run; ReadTasks and ReadResourceCalendars both go through Load, so a calendar read right after a
 * task read can reuse the same export. Load saves the export, parses it, caches the result, and
 * always scrubs the file. Parsing first collects field definitions, calendars, tasks, resources
 * and assignments into a ParseState. Finalize then resolves links, parents and custom fields once
 * every task is known.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Office.Interop.MSProject;
using Belnotro.Protocol;
using Belnotro.Protocol.Dtos;
using Belnotro.Protocol.Mspdi;

namespace Belnotro.Connector.Msp;

/// <summary>
/// TASK and resource-calendar download served from MS Project's own MSPDI file export
/// instead of COM reads. One save-as exports the project XML to a temp file; a single-pass
/// <see cref="System.Xml.XmlReader"/> builds the <see cref="TaskRow"/>s and the flattened
/// resource calendars from it. The temp file is overwritten and deleted afterwards.
///
/// Gated: <see cref="Serves"/> returns false unless the XML data mode is on, the project is
/// the active, saved document, and MS Project's undo stack is empty (the export would
/// clear it). COM reads stay in effect otherwise.
/// </summary>
internal static class MspdiExport
{
    /// <summary>
    /// Namespace of every element in the export; each lookup uses Ns plus a local name, so a lookup
    /// without it would find nothing.
    /// </summary>
    private static readonly XNamespace Ns = "http://schemas.microsoft.com/project";
    /// <summary>
    /// How long a cache entry counts as fresh even when its key still matches.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Removes control characters that XML 1.0 forbids, both as raw characters and as decimal or
    /// hexadecimal character references, while keeping tab, line feed and carriage return.
    /// Otherwise one such character in a note or name would make the reader throw.
    /// </summary>
    private static readonly Regex InvalidXmlChars = new Regex(
        @"&#x0{0,3}(?:[0-8bcef]|1[0-9a-fA-F]);|&#0{0,4}(?:[0-8]|1[124-9]|2[0-9]|3[01]);|[\x00-\x08\x0B\x0C\x0E-\x1F]",
        RegexOptions.Compiled);

    /// <summary>
    /// Holds a single cache entry keyed by document name, task count and data version. A hit
    /// returns the same list instances each time, so a caller that mutates them also changes what
    /// later hits see.
    /// </summary>
    private static (string file, int tasks, long? revision, DateTime stamp, List<TaskRow> rows, List<CalendarDto> calendars)? _cache;

    internal static bool Serves(MspSession session, Project project)
    {
        // The comparison is exact and case-sensitive, so only the value "xml" turns this path on.
        if (Environment.GetEnvironmentVariable("BELNOTRO_PROJECTDATA_MODE") != "xml")
        {
            return false;
        }
        if (!session.IsActive(project))
        {
            return false; // the foreground document must not move
        }
        string name = ProjectDataReader.SafeText(() => project.FullName);
        if (MspSession.IsNeverSaved(name))
        {
            return false; // keep the old HR 0x800401E4 "never been saved" degradation
        }

        // Only a confirmed empty undo stack allows the export. A failed read is stored as -1, so
        // it is treated like a non-empty stack and logged as unreadable.
        int undoCount;
        try
        {
            undoCount = session.TypedApp.GetUndoListCount();
        }
        catch
        {
            undoCount = -1;
        }
        if (undoCount == 0)
        {
            return true;
        }
        session.LogMessage(
            "tasks: reading over COM to keep MS Project's undo history (" +
            (undoCount < 0 ? "unreadable" : undoCount.ToString() + " on the stack") +
            "); the XML export would empty it.");
        return false;
    }

    public static List<TaskRow> ReadTasks(MspSession session, Project project, Action<string>? log)
        => Load(session, project, log).Tasks;

    public static List<CalendarDto> ReadResourceCalendars(
        MspSession session,
        Project project,
        Action<string>? log) => Load(session, project, log).Calendars;

    /// <summary>
    /// One export per (document name, revision, task count): the CACHED CALENDARS read
    /// reuses the TASK read's XML instead of exporting again, as long as the cache entry
    /// is younger than the TTL.
    /// </summary>
    private static (List<TaskRow> Tasks, List<CalendarDto> Calendars) Load(
        MspSession session,
        Project project,
        Action<string>? log)
    {
        // The key values are captured before the export. The cache entry written afterwards
        // therefore describes the document as it was when the read began.
        Application application = session.TypedApp;
        long? dataVersion = session.DataVersion;
        string fullName = project.FullName;
        int taskCount = project.Tasks.Count;

        (string file, int tasks, long? revision, DateTime stamp, List<TaskRow> rows, List<CalendarDto> calendars)? cached = _cache;
        // All four conditions must hold for a hit. For example, the same file and version with one
        // task added gives a different count, and the export runs again.
        if (cached is { } hit)
        {
            // The key carries the data version, so edits bust it; the TTL backstops a read
            // racing an in-flight edit. Expiry is a plain cache miss -- one fresh XML export.
            if (hit.file == fullName && hit.tasks == taskCount && hit.revision == dataVersion
                && DateTime.UtcNow - hit.stamp < CacheTtl)
            {
                return (hit.rows, hit.calendars);
            }
        }

        // The name gets a random GUID, so concurrent or leftover exports never share a file.
        string path = Path.Combine(Path.GetTempPath(), $"belnotro-mspdi-{Guid.NewGuid():N}.xml");
        try
        {
            // Alerts are switched off so the save-as cannot stop on a prompt. The previous value
            // is restored in the inner finally, even when the save fails.
            bool displayAlerts = application.DisplayAlerts;
            application.DisplayAlerts = false;
            // FileSaveAs fires DataChanged; QuietDataEvents() suppresses it over the export.
            using (session.QuietDataEvents())
            {
            // The export re-targets the open project at the temp file. When the name afterwards
            // differs from the captured one, a second save under the original name points it back
            // at the user's file.
            try
            {
                // The 10th argument (FormatID) selects the MSPDI XML format.
                ((_MSProject)application).FileSaveAs(
                    path,
                    PjFileFormat.pjMPP,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    "MSProject.XML",
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing,
                    Type.Missing);
                // Saving back under the captured name ties the project to the user's file again
                // and lets go of the temp file.
                if (!string.Equals(project.FullName, fullName, StringComparison.OrdinalIgnoreCase))
                {
                    ((_MSProject)application).FileSaveAs(fullName, PjFileFormat.pjMPP);
                }
            }
            finally
            {
                try { application.DisplayAlerts = displayAlerts; } catch { /* best-effort restore */ }
            }
            }

            // This is checked again after the save-back. If the project still carries another
            // name, only a warning is logged and the read goes on with the exported data.
            string finalPath = project.FullName;
            if (!string.Equals(finalPath, fullName, StringComparison.OrdinalIgnoreCase))
            {
                log?.Invoke($"WARNING: XML export re-associated the project ({fullName} -> {finalPath}). " +
                           "Re-save your file as .mpp. The XML read path needs rework for this MSP build.");
            }

            (List<TaskRow> Tasks, List<CalendarDto> Calendars) parsed = Parse(path);
            // The cache is written only after a successful parse, so an exception leaves any
            // earlier entry in place.
            _cache = (fullName, taskCount, dataVersion, DateTime.UtcNow, parsed.Tasks, parsed.Calendars);
            return parsed;
        }
        finally
        {
            // Runs on success and on failure, so the exported plan never stays in the temp folder
            // because a parse threw.
            ScrubAndDelete(path);
        }
    }

    /// <summary>Overwrite-then-delete: the export serialises every task name and note into a
    /// temp file, so a plain delete alone leaves the plan content recoverable.</summary>
    private static void ScrubAndDelete(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return;
            }
            // FileShare.None keeps other readers out while the contents are overwritten.
            using (var wipe = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
            {
                // The file is overwritten in 64 KiB chunks. A 150,000-byte file, for example, gets
                // writes of 65,536, 65,536 and 18,928 bytes.
                var zeros = new byte[64 * 1024];
                long remaining = wipe.Length;
                while (remaining > 0)
                {
                    int chunk = (int)Math.Min(zeros.Length, remaining);
                    wipe.Write(zeros, 0, chunk);
                    remaining -= chunk;
                }
                // Flush(true) pushes the zeros through to the disk before the delete, not just
                // into the OS buffers.
                wipe.Flush(true);
            }
            // Any exception, from the open, the write or the delete, is swallowed, so scrubbing
            // never hides the result or the original error of Load.
            File.Delete(path);
        }
        catch
        {
            // best effort: the export may still be locked
        }
    }

    /// <summary>
    /// Drops the single entry; the next Load always exports again.
    /// </summary>
    public static void InvalidateCache() => _cache = null;

    /// <summary>True when a usable fresh-enough export cache exists for the document's
    /// CURRENT revision. A non-blocking peek that never triggers a fresh export.</summary>
    public static bool HasFreshCache(MspSession session, Project project)
    {
        if (_cache is not { } cached)
        {
            return false;
        }

        // Applies the same test as the hit check in Load, but against live values. Reading
        // FullName and Tasks.Count still goes over COM.
        return cached.file == project.FullName
            && cached.tasks == project.Tasks.Count
            && cached.revision == session.DataVersion
            && DateTime.UtcNow - cached.stamp < CacheTtl;
    }

    private static (List<TaskRow> Tasks, List<CalendarDto> Calendars) Parse(string path)
    {
        var state = new ParseState();
        // The whole file is read as text and cleaned before parsing. CheckCharacters is off so
        // that any forbidden character left behind does not abort the read.
        var text = new StringReader(InvalidXmlChars.Replace(File.ReadAllText(path), ""));
        var settings = new XmlReaderSettings { IgnoreWhitespace = true, CheckCharacters = false };
        using (XmlReader reader = XmlReader.Create(text, settings))
        {
            // The loop advances the reader itself because the element handlers below consume whole
            // elements.
            bool more = reader.Read();
            while (more)
            {
                if (reader.NodeType != XmlNodeType.Element)
                {
                    more = reader.Read();
                    continue;
                }
                // Depth 2 means the children of the root's child collections. Elements nested
                // deeper, such as a task's own ExtendedAttribute, are skipped here and read later
                // from the stored task XML.
                if (reader.Depth == 2)
                {
                    switch (reader.LocalName)
                    {
                        // XNode.ReadFrom leaves the reader on the node after the element, so each
                        // case uses continue: an extra Read would skip that next node.
                        case "ExtendedAttribute":
                            ReadFieldDefinition(XNode.ReadFrom(reader) as XElement, state);
                            continue;
                        case "Calendar":
                            ReadCalendar(XNode.ReadFrom(reader) as XElement, state);
                            continue;
                        case "Task":
                            ReadTask(XNode.ReadFrom(reader) as XElement, state);
                            continue;
                        case "Resource":
                            ReadResource(XNode.ReadFrom(reader) as XElement, state);
                            continue;
                        // Assignments resolve names through TasksByUid and ResourceNamesByUid, so
                        // an assignment that appears before its task or resource is dropped.
                        case "Assignment":
                            ReadAssignment(XNode.ReadFrom(reader) as XElement, state);
                            continue;
                    }
                }
                more = reader.Read();
            }
        }
        // Finalize and flattening run only after the whole file is read, so field definitions and
        // calendars may appear anywhere in it.
        return (Finalize(state), FlattenResourceCalendars(state));
    }

    private static List<CalendarDto> FlattenResourceCalendars(ParseState state)
    {
        var calendars = new List<CalendarDto>();
        // Output is ordered by resource UID. A resource whose calendar is missing or is itself a
        // base calendar yields no entry.
        foreach ((int resourceUid, int calendarUid) in state.ResourceCalendarUids.OrderBy(kv => kv.Key))
        {
            if (state.CalendarsByUid.TryGetValue(calendarUid, out MspdiCalendarParser.ParsedCalendar? calendar) && !calendar.IsBase)
            {
                // A base UID that matches no parsed calendar passes null as the base to Flatten.
                MspdiCalendarParser.ParsedCalendar? baseCalendar = calendar.BaseUid is int baseUid
                    ? state.CalendarsByUid.GetValueOrDefault(baseUid)
                    : null;
                calendars.Add(MspdiCalendarParser.Flatten(calendar, baseCalendar, resourceUid));
            }
        }
        return calendars;
    }

    private static void ReadFieldDefinition(XElement? el, ParseState state)
    {
        if (el == null)
        {
            return;
        }
        int? fieldId = (int?)el.Element(Ns + "FieldID");
        string? fieldName = (string?)el.Element(Ns + "FieldName");
        if (fieldId.HasValue && !string.IsNullOrEmpty(fieldName))
        {
            // A later definition with the same FieldID overwrites the earlier name.
            state.FieldNamesById[fieldId.Value] = fieldName;
        }
    }

    private static void ReadCalendar(XElement? el, ParseState state)
    {
        MspdiCalendarParser.ParsedCalendar? calendar = MspdiCalendarParser.Parse(el, Ns);
        if (calendar is not null)
        {
            // A calendar that the parser rejects is ignored; a duplicate UID keeps the last one
            // read.
            state.CalendarsByUid[calendar.Uid] = calendar;
        }
    }

    private static void ReadResource(XElement? el, ParseState state)
    {
        if (el == null)
        {
            return;
        }
        int? uid = (int?)el.Element(Ns + "UID");
        string? name = (string?)el.Element(Ns + "Name");
        // Resources without a UID or with a blank name are left out, so assignments to them are
        // dropped as well.
        if (!uid.HasValue || string.IsNullOrWhiteSpace(name))
        {
            return;
        }
        state.ResourceNamesByUid[uid.Value] = name.Trim();
        // A missing Type counts as 1. Only type 1 resources with a positive CalendarUID get a
        // calendar mapping.
        if (((int?)el.Element(Ns + "Type") ?? 1) == 1
            && (int?)el.Element(Ns + "CalendarUID") is int calendarUid
            && calendarUid > 0)
        {
            state.ResourceCalendarUids[uid.Value] = calendarUid;
        }
    }

    private static void ReadTask(XElement? el, ParseState state)
    {
        if (el == null)
        {
            return;
        }
        // A missing UID or ID becomes -1, so such tasks are skipped together with tasks whose UID
        // or ID is 0.
        int uid = (int?)el.Element(Ns + "UID") ?? -1;
        int id = (int?)el.Element(Ns + "ID") ?? -1;
        if (uid <= 0 || id <= 0)
        {
            return;
        }

        string? notes = (string?)el.Element(Ns + "Notes");
        notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();

        int? constraintType = (int?)el.Element(Ns + "ConstraintType");
        int? taskType = (int?)el.Element(Ns + "Type");
        // The element is kept for the custom-field pass in Finalize. A missing Active element
        // counts as active, while missing Summary, Milestone and similar flags count as false.
        var task = new MutableTask
        {
            Xml = el,
            Notes = notes,
            Dto = new TaskDto
            {
                Uid = uid,
                Id = id,
                Name = (string?)el.Element(Ns + "Name") ?? "",
                Wbs = NullIfBlank((string?)el.Element(Ns + "WBS")),
                Summary = (int?)el.Element(Ns + "Summary") == 1,
                Milestone = (int?)el.Element(Ns + "Milestone") == 1,
                Critical = (int?)el.Element(Ns + "Critical") == 1,
                Active = (int?)el.Element(Ns + "Active") != 0,
                Estimated = (int?)el.Element(Ns + "Estimated") == 1,
                EffortDriven = (int?)el.Element(Ns + "EffortDriven") == 1,
                OutlineLevel = (int?)el.Element(Ns + "OutlineLevel") ?? 1,
                Start = ParseDate(el.Element(Ns + "Start")),
                Finish = ParseDate(el.Element(Ns + "Finish")),
                ActualStart = ParseDate(el.Element(Ns + "ActualStart")),
                ActualFinish = ParseDate(el.Element(Ns + "ActualFinish")),
                Deadline = ParseDate(el.Element(Ns + "Deadline")),
                ConstraintType = constraintType is int constraint ? (ConstraintType)constraint : null,
                ConstraintDate = ParseDate(el.Element(Ns + "ConstraintDate")),
                TaskType = taskType is int type ? (TaskType)type : null,
                PercentComplete = (int?)el.Element(Ns + "PercentComplete") ?? 0,
                DurationMinutes = ParseDurationToMinutes((string?)el.Element(Ns + "Duration")),
                WorkMinutes = ParseDurationToMinutes((string?)el.Element(Ns + "Work")),
                HasNotes = notes != null,
                NotesPreview = ProjectDataReader.NotesPreview(notes),
            },
        };

        // Links without a positive predecessor UID are dropped. Missing parts default to type 1,
        // lag 0 and lag format 3.
        foreach (XElement link in el.Elements(Ns + "PredecessorLink"))
        {
            int? predecessorUid = (int?)link.Element(Ns + "PredecessorUID");
            if (!predecessorUid.HasValue || predecessorUid.Value <= 0)
            {
                continue;
            }
            task.PredecessorLinks.Add((
                predecessorUid.Value,
                (int?)link.Element(Ns + "Type") ?? 1,
                (long?)link.Element(Ns + "LinkLag") ?? 0,
                (int?)link.Element(Ns + "LagFormat") ?? 3));
        }

        state.Tasks.Add(task);
        state.TasksByUid[uid] = task;
    }

    private static void ReadAssignment(XElement? el, ParseState state)
    {
        if (el == null)
        {
            return;
        }
        int? taskUid = (int?)el.Element(Ns + "TaskUID");
        int? resourceUid = (int?)el.Element(Ns + "ResourceUID");
        if (!taskUid.HasValue || !resourceUid.HasValue || resourceUid.Value <= 0)
        {
            return;
        }
        if (!state.TasksByUid.TryGetValue(taskUid.Value, out MutableTask? task))
        {
            return;
        }
        if (!state.ResourceNamesByUid.TryGetValue(resourceUid.Value, out string? resourceName))
        {
            return;
        }
        // An assignment with no Units element counts as one full unit.
        double units = (double?)el.Element(Ns + "Units") ?? 1d;
        task.Assignments.Add((resourceName, units));
    }

    private static List<TaskRow> Finalize(ParseState state)
    {
        // First pass: each predecessor link is mirrored as a successor string on the predecessor,
        // written with the successor's ID.
        foreach (MutableTask task in state.Tasks)
        {
            foreach ((int uid, int type, long lagTenths, int lagFormat) in task.PredecessorLinks)
            {
                if (state.TasksByUid.TryGetValue(uid, out MutableTask? predecessor))
                {
                    predecessor.SuccessorStrings.Add(LinkString(task.Dto.Id, type, lagTenths, lagFormat));
                }
            }
        }

        // Parents come from outline levels in file order. For levels 1, 2, 3, 2 the fourth task
        // pops the level-3 and level-2 entries and gets the level-1 task as its parent.
        var parents = new Stack<(int Level, int Uid)>();
        var rows = new List<TaskRow>(state.Tasks.Count);
        foreach (MutableTask task in state.Tasks)
        {
            int level = task.Dto.OutlineLevel ?? 1;
            while (parents.Count > 0 && parents.Peek().Level >= level)
            {
                parents.Pop();
            }
            int? parentUid = parents.Count > 0 ? parents.Peek().Uid : null;
            parents.Push((level, task.Dto.Uid));

            List<TextFieldValue>? text = null;
            List<FlagFieldValue>? flags = null;
            List<NumberFieldValue>? numbers = null;
            List<DateFieldValue>? dates = null;
            List<DurationFieldValue>? durations = null;
            List<CostFieldValue>? costs = null;
            // Xml is always set by ReadTask, which is the only place tasks are added.
            foreach (XElement attribute in task.Xml!.Elements(Ns + "ExtendedAttribute"))
            {
                int? fieldId = (int?)attribute.Element(Ns + "FieldID");
                string? value = attribute.Element(Ns + "Value")?.Value;
                // Values that are blank, or whose FieldID has no definition, are skipped.
                if (!fieldId.HasValue
                    || string.IsNullOrWhiteSpace(value)
                    || !state.FieldNamesById.TryGetValue(fieldId.Value, out string? fieldName))
                {
                    continue;
                }

                int textIndex = TaskFields.TextFieldNumber(fieldName);
                int flagIndex = TaskFields.FlagFieldNumber(fieldName);
                int numberIndex = FieldIndex(fieldName, "Number", 20);
                int dateIndex = FieldIndex(fieldName, "Date", 10);
                int durationIndex = FieldIndex(fieldName, "Duration", 10);
                int costIndex = FieldIndex(fieldName, "Cost", 10);
                // The first matching kind wins. If a number field's value fails to parse, the
                // value falls through to the later checks instead of being stored as a number.
                if (textIndex > 0)
                {
                    (text ??= new List<TextFieldValue>()).Add(new TextFieldValue { Index = textIndex, Value = value.Trim() });
                }
                else if (flagIndex > 0)
                {
                    (flags ??= new List<FlagFieldValue>()).Add(new FlagFieldValue { Index = flagIndex, Value = value == "1" || value == "-1" });
                }
                else if (numberIndex > 0
                    && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                {
                    (numbers ??= new List<NumberFieldValue>()).Add(new NumberFieldValue { Index = numberIndex, Value = number });
                }
                else if (dateIndex > 0
                    && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date)
                    && date.Year >= 1900)
                {
                    (dates ??= new List<DateFieldValue>()).Add(new DateFieldValue { Index = dateIndex, Value = date });
                }
                else if (durationIndex > 0 && ParseDurationToMinutes(value) is int minutes && minutes > 0)
                {
                    (durations ??= new List<DurationFieldValue>()).Add(new DurationFieldValue { Index = durationIndex, Value = minutes });
                }
                else if (costIndex > 0
                    && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double cost))
                {
                    (costs ??= new List<CostFieldValue>()).Add(new CostFieldValue { Index = costIndex, Value = cost / 100d });
                }
            }

            // This list has one entry per assignment in file order, duplicates kept, unlike the
            // merged ResourceNames string.
            List<string> resourceNames = task.Assignments.Select(a => a.ResourceName).ToList();
            TaskDto dto = task.Dto with
            {
                ParentUid = parentUid,
                ResourceNames = BuildResourceNames(task.Assignments),
                Predecessors = NullIfBlank(string.Join(",", task.PredecessorLinks
                    .Where(l => state.TasksByUid.ContainsKey(l.Uid))
                    .Select(l => LinkString(state.TasksByUid[l.Uid].Dto.Id, l.Type, l.LagTenths, l.LagFormat)))),
                Successors = NullIfBlank(string.Join(",", task.SuccessorStrings)),
                Text = text,
                Flag = flags,
                Number = numbers,
                Date = dates,
                Duration1To10 = durations,
                Cost1To10 = costs,
            };
            rows.Add(new TaskRow(dto, resourceNames));
        }
        return rows;
    }

    /// <summary>
    /// Extracts the field number after a case-insensitive prefix within 1..max. "Number7" with max
    /// 20 gives 7, while "Number21" and "NumberX" give 0.
    /// </summary>
    private static int FieldIndex(string fieldName, string prefix, int max)
    {
        if (!fieldName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }
        if (!int.TryParse(fieldName.AsSpan(prefix.Length), out int index) || index < 1 || index > max)
        {
            return 0;
        }
        return index;
    }

    private static string? NullIfBlank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string LinkString(int taskId, int type, long lagTenths, int lagFormat)
    {
        // Type 0 maps to FF, 2 to SF and 3 to SS; 1 and any other value map to FS.
        LinkType linkType = type switch
        {
            0 => LinkType.FF,
            2 => LinkType.SF,
            3 => LinkType.SS,
            _ => LinkType.FS,
        };

        // Formats 19 and 20 are written as percentages taken straight from the lag value. Task 5,
        // SS, lag 50 and format 20 gives "5SS+50e%"; a negative lag carries its own minus sign; a
        // zero FS lag gives just "5".
        if (lagFormat is 19 or 20)
        {
            double lag = lagTenths;
            if (lag == 0d)
            {
                return linkType != LinkType.FS ? $"{taskId}{linkType}" : taskId.ToString();
            }
            return FormattableString.Invariant(
                $"{taskId}{linkType}{(lag > 0d ? "+" : "")}{lag:0.#}{(lagFormat == 20 ? "e%" : "%")}");
        }

        // Other formats divide the lag by ten with integer truncation, so 4805 becomes 480.
        // Formats 4, 6, 8, 10 and 12 are passed on as elapsed.
        bool elapsed = lagFormat is 4 or 6 or 8 or 10 or 12;
        return MspdiReader.LinkString(taskId, linkType, (int)(lagTenths / 10L), elapsed);
    }

    private static string? BuildResourceNames(List<(string ResourceName, double Units)> assignments)
    {
        if (assignments.Count == 0)
        {
            return null;
        }
        // Names are merged case-insensitively, and each assignment adds at least 1. Units 0.5
        // round to 0 and still count 1, so "Ann" at 1.0 plus "ann" at 2.0 gives "Ann[3]", keeping
        // the first spelling seen.
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach ((string name, double units) in assignments)
        {
            counts[name] = counts.GetValueOrDefault(name) + Math.Max(1, (int)Math.Round(units));
        }
        return string.Join(",", counts
            .OrderBy(kvp => kvp.Key)
            .Select(kvp => kvp.Value > 1 ? $"{kvp.Key}[{kvp.Value}]" : kvp.Key));
    }

    private static DateTime? ParseDate(XElement? el)
    {
        if (el == null)
        {
            return null;
        }
        // Dates are parsed with the invariant culture. Unparsable values and years before 1900
        // both become null.
        if (!DateTime.TryParse(el.Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
        {
            return null;
        }
        if (date.Year < 1900)
        {
            return null;
        }
        return date;
    }

    private static int? ParseDurationToMinutes(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        try
        {
            // XmlConvert.ToTimeSpan reads the XML duration form, so "PT8H30M0S" gives 510 minutes
            // after rounding. A malformed value gives null.
            return (int)Math.Round(XmlConvert.ToTimeSpan(value).TotalMinutes);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Lookup tables filled during the single parse pass. Each is keyed by UID or FieldID, so
    /// duplicates keep the last entry read.
    /// </summary>
    private sealed class ParseState
    {
        public Dictionary<int, string> FieldNamesById { get; } = new();
        public Dictionary<int, string> ResourceNamesByUid { get; } = new();
        public Dictionary<int, MspdiCalendarParser.ParsedCalendar> CalendarsByUid { get; } = new();
        public Dictionary<int, int> ResourceCalendarUids { get; } = new();
        public List<MutableTask> Tasks { get; } = new();
        public Dictionary<int, MutableTask> TasksByUid { get; } = new();
    }

    /// <summary>
    /// Per-task working data that stays mutable until Finalize builds the final TaskDto with a
    /// with-expression.
    /// </summary>
    private sealed class MutableTask
    {
        public XElement? Xml;
        public string? Notes;
        public TaskDto Dto = new TaskDto();
        public List<(int Uid, int Type, long LagTenths, int LagFormat)> PredecessorLinks = new();
        public List<(string ResourceName, double Units)> Assignments = new();
        public List<string> SuccessorStrings = new();
    }
}
