/*
 * Turns a Project XML (MSPDI) stream into an MspdiDocument in one forward pass. ReadFile walks the
 * XmlReader node by node, keeps project-level values from the root's direct children, and reads
 * each declaration, calendar, task, resource and assignment as a single XElement fragment into a
 * shared State. Later records can only refer to earlier ones, so an assignment whose task or
 * resource came later in the file is dropped. Finalize then links the tasks into a tree, resolves
 * links and custom fields, and builds the document. Read passes the result through
 * SourceIds.Restore and then FixedCosts.Fold.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using Belnotro.Protocol.Dtos;
using Belnotro.Formulas;

namespace Belnotro.Protocol.Mspdi;

/// <summary>File-to-model reader for Project XML (MSPDI). Streams the file one top-level record at a time instead of loading it whole; the text passes through ``XmlSafeText`` before the XML reader sees it.</summary>
public static class MspdiReader
{
    /// <summary>Read a file from disk.</summary>
    public static MspdiDocument Read(string path)
    {
        // No import limits are passed on this path, so none of the record counts are checked; the
        // stream is disposed once the whole document has been read.
        using var fs = File.OpenRead(path);
        return Read(fs);
    }

    /// <summary>
    /// Read an MSPDI file from a stream. Streams tasks one at a time so the XElement tree
    /// for the whole document never exists at once.
    /// </summary>
    public static MspdiDocument Read(Stream stream, ImportLimits? limits = null) =>
        FixedCosts.Fold(SourceIds.Restore(ReadFile(stream, limits)));

    /// <summary>
    /// Runs the streaming pass: every value it finds goes into one State, and Finalize turns that
    /// State into the document only after the last node.
    /// </summary>
    private static MspdiDocument ReadFile(Stream stream, ImportLimits? limits)
    {
        // The one accumulator that every Read* helper below writes into; nothing is returned from
        // the helpers themselves.
        var st = new State();
        // Whitespace nodes are dropped, so the loop below sees only elements, text and end tags
        // worth testing.
        XmlReaderSettings settings = new()
        {
            IgnoreWhitespace = true,
            // MSPDI has no DTD section; one that turns up is ignored, never processed.
            DtdProcessing = DtdProcessing.Ignore,
        };
        // The reader and the XmlSafeText wrapper are disposed when ReadFile returns, after
        // Finalize has run.
        using var reader = XmlReader.Create(new XmlSafeText(stream), settings);
        // A handler that consumed its element leaves the reader on the next node already,
        // so only nodes nobody handled advance it.
        var more = reader.Read();
        // `more` turns false only when the reader reaches the end of the input.
        while (more)
        {
            // Text, end tags, the XML declaration and comments are stepped over one node at a
            // time.
            if (reader.NodeType != XmlNodeType.Element)
            {
                more = reader.Read();
                continue;
            }
            // Depth 1 is a direct child of the root element. `??=` keeps the first Name found,
            // while Title below takes the last one; Title wins over Name in the final summary.
            if (reader.Depth == 1 && reader.LocalName == "Name")
            {
                // ReadElementContentAsString already moves past the end tag, which is why the
                // branch continues without calling Read.
                var name = reader.ReadElementContentAsString();
                st.Name ??= name;
                continue;
            }

            if (reader.Depth == 1 && reader.LocalName == "Title")
            {
                st.Title = reader.ReadElementContentAsString();
                continue;
            }

            // An unparsable or pre-1900 date turns into null and replaces any earlier value.
            if (reader.Depth == 1 && reader.LocalName == "StartDate")
            {
                st.Start = ParseDate(reader.ReadElementContentAsString());
                continue;
            }

            if (reader.Depth == 1 && reader.LocalName == "FinishDate")
            {
                st.Finish = ParseDate(reader.ReadElementContentAsString());
                continue;
            }

            if (reader.Depth == 1 && reader.LocalName == "StatusDate")
            {
                st.StatusDate = ParseDate(reader.ReadElementContentAsString());
                continue;
            }

            if (reader.Depth == 1 && reader.LocalName == "CurrentDate")
            {
                st.CurrentDate = ParseDate(reader.ReadElementContentAsString());
                continue;
            }

            // ParseInt accepts only plain integers, so a value such as "480.0" leaves the field
            // null, unlike the Int helper used for record children.
            if (reader.Depth == 1 && reader.LocalName == "CalendarUID")
            {
                st.ProjectCalendarUid = ParseInt(reader.ReadElementContentAsString());
                continue;
            }

            if (reader.Depth == 1 && reader.LocalName == "MinutesPerDay")
            {
                st.MinutesPerDay = ParseInt(reader.ReadElementContentAsString());
                continue;
            }

            if (reader.Depth == 1 && reader.LocalName == "MinutesPerWeek")
            {
                st.MinutesPerWeek = ParseInt(reader.ReadElementContentAsString());
                continue;
            }

            if (reader.Depth == 1 && reader.LocalName == "DaysPerMonth")
            {
                st.DaysPerMonth = ParseInt(reader.ReadElementContentAsString());
                continue;
            }

            if (reader.Depth == 1 && reader.LocalName == "CriticalSlackLimit")
            {
                st.CriticalSlackLimitDays = ParseInt(reader.ReadElementContentAsString());
                continue;
            }

            // Only 1 selects Physical; any other number, or text that does not parse, selects
            // Percent. A file without this element keeps State's Percent default.
            if (reader.Depth == 1 && reader.LocalName == "DefaultTaskEVMethod")
            {
                st.DefaultEarning = ParseInt(reader.ReadElementContentAsString()) == 1
                    ? EarningMethod.Physical : EarningMethod.Percent;
                continue;
            }

            // Only a trimmed "0" switches to from-finish; any other value leaves FromFinish as it
            // was.
            if (reader.Depth == 1 && reader.LocalName == "ScheduleFromStart")
            {
                // backward,from-finish; the imported file's dates are worked out again from belnotro's start.
                if (reader.ReadElementContentAsString().Trim() == "0")
                {
                    // FromFinish later makes the file's FinishDate the project's must-finish-by
                    // date.
                    st.FromFinish = true;
                    st.Warnings.Add("the file is scheduled from its finish date: belnotro schedules forward " +
                                    "from the start, so its dates are worked out again from the start, " +
                                    "and its finish date is kept as the date the project must finish by");
                }
                continue;
            }

            // Depth 2 is one record inside a wrapper such as Tasks or Calendars. XNode.ReadFrom
            // builds the XElement for this record only and leaves the reader on the node after it.
            if (reader.Depth == 2 && reader.LocalName == "ExtendedAttribute")
            {
                ReadFieldDef(XNode.ReadFrom(reader) as XElement, st);
                continue;
            }

            if (reader.Depth == 2 && reader.LocalName == "OutlineCode")
            {
                ReadLookup(XNode.ReadFrom(reader) as XElement, st);
                continue;
            }

            if (reader.Depth == 2 && reader.LocalName == "Calendar")
            {
                // A calendar's name has to be known before a task refers to it, so task calendar
                // names resolve only for calendars that come earlier in the file.
                ReadCalendar(XNode.ReadFrom(reader) as XElement, st);
                // The limit is checked after the record is stored, so the count it sees includes
                // this calendar.
                limits?.CheckCalendars(st.CalendarsByUid.Count);
                continue;
            }

            // Tasks must be read before the assignments that name them: ReadAssignment looks them
            // up in TasksByUid as it goes.
            if (reader.Depth == 2 && reader.LocalName == "Task")
            {
                ReadTask(XNode.ReadFrom(reader) as XElement, st);
                // Both counts are rechecked after every task; LinkCount holds every predecessor
                // link read so far, including links whose predecessor is never found.
                limits?.CheckTasks(st.Tasks.Count);
                limits?.CheckLinks(st.LinkCount);
                continue;
            }

            if (reader.Depth == 2 && reader.LocalName == "Resource")
            {
                // Resources likewise must come before their assignments, and the resource's
                // custom-field values resolve only against declarations read earlier.
                ReadResource(XNode.ReadFrom(reader) as XElement, st);
                limits?.CheckResources(st.ResourcesByUid.Count);
                continue;
            }

            if (reader.Depth == 2 && reader.LocalName == "Assignment")
            {
                ReadAssignment(XNode.ReadFrom(reader) as XElement, st);
                limits?.CheckAssignments(st.Assignments.Count);
                continue;
            }

            // An element nobody handled, such as a Tasks or Calendars wrapper, is stepped into
            // rather than over, which is how the loop reaches the depth-2 records inside it.
            more = reader.Read();
        }

        // Reached only once the whole input has been read, so Finalize sees every record.
        return Finalize(st);
    }

    // ---------------- custom field declarations ----------------

    private static void ReadFieldDef(XElement? el, State st)
    {
        // Records a field declaration under its FieldID; spaces are removed from the name, so
        // "Text 1" is stored as "Text1". A later declaration with the same FieldID replaces the
        // earlier one.
        if (el is null) return;
        var fieldId = Int(el.Element(Ns + "FieldID"));
        var name    = ((string?)el.Element(Ns + "FieldName"))?.Replace(" ", "");
        var alias   = NullIfBlank((string?)el.Element(Ns + "Alias"));
        // A declaration without a numeric FieldID or a name is skipped, so values that point at it
        // later go unresolved.
        if (fieldId is not null && !string.IsNullOrEmpty(name))
            st.FieldDefs[fieldId.Value] = (name, alias);
    }

    /// <summary>
    /// Read one lookup field declaration (``&lt;OutlineCode&gt;``) with its value list, and
    /// resolve every value's dotted path. The children are read from the fragment rather
    /// than walked, because this runs between records of the outer ``XmlReader``.
    /// </summary>
    private static void ReadLookup(XElement? el, State st)
    {
        // A lookup without a FieldID or a name is dropped completely, with all of its values.
        if (el is null) return;
        var fieldId = Int(el.Element(Ns + "FieldID"));
        var name    = ((string?)el.Element(Ns + "FieldName"))?.Replace(" ", "");
        if (fieldId is null || string.IsNullOrEmpty(name)) return;
        var ld = new LookupDef
        {
            Field = name!,
            Alias = NullIfBlank((string?)el.Element(Ns + "Alias")),
        };
        // A missing Values element yields no values; each value also needs a ValueID and a
        // non-blank Value, or it is skipped.
        foreach (var v in el.Element(Ns + "Values")?.Elements(Ns + "Value") ?? [])
        {
            var vid = Int(v.Element(Ns + "ValueID"));
            var value = NullIfBlank((string?)v.Element(Ns + "Value"));
            if (vid is not null && value is not null)
                ld.Raw.Add((vid.Value, value, NullIfBlank((string?)v.Element(Ns + "Description")),
                            Int(v.Element(Ns + "ParentValueID"))));
        }
        // Paths are resolved once the whole list is in, so a value may name a parent that comes
        // after it in the file.
        ld.Resolve();
        // A second OutlineCode with the same FieldID replaces the first.
        st.Lookups[fieldId.Value] = ld;
        // A lookup without an ExtendedAttribute declaration of its own still registers
        // its field name and alias.
        if (!st.FieldDefs.ContainsKey(fieldId.Value))
            st.FieldDefs[fieldId.Value] = (name, ld.Alias);
    }


    /// <summary>
    /// The parsed calendar is stored under its UID in both maps; only base calendars become DTOs
    /// right away, while the others wait until Finalize flattens them for resources.
    /// </summary>
    private static void ReadCalendar(XElement? el, State st)
    {
        var cal = MspdiCalendarParser.Parse(el, Ns);
        if (cal is null) return;
        // This name map is what task CalendarUIDs resolve against.
        st.CalendarNames[cal.Uid] = cal.Name;
        st.CalendarsByUid[cal.Uid] = cal;
        // BaseCalendars keeps the file's order; that order matters later, because the first entry
        // becomes the project calendar when none is declared.
        if (cal.IsBase) st.BaseCalendars.Add(MspdiCalendarParser.ToDto(cal));
    }

    /// <summary>
    /// Builds one MTask. Custom-field and outline-code pairs are kept raw, and predecessor links
    /// keep their percentage lags unresolved, because both depend on data that Finalize puts
    /// together at the end.
    /// </summary>
    private static void ReadTask(XElement? el, State st)
    {
        if (el is null) return;
        // A missing or unparsable UID or ID becomes -1, so the check below rejects it.
        var uid = Int(el.Element(Ns + "UID")) ?? -1;
        var id  = Int(el.Element(Ns + "ID")) ?? -1;
        // Rows whose UID or ID is zero or negative never become tasks, and nothing can link to
        // them.
        if (uid <= 0 || id <= 0) return;
        // A row marked IsNull = 1 is skipped before anything about it is stored, its notes
        // included.
        if (Int(el.Element(Ns + "IsNull")) == 1) return; // blank rows Project sometimes writes

        // Notes are kept apart; the task row carries only a preview of them.
        var notes = NullIfBlank((string?)el.Element(Ns + "Notes"));
        if (notes is not null) st.Notes[uid] = notes;

        // A CalendarUID of zero or less, or one whose calendar has not been read yet, leaves
        // CalendarName null.
        var calUid  = Int(el.Element(Ns + "CalendarUID"));
        var calName = calUid is not null && calUid > 0 &&
                      st.CalendarNames.TryGetValue(calUid.Value, out var cn) ? cn : null;

        // Stays null when no baseline survives, so the DTO carries null rather than an empty list.
        List<BaselineDto>? bls = null;
        foreach (var b in el.Elements(Ns + "Baseline"))
        {
            // A baseline without a Number is skipped.
            var n = Int(b.Element(Ns + "Number"));
            if (n is null) continue;
            var bl = new BaselineDto
            {
                Number          = n.Value,
                Start           = ParseDate((string?)b.Element(Ns + "Start")),
                Finish          = ParseDate((string?)b.Element(Ns + "Finish")),
                DurationMinutes = ParseDuration((string?)b.Element(Ns + "Duration")),
                WorkMinutes     = ParseDuration((string?)b.Element(Ns + "Work")),
                Cost            = Money(b.Element(Ns + "Cost")),
            };
            // A baseline that has only work or cost, with no start, finish or duration, is
            // dropped.
            if (bl.Start is null && bl.Finish is null && bl.DurationMinutes is null) continue;
            (bls ??= []).Add(bl);
        }

        // Manual below stays null when the element is absent; 1 means true and any other number
        // means false.
        var priority = Int(el.Element(Ns + "Priority"));
        var manual   = Int(el.Element(Ns + "Manual"));

        // In the DTO, ActualDuration and RemainingDuration count only when an ActualStart is
        // present. LevelingDelay is in tenths of a minute and is cut down to whole minutes, so
        // 4805 gives 480. Active is true unless the element reads 0, and a missing element also
        // gives true. PercentComplete defaults to 0. FixedCostAccrual maps 1, 2 and 3 to words and
        // anything else to null. The earning method is held as a word and turned into the protocol
        // field only in Finalize.
        var mt = new MTask
        {
            OutlineCodes = [.. el.Elements(Ns + "OutlineCode")
                .Select(oc => (Int(oc.Element(Ns + "FieldID")), Int(oc.Element(Ns + "ValueID"))))],
            Attributes = [.. el.Elements(Ns + "ExtendedAttribute")
                .Select(ea => (Int(ea.Element(Ns + "FieldID")), ea.Element(Ns + "Value")?.Value))],
            Dto = new TaskDto
            {
                Uid     = uid,
                Id      = id,
                Name    = (string?)el.Element(Ns + "Name") ?? "",
                Wbs     = NullIfBlank((string?)el.Element(Ns + "WBS")) ?? NullIfBlank((string?)el.Element(Ns + "OutlineNumber")),
                Summary = Int(el.Element(Ns + "Summary")) == 1,
                Milestone = Int(el.Element(Ns + "Milestone")) == 1,
                // source data flags; the engine's decisions never alter them.
                Critical  = Int(el.Element(Ns + "Critical")) == 1,
                Active    = Int(el.Element(Ns + "Active")) != 0,
                Estimated = Int(el.Element(Ns + "Estimated")) == 1,
                // elapsed duration formats, plain and estimated.
                DurationElapsed = Int(el.Element(Ns + "DurationFormat")) is 4 or 6 or 8 or 10 or 12 or 36 or 38 or 40 or 42 or 44 ? true : null,
                EffortDriven = Int(el.Element(Ns + "EffortDriven")) == 1,
                IgnoreResourceCalendar = Int(el.Element(Ns + "IgnoreResourceCalendar")) == 1 ? true : null,
                OutlineLevel = Int(el.Element(Ns + "OutlineLevel")) ?? 1,
                Start  = ParseDate((string?)el.Element(Ns + "Start")),
                Finish = ParseDate((string?)el.Element(Ns + "Finish")),
                ActualStart  = ParseDate((string?)el.Element(Ns + "ActualStart")),
                ActualFinish = ParseDate((string?)el.Element(Ns + "ActualFinish")),
                StopDate     = ParseDate((string?)el.Element(Ns + "Stop")),
                ResumeDate   = ParseDate((string?)el.Element(Ns + "Resume")),
                ActualDurationMinutes    = ParseDate((string?)el.Element(Ns + "ActualStart")) is not null
                                               ? ParseDuration((string?)el.Element(Ns + "ActualDuration")) : null,
                RemainingDurationMinutes = ParseDate((string?)el.Element(Ns + "ActualStart")) is not null
                                               ? ParseDuration((string?)el.Element(Ns + "RemainingDuration")) : null,
                Deadline = ParseDate((string?)el.Element(Ns + "Deadline")),
                // tenths of a minute, read as a long.
                LevelingDelayMinutes = Lng(el.Element(Ns + "LevelingDelay")) is { } ld && ld > 0
                                           ? (int)(ld / 10) : null,
                // the file's own LevelingDelayFormat says whether the delay is elapsed.
                LevelingDelayElapsed = (Lng(el.Element(Ns + "LevelingDelay")) ?? 0) > 0
                    && Int(el.Element(Ns + "LevelingDelayFormat")) is 4 or 6 or 8 or 10 or 12 or 20
                    ? true : null,
                ConstraintType = Int(el.Element(Ns + "ConstraintType")) is { } ct ? (ConstraintType)ct : null,
                ConstraintDate = ParseDate((string?)el.Element(Ns + "ConstraintDate")),
                TaskType = Int(el.Element(Ns + "Type")) is { } tt ? (TaskType)tt : null,
                PercentComplete = Int(el.Element(Ns + "PercentComplete")) ?? 0,
                // kept when positive, or when the task earns on physical percent complete.
                PhysicalPercentComplete = Int(el.Element(Ns + "PhysicalPercentComplete")) is { } pp && (pp > 0 || Int(el.Element(Ns + "EarnedValueMethod")) == 1) ? pp : null,
                EarningMethod = EarningMethods.Word(Int(el.Element(Ns + "EarnedValueMethod")) == 1 ? EarningMethod.Physical : EarningMethod.Percent),
                DurationMinutes = ParseDuration((string?)el.Element(Ns + "Duration")),
                WorkMinutes     = ParseDuration((string?)el.Element(Ns + "Work")),
                TotalSlackMinutes = TenthsToMinutes(Lng(el.Element(Ns + "TotalSlack"))),
                FreeSlackMinutes  = TenthsToMinutes(Lng(el.Element(Ns + "FreeSlack"))),
                CalendarName = calName,
                Priority = priority,
                Manual = manual is null ? null : manual == 1,
                Baselines = bls,
                Cost        = Money(el.Element(Ns + "Cost")),
                ActualCost  = Money(el.Element(Ns + "ActualCost")),
                FixedCost   = Money(el.Element(Ns + "FixedCost")),
                FixedCostAccrual = Int(el.Element(Ns + "FixedCostAccrual")) switch
                {
                    1 => "start", 2 => "prorated", 3 => "end", _ => null,
                },
                HasNotes     = notes is not null,
                NotesPreview = NotesPreview(notes),
            },
        };

        // predecessor links live under the successor; the lag is in tenths of a minute,
        // and its LagFormat says whether it is elapsed or a percentage.
        foreach (var pl in el.Elements(Ns + "PredecessorLink"))
        {
            // A link with a missing, zero or negative PredecessorUID is ignored.
            if (Int(pl.Element(Ns + "PredecessorUID")) is not { } predUid || predUid <= 0) continue;
            // A missing Type falls back to finish-to-start, and so does a number the LinkType enum
            // does not define.
            var type = Int(pl.Element(Ns + "Type")) ?? (int)LinkType.FS;
            var lagFormat = Int(pl.Element(Ns + "LagFormat"));
            // A percentage lag keeps its raw number in LagPercent with LagMinutes set to 0;
            // Finalize turns it into minutes.
            var percent = lagFormat is 19 or 20 or 51 or 52;
            var elapsed = lagFormat is 4 or 6 or 8 or 10 or 12 or 20 or 36 or 38 or 40 or 42 or 44 or 52;
            // LinkLag is in tenths of a minute, for example 4800 gives 480 minutes; the division
            // truncates, so 15 gives 1.
            var rawLag = Lng(pl.Element(Ns + "LinkLag"));
            mt.Preds.Add(new LinkDto
            {
                PredUid = predUid,
                SuccUid = uid,
                Type    = Enum.IsDefined(typeof(LinkType), type) ? (LinkType)type : LinkType.FS,
                // a percentage lag resolves against the predecessor's duration once every
                // task is read.
                LagMinutes = percent ? 0 : TenthsToMinutes(rawLag) ?? 0,
                LagElapsed = elapsed ? true : null,
                LagPercent = percent ? (double?)(rawLag ?? 0) : null,
            });
        }

        // The list keeps file order for the outline walk in Finalize. A repeated UID adds a second
        // row to the list, while the map keeps only the later task.
        st.Tasks.Add(mt);
        st.TasksByUid[uid] = mt;
        // The count includes links that Finalize will drop later; it exists only for the limit
        // check.
        st.LinkCount += mt.Preds.Count;
    }

    /// <summary>
    /// Builds one resource DTO keyed by UID. Its rates, calendar and custom fields are all read
    /// from this one element.
    /// </summary>
    private static void ReadResource(XElement? el, State st)
    {
        if (el is null) return;
        var uid = Int(el.Element(Ns + "UID")) ?? -1;
        var id  = Int(el.Element(Ns + "ID")) ?? -1;
        var name = NullIfBlank((string?)el.Element(Ns + "Name"));
        // A resource needs a positive UID and a non-blank name; a missing ID is allowed and stays
        // -1.
        if (uid <= 0 || name is null) return;

        // IsCostResource = true decides the type outright. Otherwise Type 0 gives Material, 2
        // gives Cost, and anything else, a missing value included, gives Work.
        var mspType = Int(el.Element(Ns + "Type")) ?? 1;
        var type = Bln(el.Element(Ns + "IsCostResource")) == true ? ResourceType.Cost
                 : mspType switch { 0 => ResourceType.Material, 2 => ResourceType.Cost, _ => ResourceType.Work };
        // MaxUnits is a fraction, so 1.5 becomes 150 percent below, rounded to two decimals.
        var maxUnitsFraction = Dbl(el.Element(Ns + "MaxUnits"));
        // Only work resources with a positive CalendarUID are remembered; Finalize builds their
        // own calendars from these pairs.
        if (type == ResourceType.Work && Int(el.Element(Ns + "CalendarUID")) is { } calUid && calUid > 0)
            st.ResourceCalendarUids[uid] = calUid;

        // A later resource with the same UID replaces the earlier one.
        st.ResourcesByUid[uid] = new ResourceDto
        {
            Uid = uid,
            Id = id,
            Name = name,
            Initials = NullIfBlank((string?)el.Element(Ns + "Initials")),
            Unit = type == ResourceType.Material ? NullIfBlank((string?)el.Element(Ns + "MaterialLabel")) : null,
            Group = NullIfBlank((string?)el.Element(Ns + "Group")),
            Type = type,
            // units are a fraction of 1; belnotro's are percent.
            MaxUnitsPercent = maxUnitsFraction is null
                ? null
                : Math.Round(maxUnitsFraction.Value * 100, 2, MidpointRounding.AwayFromZero),
            StandardRate = ReadRate(el, "StandardRate", "StandardRateFormat", st),
            OvertimeRate = ReadRate(el, "OvertimeRate", "OvertimeRateFormat", st),
            CostPerUse = Money(el.Element(Ns + "CostPerUse")),
            AccrueAt = Int(el.Element(Ns + "AccrueAt")) switch
            {
                1 => "start", 2 => "end", _ => null,
            },
            Rates = ReadRates(el, st),
            Fields = ReadFieldValues(el, FieldEntity.Resource, st),
        };
    }

    /// <summary>
    /// A resource's or an assignment's own custom-field values, read from their
    /// ``&lt;ExtendedAttribute&gt;`` children. The file addresses them by data-type slot on an
    /// entity-banded id, through the same declarations the tasks use.
    /// </summary>
    private static List<FieldValue>? ReadFieldValues(XElement el, FieldEntity entity, State st)
    {
        // Returns null rather than an empty list when no value is kept.
        List<FieldValue>? absent = null;
        foreach (var ea in el.Elements(Ns + "ExtendedAttribute"))
        {
            // A value needs a numeric FieldID, a non-blank value and a declaration read earlier in
            // the file; anything else is skipped without a warning.
            if (Int(ea.Element(Ns + "FieldID")) is not { } fieldId) continue;
            var raw = ea.Element(Ns + "Value")?.Value;
            if (string.IsNullOrWhiteSpace(raw) || !st.FieldDefs.TryGetValue(fieldId, out var def)) continue;
            // The id comes from the entity passed in plus the declared slot name, so the same
            // declaration serves tasks, resources and assignments.
            var fv = ToFieldValue(FieldDefs.MspId(entity, def.Name), def.Name, raw);
            if (fv is not null) (absent ??= []).Add(fv);
        }
        return absent;
    }

    /// <summary>
    /// One file value as a typed ``FieldValue``, typed by the data-type slot its field
    /// declaration names.
    /// </summary>
    private static FieldValue? ToFieldValue(string id, string slot, string raw)
    {
        // The declared slot name decides the type. Flag is true only for "1", "-1", "true" or
        // "True". Cost is in hundredths, so "12345" gives 123.45. A number, date or duration that
        // does not parse yields null and the value is dropped; text is kept trimmed.
        switch (FieldDefs.TypeOfSlot(slot))
        {
            case FieldType.Flag:
                return new FieldValue { Field = id, Flag = raw.Trim() is "1" or "-1" or "true" or "True" };
            case FieldType.Number:
                return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
                    ? new FieldValue { Field = id, Number = n } : null;
            case FieldType.Cost:
                return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var c)
                    ? new FieldValue { Field = id, Number = c / 100 } : null;
            case FieldType.Date:
                return ParseDate(raw) is { } d ? new FieldValue { Field = id, Date = d } : null;
            case FieldType.Duration:
                return ParseDuration(raw) is { } m ? new FieldValue { Field = id, Minutes = m } : null;
            default:
                return new FieldValue { Field = id, Text = raw.Trim() };
        }
    }

    /// <summary>Which entity a field id belongs to, by the band the id falls in.</summary>
    private static FieldEntity EntityOf(int fieldId) =>
        fieldId >= 250_000_000 ? FieldEntity.Assignment
        : fieldId >= 200_000_000 ? FieldEntity.Resource : FieldEntity.Task;

    /// <summary>
    /// Parses with the invariant culture, so "1,5" fails and gives null rather than 1.5.
    /// </summary>
    private static double? Dbl(XElement? e)
    {
        var s = e?.Value;
        if (string.IsNullOrWhiteSpace(s)) return null;
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    /// <summary>
    /// Integers parse directly. Anything else goes through Dbl and is rounded away from zero:
    /// "0.00" gives 0, "2.5" gives 3, and text that is not a number gives null.
    /// </summary>
    private static int? Int(XElement? e)
    {
        var s = e?.Value;
        if (string.IsNullOrWhiteSpace(s)) return null;
        if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) return i;
        // some writers emit e.g. "0.00" for fields Project types as integer.
        return Dbl(e) is { } d ? (int)Math.Round(d, MidpointRounding.AwayFromZero) : null;
    }

    /// <summary>
    /// Unlike Int, there is no decimal fallback, so "4800.0" gives null.
    /// </summary>
    private static long? Lng(XElement? e)
    {
        var s = e?.Value;
        if (string.IsNullOrWhiteSpace(s)) return null;
        return long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;
    }

    // MSPDI money is integer hundredths.
    private static double? Money(XElement? e)
    {
        // A zero amount reads as null, the same as a missing one, so "0" and an absent Cost cannot
        // be told apart afterwards.
        var d = Dbl(e);
        // Hundredths to currency: 12345 gives 123.45.
        return d is null or 0 ? null : Math.Round(d.Value / 100, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// A boolean element: 1/true and 0/false; blank, missing or anything else reads as null.
    /// </summary>
    private static bool? Bln(XElement? e)
    {
        // A boolean element reads as null when it is missing or blank.
        if (e is null || string.IsNullOrWhiteSpace(e.Value)) return null;
        return e.Value.Trim() switch
        {
            "1" or "true" or "True" => true,
            "0" or "false" or "False" => false,
            _ => null,
        };
    }

    /// <summary>
    /// Adds the assignment to the document's list and to its task's own tally. Its task and its
    /// resource must both have been read already, or the assignment is silently dropped.
    /// </summary>
    private static void ReadAssignment(XElement? asn, State st)
    {
        if (asn is null) return;
        // A missing assignment UID is not a reason to skip; the DTO then carries -1.
        var uid = Int(asn.Element(Ns + "UID")) ?? -1;
        var taskUid = Int(asn.Element(Ns + "TaskUID"));
        var resUid = Int(asn.Element(Ns + "ResourceUID"));
        // TaskUID only has to be present here; a zero or negative one fails the lookup below
        // anyway, because ReadTask never stores such tasks.
        if (taskUid is null || resUid is null or <= 0) return;
        if (!st.TasksByUid.TryGetValue(taskUid.Value, out var owner)) return;
        if (!st.ResourcesByUid.TryGetValue(resUid.Value, out var owningResource)) return;
        // Units default to 1 when absent, which is 100 percent; 0.5 gives 50.
        var units = Dbl(asn.Element(Ns + "Units")) ?? 1;
        var unitsPercent = units * 100;
        var expense = owningResource.Type == ResourceType.Cost;
        // Cost-resource assignments carry no work, no timephased periods and no actual, overtime
        // or remaining work. Periods come from TimephasedData of Type 1 or 2 that has both dates.
        // When there are none but there is work, the assignment's own start to finish becomes one
        // flat period. WorkPeriodRules.Normalise then fits the periods to the task's span.
        var work = expense ? 0 : (ParseDuration((string?)asn.Element(Ns + "Work")) ?? 0);

        // Timephased work periods under the assignment (Type 1 and 2: scheduled and actual
        // work). Zero amounts are kept as day-contour points.
        List<WorkPeriod> periods = expense
            ? []
            : [.. asn.Elements(Ns + "TimephasedData")
                .Where(td => Int(td.Element(Ns + "Type")) is 1 or 2)
                .Select(td => (
                    Start: ParseDate((string?)td.Element(Ns + "Start")),
                    Finish: ParseDate((string?)td.Element(Ns + "Finish")),
                    Minutes: ParseDuration((string?)td.Element(Ns + "Value")) ?? 0))
                .Where(x => x.Start is not null && x.Finish is not null)
                .Select(x => new WorkPeriod(x.Start!.Value, x.Finish!.Value, x.Minutes))];

        // An assignment without timephased work gets one flat period over its own span.
        if (periods.Count == 0 && work > 0
                           && ParseDate((string?)asn.Element(Ns + "Start")) is { } asnStart
                           && ParseDate((string?)asn.Element(Ns + "Finish")) is { } asnFinish
                           && asnFinish > asnStart)
            periods.Add(new WorkPeriod(asnStart, asnFinish, work));
        // The periods are normalised against the task's own span.
        var contour = WorkPeriodRules.Normalise(periods, owner.Dto.Start, owner.Dto.Finish);

        // When the contour is null, the task span it was measured against is also left null.
        // ActualWork or ActualOvertimeWork of 0 become null, and a CostRateTable of 0 is left
        // null.
        st.Assignments.Add(new AssignmentDto
        {
            AssignmentUid = uid,
            TaskUid = taskUid.Value,
            TaskName = owner.Dto.Name,
            ResourceUid = resUid.Value,
            ResourceName = owningResource.Name,
            UnitsPercent = Math.Round(unitsPercent, 2, MidpointRounding.AwayFromZero),
            WorkMinutes = work,
            ActualWorkMinutes = expense ? null : ((ParseDuration((string?)asn.Element(Ns + "ActualWork")) is { } o && o != 0) ? o : null),
            OvertimeWorkMinutes = expense ? null : ((ParseDuration((string?)asn.Element(Ns + "ActualOvertimeWork")) is { } ot && ot != 0) ? ot : null),
            RemainingWorkMinutes = expense ? null : ParseDuration((string?)asn.Element(Ns + "RemainingWork")),
            RateTable = (Int(asn.Element(Ns + "CostRateTable")) is { } rt && rt > 0) ? rt : null,
            Cost = Money(asn.Element(Ns + "Cost")),
            ActualCost = Money(asn.Element(Ns + "ActualCost")),
            Fields = ReadFieldValues(asn, FieldEntity.Assignment, st),
            WorkPeriods = contour,
            PeriodsTaskStart = contour is null ? null : owner.Dto.Start,
            PeriodsTaskFinish = contour is null ? null : owner.Dto.Finish,
            DoneParts = AssignmentDone(asn, owner.Dto, expense),
        });
        // The unrounded percentage feeds BuildResourceNames, which rounds it again to a count of
        // units.
        owner.Assignments.Add((owningResource.Name, unitsPercent));
    }

    /// <summary>
    /// The parts of an assignment's actual work, as done-portions, when its actual span
    /// differs from its task's: one per timephased actual-work chunk, or else one for the
    /// whole actual span. null when the spans agree or nothing was worked.
    /// </summary>
    private static IReadOnlyList<LinePartDto>? AssignmentDone(XElement asn, TaskDto task, bool expense)
    {
        // Without an ActualStart the assignment has no done parts.
        if (ParseDate((string?)asn.Element(Ns + "ActualStart")) is not { } aStart) return null;
        var aFinish = ParseDate((string?)asn.Element(Ns + "ActualFinish"));
        // Two nulls compare as equal here, so an unfinished assignment on an unfinished task that
        // started on the same day also returns null.
        if (aStart == task.ActualStart && aFinish == task.ActualFinish)
            return null;
        var cost = Money(asn.Element(Ns + "ActualCost"));
        // Only Type 2 TimephasedData with both dates and positive minutes counts as an actual-work
        // chunk.
        List<(DateTime? Start, DateTime? Finish, int Minutes)> periods = expense
            ? [] : [.. asn.Elements(Ns + "TimephasedData")
                .Where(td => Int(td.Element(Ns + "Type")) == 2)
                .Select(td => (
                    Start: ParseDate((string?)td.Element(Ns + "Start")),
                    Finish: ParseDate((string?)td.Element(Ns + "Finish")),
                    Minutes: ParseDuration((string?)td.Element(Ns + "Value")) ?? 0))
                .Where(x => x.Start is not null && x.Finish is not null && x.Minutes > 0)];
        // Cost is split by each chunk's share of minutes: 300 over chunks of 120 and 360 minutes
        // gives 75 and 225, each rounded to cents, so the parts may not add up exactly to the
        // total.
        if (periods.Count > 0)
        {
            // the actual cost is spread over the chunks in proportion to their work
            var whole = periods.Sum(x => (double)x.Minutes);
            return [.. periods.Select(x => new LinePartDto
            {
                Start = x.Start!.Value, Finish = x.Finish!.Value,
                WorkMinutes = x.Minutes,
                Cost = cost is > 0 ? Math.Round(cost.Value * x.Minutes / whole, 2, MidpointRounding.AwayFromZero) : null,
                Source = "file",
            })];
        }
        // The end falls back from the assignment's ActualFinish to the task's StopDate and then to
        // the start itself, and the part below is never allowed to finish before it starts.
        var end = aFinish ?? task.StopDate ?? aStart;
        var work = expense ? null : ParseDuration((string?)asn.Element(Ns + "ActualWork"));
        // A single whole-span part is made only when there is positive actual cost or positive
        // actual work.
        if (cost is not > 0 && work is not > 0) return null; // no moneys, no work: nothing worked off-plan
        return
        [new LinePartDto
        {
            Start = aStart,
            Finish = end < aStart ? aStart : end,
            Cost = cost is > 0 ? cost : null,
            WorkMinutes = work is > 0 ? work : null,
            Source = "file",
        }];
    }

    /// <summary>
    /// Runs once after streaming. It links successors, rebuilds the outline tree, resolves custom
    /// fields and percentage lags, and builds the project summary, calendars and field vocabulary.
    /// </summary>
    private static MspdiDocument Finalize(State st)
    {
        // Successor strings are written onto the predecessor using the successor's display ID and
        // the link as it was read.
        foreach (var t in st.Tasks)
            foreach (var p in t.Preds)
                if (st.TasksByUid.TryGetValue(p.PredUid, out var pred))
                    pred.SuccStrings.Add(LinkString(t.Dto.Id, p.Type, p.LagMinutes, p.LagElapsed ?? false));

        // Holds the chain of open ancestors. The parent is the nearest earlier task with a lower
        // outline level. For levels 1, 2, 3, 2, the last task pops the level-3 and level-2 entries
        // and gets the first task as its parent.
        var stack = new Stack<(int Level, int Uid)>();
        List<TaskDto> outTasks = new(st.Tasks.Count);
        foreach (var t in st.Tasks)
        {
            // A missing OutlineLevel counts as 1, so such a task has no parent.
            var level = t.Dto.OutlineLevel ?? 1;
            while (stack.Count > 0 && stack.Peek().Level >= level) stack.Pop();
            int? parent = stack.Count > 0 ? stack.Peek().Uid : null;
            stack.Push((level, t.Dto.Uid));

            // Outline codes and named custom fields, split out by slot.
            List<TextFieldValue>? codes = null, namedText = null;
            List<FlagFieldValue>? namedFlag = null;
            List<NumberFieldValue>? namedNumber = null;
            List<DateFieldValue>? namedDate = null;
            List<DurationFieldValue>? namedDuration = null;
            List<CostFieldValue>? namedCost = null;
            // The file's own id spelling for every value this task carried, outline codes
            // included, so a save can write the file's own elements back.
            List<FieldValue> verbatim = [];

            // Outline codes first, then `ExtendedAttribute` children in document order.
            foreach (var (fieldId, valueId) in t.OutlineCodes)
            {
                // An outline code counts only when its lookup and the value inside it are both
                // known. What is stored is the value's full dotted path.
                if (fieldId is not null && valueId is not null
                    && st.Lookups.TryGetValue(fieldId.Value, out var lookup)
                    && lookup.Values.TryGetValue(valueId.Value, out var vv))
                {
                    verbatim.Add(new FieldValue
                        { Field = FieldDefs.MspId(FieldEntity.Task, lookup.Field), Text = vv.Value });
                    // Only lookups named OutlineCode plus a number, for example "OutlineCode3",
                    // also fill the numbered list; the other lookups appear only in the verbatim
                    // list.
                    if (lookup.Field.StartsWith("OutlineCode", StringComparison.OrdinalIgnoreCase)
                        && int.TryParse(lookup.Field["OutlineCode".Length..], out var oc))
                        (codes ??= []).Add(new TextFieldValue { Index = oc, Value = vv.Value });
                }
            }

            // Attribute values are matched against declarations only now, after the whole file has
            // been read, so their order in the file does not matter for tasks.
            foreach (var (fieldId, value) in t.Attributes)
            {
                if (fieldId is null || string.IsNullOrWhiteSpace(value)) continue;
                if (!st.FieldDefs.TryGetValue(fieldId.Value, out var def))
                {
                    // One warning is added for every value whose FieldID was never declared, so
                    // the same missing declaration can produce many warnings.
                    st.Warnings.Add($"task #{t.Dto.Uid}: ExtendedAttribute FieldID {fieldId.Value} has no definition; ignored");
                    continue;
                }
                // The typed copy goes into the verbatim list even when the slot name is not one of
                // the six below.
                if (ToFieldValue(FieldDefs.MspId(FieldEntity.Task, def.Name), def.Name, value) is { } rawFv)
                    verbatim.Add(rawFv);
                // "Text12" gives ("Text", 12). A name with no recognised slot gives ("", 0), which
                // none of the cases below match.
                var (slot, idx) = SplitField(def.Name);
                switch (slot)
                {
                    case "Text":
                        (namedText ??= []).Add(new TextFieldValue { Index = idx, Value = value.Trim() });
                        break;
                    case "Flag":
                        (namedFlag ??= []).Add(new FlagFieldValue { Index = idx, Value = value.Trim() is "1" or "-1" or "true" or "True" });
                        break;
                    case "Number":
                        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
                            (namedNumber ??= []).Add(new NumberFieldValue { Index = idx, Value = n });
                        break;
                    case "Date":
                        if (ParseDate(value) is { } d) (namedDate ??= []).Add(new DateFieldValue { Index = idx, Value = d });
                        break;
                    case "Duration":
                        if (ParseDuration(value) is { } dn) (namedDuration ??= []).Add(new DurationFieldValue { Index = idx, Value = dn });
                        break;
                    case "Cost":
                        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var c))
                            (namedCost ??= []).Add(new CostFieldValue { Index = idx, Value = c / 100 });
                        break;
                }
            }

            // Keep only links whose predecessor was read: a reference to a task that was
            // not written out has no row to point at. A percentage lag becomes minutes of
            // the predecessor's duration.
            var preds = t.Preds.Where(l => st.TasksByUid.ContainsKey(l.PredUid))
                .Select(l => l.LagPercent is not { } lp ? l
                    : l with { LagMinutes = (int)Math.Round(lp / 100 * (st.TasksByUid[l.PredUid].Dto.DurationMinutes ?? 0), MidpointRounding.AwayFromZero) })
                .ToList();
            // Links whose predecessor was not read are left out of both the link list and the
            // Predecessors string. A 50 percent lag on a 480-minute predecessor becomes 240
            // minutes; a predecessor without a duration gives 0.
            st.Links.AddRange(preds);

            // the task's earning method as the protocol's name for it, against the
            // project's own default.
            var earningMethod = EarningMethods.Parse(t.Dto.EarningMethod) is { } em
                ? EarningMethods.Field(em, st.DefaultEarning) : null;
            // `with` makes a new DTO that adds the tree, link and field data; the fields read in
            // ReadTask carry over unchanged.
            outTasks.Add(t.Dto with
            {
                ParentUid = parent,
                EarningMethod = earningMethod,
                ResourceNames = BuildResourceNames(t.Assignments),
                Predecessors = NullIfBlank(string.Join(",", preds
                    .Select(l => LinkString(st.TasksByUid[l.PredUid].Dto.Id, l.Type, l.LagMinutes, l.LagElapsed ?? false)))),
                Successors = NullIfBlank(string.Join(",", t.SuccStrings)),
                Text = namedText,
                Flag = namedFlag,
                Number = namedNumber,
                Date = namedDate,
                Duration1To10 = namedDuration,
                Cost1To10 = namedCost,
                OutlineCode1To10 = codes,
                Fields = verbatim.Count > 0 ? verbatim : null,
            });
        }

        // The declared CalendarUID's name is used when it is known. Otherwise the first base
        // calendar's name is used, or null when there are no base calendars.
        var projCalName = st.ProjectCalendarUid is { } pcu && st.CalendarNames.TryGetValue(pcu, out var pcn)
            ? pcn : st.BaseCalendars.FirstOrDefault()?.Name;

        // Base calendars come first in file order. Each work resource's own non-base calendar
        // follows, in resource-UID order, flattened together with its base; a missing base is
        // passed as null.
        var calendars = new List<CalendarDto>(st.BaseCalendars);
        foreach (var (rUid, calUid) in st.ResourceCalendarUids.OrderBy(kv => kv.Key))
        {
            if (!st.CalendarsByUid.TryGetValue(calUid, out var cal) || cal.IsBase) continue;
            MspdiCalendarParser.ParsedCalendar? baseCal = cal.BaseUid is { } baseUid ? st.CalendarsByUid.GetValueOrDefault(baseUid) : null;
            calendars.Add(MspdiCalendarParser.Flatten(cal, baseCal, rUid));
        }

        // Only fields with an alias, a FieldID in the task band and a slot name with a positive
        // index are listed, sorted by name with ordinal comparison.
        var namedCustomFields = st.FieldDefs
            .Where(kv => kv.Value.Alias is not null && EntityOf(kv.Key) == FieldEntity.Task && IsTaskFieldName(kv.Value.Name))
            .Select(kv => new CustomFieldInfo { Field = kv.Value.Name, Title = kv.Value.Alias! })
            .OrderBy(f => f.Field, StringComparer.Ordinal)
            .ToList();

        // The project's own custom-field vocabulary: every declared field with its data
        // type and its value set in the file's own order, whatever the consumer can use --
        // texts, resource and assignment columns, fields declared without an alias -- so
        // the save writes the file's own data-type and value declarations.
        List<FieldDef> fieldDefs = [.. st.FieldDefs
            .OrderBy(kv => kv.Key)
            .Select(kv =>
            {
                // Declarations come out in FieldID order. A field with a lookup carries its values
                // in their file order, each as its full dotted path with its parent's path.
                var (name, alias) = kv.Value;
                var values = st.Lookups.TryGetValue(kv.Key, out var lookup)
                    ? lookup.Raw.Select(v => new CodeValue
                        { Code = lookup.Values[v.Id].Value, Description = v.Description, Parent = lookup.Values[v.Id].Parent }).ToList()
                    : null;
                return FieldDefs.FromSlot(EntityOf(kv.Key), name, alias, values);
            })];

        // Resources are sorted by their display Id, while tasks and assignments keep file order.
        // CriticalFloatMinutes is the slack limit in days times Formulas.Units.DayMinutes, kept
        // only when positive. EarningMethod is left null when the project default is Percent.
        return new MspdiDocument
        {
            Project = new ProjectSummaryResult
            {
                Name = st.Title ?? st.Name ?? "",
                FullPath = null,
                FileId = null,
                TaskCount = outTasks.Count,
                ResourceCount = st.ResourcesByUid.Count,
                ProjectStart = st.Start,
                ProjectFinish = st.Finish,
                MustFinishBy = st.FromFinish ? st.Finish : null, // the backward file's finish date
                StatusDate = st.StatusDate,
                CurrentDate = st.CurrentDate,
                CalendarName = projCalName,
                MinutesPerDay = st.MinutesPerDay,
                MinutesPerWeek = st.MinutesPerWeek,
                Options = new ProjectOptions
                {
                    CriticalFloatMinutes = (st.CriticalSlackLimitDays is > 0 and var days)
                        ? days * Formulas.Units.DayMinutes(st.MinutesPerDay) : null,
                    CpmRulesVersion = 4,
                    EarningMethod = st.DefaultEarning == EarningMethod.Percent
                        ? null : EarningMethods.Word(st.DefaultEarning),
                },
                CurrentView = null,
                Dirty = false,
                NamedCustomFields = namedCustomFields.Count > 0 ? namedCustomFields : null,
            },
            Tasks = outTasks,
            Links = st.Links,
            Resources = [.. st.ResourcesByUid.Values.OrderBy(r => r.Id)],
            Assignments = st.Assignments,
            Calendars = calendars,
            ProjectCalendar = projCalName,
            NotesByUid = st.Notes,
            TaskFields = namedCustomFields,
            Fields = fieldDefs,
            Warnings = st.Warnings,
        };
    }

    // ---------------- MSPDI rates ----------------

    /// <summary>
    /// The per-period rates a resource carries: its ``&lt;Rates&gt;`` blocks, one per
    /// changepoint, the base rates included. null when none is carried, or only a single
    /// undated rate of the base table.
    /// </summary>
    private static IReadOnlyList<RatePeriodDto>? ReadRates(XElement el, State st)
    {
        // A RatesFrom in 1984 or earlier and a RatesTo in 2100 or later are read as open ends; a
        // missing RateTable counts as table 0.
        var rates = el.Element(Ns + "Rates")?.Elements(Ns + "Rate").Select(r =>
        {
            var from = ParseDate((string?)r.Element(Ns + "RatesFrom"));
            var to = ParseDate((string?)r.Element(Ns + "RatesTo"));
            return new RatePeriodDto
            {
                Table = Int(r.Element(Ns + "RateTable")) ?? 0,
                From = from is { Year: > 1984 } f ? f : null,
                To = to is { Year: < 2100 } t ? t : null,
                StandardRate = ReadRate(r, "StandardRate", "StandardRateFormat", st),
                OvertimeRate = ReadRate(r, "OvertimeRate", "OvertimeRateFormat", st),
                CostPerUse = Money(r.Element(Ns + "CostPerUse")),
            };
        }).ToList();
        // A list holding only one undated rate of table 0 says nothing beyond the resource's base
        // rates, so it collapses to null; so does a missing Rates element.
        return rates is { Count: > 0 } && !(rates.Count <= 1 && rates[0].Table == 0
                                                      && rates[0].From is null
                                                      && rates[0].To is null)
            ? rates
            : null;
    }

    /// <summary>
    /// An MSPDI ``&lt;StandardRate&gt;`` carries a magnitude and a Format separately; belnotro
    /// wants the whole rate as one string with its unit. null when the rate is absent or
    /// zero — "no rate" reads the same either way.
    /// </summary>
    private static RateDto? ReadRate(XElement el, string valueName, string formatName, State st)
    {
        // A rate that is missing, does not parse, or is zero gives null.
        var s = (string?)el.Element(Ns + valueName);
        if (string.IsNullOrWhiteSpace(s)) return null;
        if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var mag) || mag == 0) return null;

        var fmt = Int(el.Element(Ns + formatName));
        // Format 8 gives no unit, and a missing or unknown format gives "h".
        var unit = fmt switch
        {
            1 => "min", 2 => "h", 3 => "d", 4 => "w", 5 => "mo", 7 => "y", 8 => null, _ => "h",
        };
        var dayMinutes = Formulas.Units.DayMinutes(st.MinutesPerDay);
        var hoursPerDay = dayMinutes / 60.0;
        var hoursPerWeek = Formulas.Units.WeekMinutes(st.MinutesPerWeek, dayMinutes) / 60.0;
        // Without a positive DaysPerMonth, a month counts as 20 days.
        var daysPerMonth = st.DaysPerMonth is > 0 ? st.DaysPerMonth.Value : 20;
        // For example, with a 480-minute day, a magnitude of 12.5 in format 3 becomes 12.5 × 8 =
        // 100, giving Amount 100 and Raw "100/d". Format 1 divides by 60 instead.
        var perHour = unit switch
        {
            "min" => mag / 60.0,
            "d" => mag * hoursPerDay,
            "w" => mag * hoursPerWeek,
            "mo" => mag * hoursPerDay * daysPerMonth,
            "y" => mag * hoursPerWeek * 52,
            _ => mag,
        };
        // Rounded to four decimals; Raw uses the invariant culture, so the decimal separator is
        // always a point.
        var rounded = Math.Round(perHour, 4, MidpointRounding.AwayFromZero);
        return new RateDto
        {
            Raw = unit is null ? rounded.ToString(CultureInfo.InvariantCulture) : $"{rounded.ToString(CultureInfo.InvariantCulture)}/{unit}",
            Amount = rounded,
            Per = unit,
        };
    }

    // ---------------- Named custom field helpers ----------------

    private static (string Slot, int Idx) SplitField(string field)
    {
        // The prefix match ignores case but returns the canonical slot spelling, so "text5" gives
        // ("Text", 5).
        foreach (var s in new[] { "Text", "Flag", "Number", "Date", "Duration", "Cost" })
        {
            if (field.StartsWith(s, StringComparison.OrdinalIgnoreCase) && int.TryParse(field.AsSpan(s.Length), out var idx))
                return (s, idx);
        }
        // Returned for any name whose rest after the prefix is not a number, including a bare slot
        // name such as "Text".
        return ("", 0);
    }

    /// <summary>
    /// "Text0" fails because its index is 0.
    /// </summary>
    private static bool IsTaskFieldName(string field) => SplitField(field).Idx > 0;

    // ---------------- helpers ----------------

    private static string? Shift(string? from, string? to)
    {
        if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to)) return null;
        var a = from.Length >= 5 ? from[..5] : from;
        var b = to.Length >= 5 ? to[..5] : to;
        // MSPDI writes a full day as 00:00–00:00; belnotro spells that 24:00.
        if (b == "00:00") b = "24:00";
        return a + "-" + b;
    }

    private static string DayName(int dayType) => dayType switch
    {
        1 => "Sun", 2 => "Mon", 3 => "Tue", 4 => "Wed", 5 => "Thu", 6 => "Fri", _ => "Sat",
    };

    /// <summary>
    /// Also trims the value, so every non-null result has no leading or trailing whitespace.
    /// </summary>
    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Plain integers only; "480.0" gives null.
    /// </summary>
    private static int? ParseInt(string? s) =>
        int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;

    private static DateTime? ParseDate(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Parsed with the invariant culture; a date before 1900 is treated the same as no date.
        return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) && d.Year >= 1900 ? d : null;
    }

    /// <summary>
    /// ISO 8601 duration to whole minutes; null when blank or malformed.
    /// </summary>
    public static int? ParseDuration(string? value)
    {
        // Uses the XML duration syntax: "PT8H0M0S" gives 480, and "-PT1H" gives -60. Seconds round
        // to the nearest minute, away from zero.
        if (string.IsNullOrWhiteSpace(value)) return null;
        try { return (int)Math.Round(XmlConvert.ToTimeSpan(value).TotalMinutes, MidpointRounding.AwayFromZero); }
        catch (FormatException) { return null; }
    }

    /// <summary>MSPDI stores durations in tenths of a minute.</summary>
    private static int? TenthsToMinutes(long? tenths) => tenths is null ? null : (int)(tenths.Value / 10);

    /// <summary>
    /// Builds the compact link text. Plain finish-to-start with no lag gives just "5". A lag of -60
    /// minutes gives "5FS-60m", and an elapsed lag of 2880 minutes gives "5FS+2ed".
    /// </summary>
    public static string LinkString(int taskId, LinkType type, int lagMinutes, bool elapsed = false)
    {
        // Only the FS case with no lag drops the type; other types with no lag keep it, as in
        // "5SS".
        if (type == LinkType.FS && lagMinutes == 0) return taskId.ToString();
        // elapsed lags of whole days read as elapsed days, other elapsed lags as elapsed minutes.
        var day = elapsed && lagMinutes % 1440 == 0;
        var n = day ? lagMinutes / 1440 : lagMinutes;
        var unit = !elapsed ? "m" : day ? "ed" : "em";
        var lag = lagMinutes == 0 ? "" : n > 0 ? $"+{n}{unit}" : $"{n}{unit}";
        return $"{taskId}{type}{lag}";
    }

    /// <summary>
    /// Each assignment counts as its units rounded to whole units, with at least 1. Names are
    /// merged without regard to case, keeping the first spelling, so Ann at 100 and ann at 200
    /// become "Ann[3]"; 50 percent rounds away from zero to 1.
    /// </summary>
    private static string? BuildResourceNames(List<(string Name, double Units)> assignments)
    {
        if (assignments.Count == 0) return null;

        var tally = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, units) in assignments)
        {
            var n = Math.Max(1, (int)Math.Round(units / 100, MidpointRounding.AwayFromZero));
            tally[name] = tally.GetValueOrDefault(name) + n;
        }

        return string.Join(",", tally.OrderBy(k => k.Key).Select(k => k.Value > 1 ? $"{k.Key}[{k.Value}]" : k.Key));
    }

    public static string? NotesPreview(string? notes, int max = 120)
    {
        // Carriage returns and line feeds become spaces, and runs of spaces collapse to one.
        // Anything longer than `max` is cut and gets an ellipsis, so a 200-character note shows
        // its first 120 characters plus "…".
        if (notes is null) return null;
        // flatten newlines/tabs so the tree row stays one line
        var flat = notes.Replace("\r", " ").Replace("\n", " ").Trim();
        while (flat.Contains("  ")) flat = flat.Replace("  ", " ");
        return flat.Length <= max ? flat : flat[..max] + "…";
    }

    // ---------------- intermediate model (streaming fill, finalize at end) ----------------

    private static readonly XNamespace Ns = "http://schemas.microsoft.com/project";

    /// <summary>
    /// Mutable fields filled in by the streaming pass; only ReadFile's own instance exists, and
    /// Finalize is its last reader.
    /// </summary>
    private sealed class State
    {
        /// <summary>
        /// The first depth-1 Name; Title takes precedence over it in the summary.
        /// </summary>
        public string? Name;
        public string? Title;
        public DateTime? Start, Finish;
        public DateTime? StatusDate, CurrentDate;
        public int? ProjectCalendarUid;
        public int? MinutesPerDay, MinutesPerWeek, DaysPerMonth, CriticalSlackLimitDays;
        public EarningMethod DefaultEarning = EarningMethod.Percent;
        /// <summary>
        /// Raw count of predecessor links, including links whose predecessor is never read; it is
        /// used only by the import limits.
        /// </summary>
        public int LinkCount;
        /// <summary>The file was scheduled *from finish*. belnotro is forward-scheduled only; the imported document's dates are recomputed from `StartDate` and `FinishDate` is kept as must-finish-by.</summary>
        public bool FromFinish;
        public readonly Dictionary<int, (string Name, string? Alias)> FieldDefs = []; // ExtendedAttribute FieldID → field data: type name + its title alias
        public readonly Dictionary<int, LookupDef> Lookups = [];
        /// <summary>
        /// Every calendar's name by UID, base calendars or not; task and project calendar names are
        /// looked up here.
        /// </summary>
        public readonly Dictionary<int, string> CalendarNames = [];
        public readonly List<CalendarDto> BaseCalendars = [];
        public readonly Dictionary<int, MspdiCalendarParser.ParsedCalendar> CalendarsByUid = [];
        public readonly Dictionary<int, int> ResourceCalendarUids = []; // resource UID → calendar UID
        /// <summary>
        /// File order, which the outline walk depends on; TasksByUid below keeps only the last task
        /// for a repeated UID.
        /// </summary>
        public readonly List<MTask> Tasks = [];
        public readonly Dictionary<int, MTask> TasksByUid = [];
        public readonly Dictionary<int, ResourceDto> ResourcesByUid = [];
        public readonly List<AssignmentDto> Assignments = [];
        /// <summary>
        /// Stays empty during streaming and is filled only in Finalize, with the filtered and
        /// resolved links.
        /// </summary>
        public readonly List<LinkDto> Links = [];
        public readonly Dictionary<int, string> Notes = [];
        /// <summary>
        /// Collects both the from-finish notice and one entry for every undeclared task field
        /// value.
        /// </summary>
        public readonly List<string> Warnings = [];
    }

    /// <summary>
    /// One lookup field: its values as read, plus the resolved paths that Finalize uses for codes
    /// and declarations.
    /// </summary>
    private sealed class LookupDef
    {
        public string Field = "";
        public string? Alias;
        /// <summary>Every declared value in the file's own order.</summary>
        public List<(int Id, string Value, string? Description, int? Parent)> Raw = [];
        /// <summary>
        /// Filled only by Resolve, so it is empty until Resolve has run.
        /// </summary>
        public Dictionary<int, (string Value, string? Description, string? Parent)> Values = [];

        /// <summary>Each value's dotted path through its parents, keyed by ValueID, with its own description and its parent's path.</summary>
        public void Resolve()
        {
            // Values are keyed by their ValueID so that parent chains can be followed in any
            // order.
            var byId = Raw.ToDictionary(v => v.Id);
            foreach (var v in Raw)
                Values[v.Id] = (Compose(v.Id), v.Description,
                    v.Parent is { } p && p != v.Id && byId.ContainsKey(p) ? Compose(p, 1) : null);

            // Follows parent links up to the root. A self-parent or an unknown parent ends the
            // chain, and depth 32 stops a cycle. For example, A (1), B (2, parent 1) and C (3,
            // parent 2) give "A.B.C" for C and "A.B" as its parent path.
            string Compose(int id, int depth = 0)
            {
                if (!byId.TryGetValue(id, out var cur)) return "";
                if (cur.Parent is { } parent && parent != id && depth < 32 && byId.ContainsKey(parent))
                {
                    var prefix = Compose(parent, depth + 1);
                    return prefix.Length > 0 ? prefix + "." + cur.Value : cur.Value;
                }
                return cur.Value;
            }
        }
    }

    /// <summary>
    /// A task still being assembled: the DTO from ReadTask plus the raw pieces that Finalize
    /// resolves.
    /// </summary>
    private sealed class MTask
    {
        public TaskDto Dto = new();
        public List<(int? Field, int? Value)> OutlineCodes = [];
        public List<(int? FieldId, string? Value)> Attributes = [];
        public List<LinkDto> Preds = [];
        /// <summary>
        /// The resource name and unrounded units percent of every assignment kept for this task,
        /// used by BuildResourceNames.
        /// </summary>
        public List<(string Name, double Units)> Assignments = [];
        /// <summary>
        /// Filled only in Finalize, with one string for each successor that names this task.
        /// </summary>
        public List<string> SuccStrings = [];
    }
}
