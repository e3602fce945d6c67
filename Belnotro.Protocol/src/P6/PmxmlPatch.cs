using System.Globalization;
using System.Xml.Linq;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Protocol.P6;

/// <summary>
/// Sends the model back to P6 as a patch over the share's own original PMXML.
///
/// The original's WBS, activities and relationships are edited in place with what the model can say:
/// names, durations, dates, constraint, and the percent-complete type earnings derive from. New
/// elements are cloned from existing ones, dropped ones are removed. Costs, expenses, notes, steps
/// and UDF values pass through untouched.
/// </summary>
public static class PmxmlPatch
{
    /// <summary>Applies the model onto <paramref name="original"/>; returns it and any notes for the user.</summary>
    public static (XDocument patched, IReadOnlyList<string> notes) Apply(
        XDocument original, IReadOnlyList<TaskDto> tasks, IReadOnlyList<LinkDto> links)
    {
        var notes = new List<string>();
        var root = original.Root ?? throw new InvalidOperationException("the kept original has no root element");
        XName N(string local) => root.Name.Namespace + local;

        // Exactly one project with a data date.
        var projects = root.Elements(N("Project")).Where(p => p.Element(N("DataDate")) != null).ToList();
        // Project elements without a DataDate are not counted.
        if (projects.Count != 1)
            throw new InvalidOperationException(projects.Count == 0
                ? "the kept original has no full Project"
                : "the kept original holds several projects — the patch writer works on single-project exports");
        var project = projects[0];
        var projectId = Val(project, N, "ObjectId") ?? "";

        var byUid = tasks.Where(t => !t.Summary).ToDictionary(t => t.Uid);
        var wbses = project.Elements(N("WBS")).ToList();
        var nodeId = Val(project, N, "WBSObjectId") ?? "";
        // Includes the project's node id so new WBS ids never reuse it; the Concat also keeps Max
        // off an empty sequence.
        var wbsSeq = wbses.Select(w => Int(Val(w, N, "ObjectId"))).Concat([Int(nodeId)]).Max();

        // ── 1. WBS. Keep every original element and edit it; only new WBS get cloned from an existing one. ──
        var newWbsIdByUid = new Dictionary<int, string>();            // projection uid → its new node id
        // Seeded with the project's own node id so the removal sweep never treats that node as
        // dropped.
        var doneWbs = new HashSet<string> { nodeId };
        // A parent resolves to a WBS created earlier in this loop, then to an original WBS by
        // offset, else to the project node. A new parent listed after its child is not in the map
        // yet, so that child lands under the project node.
        string? NodeOf(int? parentUid) => parentUid is int u
            ? (newWbsIdByUid.TryGetValue(u, out var fresh) ? fresh : u >= P6ModelBuilder.WbsUidBase ? (u - P6ModelBuilder.WbsUidBase).ToString(CultureInfo.InvariantCulture) : nodeId)
            : nodeId;

        foreach (var s in tasks.Where(t => t.Summary))
        {
            // Summary uids at or above 1_000_000_000 stand for an original WBS whose ObjectId is
            // the uid minus that offset, so 1_000_000_042 edits WBS "42"; smaller uids are new
            // WBS.
            var wid = s.Uid < P6ModelBuilder.WbsUidBase ? null : (s.Uid - P6ModelBuilder.WbsUidBase).ToString(CultureInfo.InvariantCulture);
            var el = wid is null ? null : wbses.FirstOrDefault(w => Val(w, N, "ObjectId") == wid);
            if (el is null)
            {
                if (wbses.Count == 0) { notes.Add($"new WBS \"{s.Name}\" skipped — the original has no WBS element to clone"); continue; }
                wid = (++wbsSeq).ToString(CultureInfo.InvariantCulture);
                newWbsIdByUid[s.Uid] = wid;
                el = new XElement(wbses[0]);
                Set(el, N, "ObjectId", wid);
                Set(el, N, "GUID", null);                              // P6 assigns one
                Set(el, N, "Code", Short(s.Name));
                el.Elements(N("UDF")).Remove();                        // the clone carries no UDF values
                wbses[0].AddBeforeSelf(el);
                wbses.Add(el);
                notes.Add($"new WBS \"{s.Name}\"");
            }
            Set(el, N, "Name", s.Name);
            Set(el, N, "ParentObjectId", NodeOf(s.ParentUid));
            doneWbs.Add(wid!);
        }

        // WBS the user dropped → removed from the project
        var removedWbss = 0;
        foreach (var w in wbses.ToList())
            if (!doneWbs.Contains(Val(w, N, "ObjectId") ?? ""))
            { w.Remove(); wbses.Remove(w); removedWbss++; }
        if (removedWbss > 0) notes.Add($"{removedWbss} WBS removed");

        // ── 2. Activities. New ones are cloned from an existing activity. ──
        var acts = project.Elements(N("Activity")).ToList();
        // Non-summary task uids equal activity ObjectIds. Duplicate ObjectIds throw here.
        var actByObjectId = acts.ToDictionary(a => Val(a, N, "ObjectId") ?? "");
        var actSeq = acts.Select(a => Int(Val(a, N, "ObjectId"))).Concat(byUid.Keys).DefaultIfEmpty().Max();
        // Takes everything from the first digit onwards, so "A1020" gives 1020; an Id like "A10-X"
        // fails to parse and counts as 0. New Ids step by 10 from the highest, e.g. V1030.
        var actIdSeq = acts.Select(a => Int(new string((Val(a, N, "Id") ?? "").SkipWhile(c => !char.IsDigit(c)).ToArray()))).DefaultIfEmpty().Max();

        var newActIdByUid = new Dictionary<int, string>();
        var newActs = 0;
        foreach (var t in tasks.Where(t => !t.Summary))
        {
            var key = t.Uid.ToString(CultureInfo.InvariantCulture);
            if (!actByObjectId.TryGetValue(key, out var el))
            {
                if (acts.Count == 0) { notes.Add($"new activity \"{t.Name}\" skipped — nothing to clone"); continue; }
                key = (++actSeq).ToString(CultureInfo.InvariantCulture);
                newActIdByUid[t.Uid] = key;
                el = new XElement(acts[0]);
                Set(el, N, "ObjectId", key);
                Set(el, N, "GUID", null);                              // P6 assigns one
                Set(el, N, "Id", "V" + (actIdSeq += 10).ToString(CultureInfo.InvariantCulture)); // V-prefixed Id flags the new ones
                Set(el, N, "Type", t.Milestone ? (t.StartMilestone == false ? "Finish Milestone" : "Start Milestone") : "Task Dependent");
                Set(el, N, "Status", "Not Started");
                foreach (var c in new[] { "ActualStartDate", "ActualFinishDate", "ActualDuration", "ActualLaborUnits", "ActualNonLaborUnits", "PhysicalPercentComplete" })
                    Set(el, N, c, null);                               // the clone carries no actuals
                // Keeps the clone from inheriting the template activity's code assignments and UDF values.
                el.Elements(N("Code")).Remove();
                el.Elements(N("UDF")).Remove();
                acts[0].AddBeforeSelf(el);
                actByObjectId[key] = el;
                newActs++;
            }
            Fill(el, N, t);
            Set(el, N, "WBSObjectId", NodeOf(t.ParentUid));
        }
        if (newActs > 0) notes.Add($"{newActs} new activities (Ids V…) — review their Ids in P6");

        // activities the user dropped → removed (keyed by ObjectId)
        var keptActIds = tasks.Where(t => !t.Summary)
            .Select(t => t.Uid.ToString(CultureInfo.InvariantCulture))
            .Concat(newActIdByUid.Values).ToHashSet();
        var removedActs = 0;
        // Reads the project again so clones are included; they stay because their new ObjectIds
        // are in keptActIds.
        foreach (var a in project.Elements(N("Activity")).ToList())
            if (!keptActIds.Contains(Val(a, N, "ObjectId") ?? ""))
            { a.Remove(); removedActs++; }
        if (removedActs > 0) notes.Add($"{removedActs} activities removed");

        // ── 3. Relationships. Changed links are edited in place; new ones are cloned from an existing
        //       relationship; links from another project are left as they are. ──
        string ActId(int uid) => newActIdByUid.TryGetValue(uid, out var v) ? v : uid.ToString(CultureInfo.InvariantCulture);
        // Keyed by ObjectId ends; a later link with the same predecessor and successor replaces an
        // earlier one.
        var loadedLinkKeys = new Dictionary<(string pred, string succ), LinkDto>();
        foreach (var l in links) loadedLinkKeys[(ActId(l.PredUid), ActId(l.SuccUid))] = l;

        var rels = project.Elements(N("Relationship")).ToList();
        var relSeq = rels.Select(r => Int(Val(r, N, "ObjectId"))).DefaultIfEmpty().Max();
        var kept = new HashSet<(string, string)>();
        var removedRels = 0;
        // Deleted links leave the document only after the new ones are placed before rels[0].
        var dropped = new List<XElement>();
        foreach (var r in rels.ToList())
        {
            var predProject = Val(r, N, "PredecessorProjectObjectId");
            // A null project on either end is treated as this project.
            if ((predProject is not null && predProject != projectId) || (Val(r, N, "SuccessorProjectObjectId") is { } succProject && succProject != projectId)) continue; // link to or from another project, leave untouched
            var ends = (Val(r, N, "PredecessorActivityObjectId") ?? "", Val(r, N, "SuccessorActivityObjectId") ?? "");
            // This also drops links to activities removed above, since their ends are not in the
            // loaded set.
            if (!loadedLinkKeys.TryGetValue(ends, out var l)) { dropped.Add(r); removedRels++; continue; } // link deleted
            var type = Word(l.Type);
            var lag = l.LagMinutes / 60.0;
            // Lag is stored in hours; matches within one minute count as unchanged. For example,
            // 90 minutes is 1.5. A missing or unparseable Lag counts as changed and is rewritten.
            var lagOk = double.TryParse(Val(r, N, "Lag"), NumberStyles.Float, CultureInfo.InvariantCulture, out var existingLag)
                && Math.Abs(existingLag - lag) < 1.0 / 60;
            // The counter also counts edits, not only removals, and it counts additions further
            // down; the note reports "changes".
            if (Val(r, N, "Type") != type || !lagOk) { removedRels++; Set(r, N, "Type", type); if (!lagOk) Set(r, N, "Lag", lag.ToString(CultureInfo.InvariantCulture)); }
            kept.Add(ends);
        }

        foreach (var (ends, l) in loadedLinkKeys.Where(kv => !kept.Contains(kv.Key)))
        {
            if (rels.Count == 0) { notes.Add("new relationship skipped — nothing to clone"); continue; }
            var r = new XElement(rels[0]);
            Set(r, N, "ObjectId", (++relSeq).ToString(CultureInfo.InvariantCulture));
            Set(r, N, "PredecessorActivityObjectId", ends.pred);
            Set(r, N, "SuccessorActivityObjectId", ends.succ);
            Set(r, N, "PredecessorProjectObjectId", projectId);
            Set(r, N, "SuccessorProjectObjectId", projectId);
            Set(r, N, "Type", Word(l.Type));
            Set(r, N, "Lag", (l.LagMinutes / 60.0).ToString(CultureInfo.InvariantCulture));
            rels[0].AddBeforeSelf(r);
            removedRels++;
        }
        dropped.ForEach(r => r.Remove());
        if (removedRels > 0) notes.Add($"{removedRels} relationship changes");

        // ── 4. Resource assignments of removed activities go with them. Costs, UDFs, calendars: untouched. ──
        foreach (var ra in project.Elements(N("ResourceAssignment")).ToList())
            if (!keptActIds.Contains(Val(ra, N, "ActivityObjectId") ?? "")) ra.Remove();

        notes.Add("costs, expenses, notes, steps and UDF values pass through from the original (not written back in v1). Import with Update Existing, then reschedule (F9).");
        // The original document is edited in place and returned as is.
        return (original, notes);
    }

    private static void Fill(XElement el, Func<string, XName> N, TaskDto t)
    {
        Set(el, N, "Name", t.Name);
        // Minutes to hours: 480 gives 8.
        if (t.DurationMinutes is { } d) Set(el, N, "PlannedDuration", (d / 60.0).ToString(CultureInfo.InvariantCulture));
        var p = Belnotro.Protocol.Dtos.ProgressFigures.Export(t);
        // Written only when the task knows some duration, so an unknown one leaves the original
        // value.
        if (t.DurationMinutes is not null || t.RemainingDurationMinutes is not null)
            Set(el, N, "RemainingDuration", (p.Remaining / 60.0).ToString(CultureInfo.InvariantCulture));
        Set(el, N, "Status", p.Finished ? "Completed" : p.Begun ? "In Progress" : "Not Started");
        if (p.Physical is { } pc)
            Set(el, N, "PhysicalPercentComplete", (Math.Clamp(pc, 0, 100) / 100.0).ToString(CultureInfo.InvariantCulture));

        // The percent type follows the earning method.
        if (Belnotro.Protocol.Dtos.EarningMethods.Parse(t.EarningMethod) is { } em && P6ModelBuilder.TypeOf(em) is { } ct)
            Set(el, N, "PercentCompleteType", ct switch { "CP_Phys" => "Physical", "CP_Units" => "Units", _ => "Duration" });
        Set(el, N, "ActualStartDate", Iso(t.ActualStart));
        Set(el, N, "ActualFinishDate", Iso(t.ActualFinish));
        Set(el, N, "StartDate", Iso(t.Start));
        // A milestone's finish is its start, falling back to its finish.
        Set(el, N, "FinishDate", Iso(t.Milestone ? t.Start ?? t.Finish : t.Finish));
        Set(el, N, "PrimaryConstraintType", t.ConstraintType switch
        {
            ConstraintType.MustStartOn => "Start On",
            ConstraintType.MustFinishOn => "Finish On",
            ConstraintType.StartNoEarlierThan => "Start On or After",
            ConstraintType.StartNoLaterThan => "Start On or Before",
            ConstraintType.FinishNoEarlierThan => "Finish On or After",
            ConstraintType.FinishNoLaterThan => "Finish On or Before",
            ConstraintType.AsLateAsPossible => "As Late As Possible",
            _ => null
        });
        Set(el, N, "PrimaryConstraintDate", Iso(t.ConstraintDate));
    }

    // ── PMXML element helpers (namespace inherited from the original root) ──
    private static string? Val(XElement e, Func<string, XName> N, string local)
    { var c = e.Element(N(local)); return c is null || c.Attributes().Any(a => a.Name.LocalName == "nil" && a.Value == "true") ? null : c.Value; }
    private static void Set(XElement e, Func<string, XName> N, string local, string? value)
    {
        var c = e.Element(N(local));
        // Fields are never created, so a clone only carries fields its template already has.
        if (c is null) return;                                         // the original lacks this field; leave it
        var nil = c.Attributes().FirstOrDefault(a => a.Name.LocalName == "nil");
        // Null writes an empty value with xsi:nil="true"; a real value drops any nil marker.
        if (value is null) { c.Value = ""; if (nil is null) c.Add(new XAttribute(XName.Get("nil", "http://www.w3.org/2001/XMLSchema-instance"), "true")); else nil.Value = "true"; return; }
        nil?.Remove(); c.Value = value;
    }
    private static int Int(string? s) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;
    /// <summary>
    /// Written with no offset; the DateTime kind is ignored.
    /// </summary>
    private static string? Iso(DateTime? d) => d?.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
    private static string Word(LinkType t) => t switch
    { LinkType.SS => "Start to Start", LinkType.FF => "Finish to Finish", LinkType.SF => "Start to Finish", _ => "Finish to Start" };
    /// <summary>
    /// Keeps the first 12 letters or digits: "Phase 2 Civil works" gives "Phase2Civilw".
    /// </summary>
    private static string Short(string name) => new string(name.Where(char.IsLetterOrDigit).Take(12).ToArray());
}
