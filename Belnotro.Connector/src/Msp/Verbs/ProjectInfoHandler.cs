/*
 * Reads project-level dates, schedule direction and summary text from the open Project document
 * and, when the payload carries a set, writes the supplied values. Run takes a snapshot, applies
 * each supplied field inside one undo scope through Apply, then re-reads the project. Apply
 * records a field name when its write succeeds and a warning when it fails. The before record
 * holds only the fields that changed.
 */
using System.Runtime.InteropServices;
using MSP = Microsoft.Office.Interop.MSProject;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol;
using Belnotro.Protocol.Dtos;

namespace Belnotro.Connector.Msp.Verbs;

/// <summary>
/// projectInfo — reads the Project Information values (dates, schedule
///  direction, summary properties) and optionally writes the ones given
///  in the payload, reporting the previous values of what changed.
/// </summary>
internal sealed class ProjectInfoHandler : VerbHandler<ProjectInfoPayload, ProjectInfoResult>
{
    protected override ProjectInfoResult Run(MspSession session, ProjectInfoPayload payload)
    {
        var app = session.TypedApp;
        var project = session.RequireProject();
        // The snapshot is taken before any write so it can feed the before record built after the
        // writes.
        var before = Read(project);
        var set = payload.Set;
        var changed = new List<string>();
        var warnings = new List<string>();

        if (set is not null)
        {
            // A null, empty or whitespace UndoLabel falls back to "project info". The using
            // declaration disposes the scope when this if block ends, which is before the re-read
            // below.
            using var scope = WriteSupport.OpenScope(
                session, string.IsNullOrWhiteSpace(payload.UndoLabel) ? "project info" : payload.UndoLabel);

            // Writes go through late binding so the date properties can be assigned either a
            // DateTime or the string "NA".
            dynamic p = project;

            // ScheduleFromStart first so a projectStart given in the same
            // call lands under the right mode.
            if (set.ScheduleFromStart is { } sfs) Apply("scheduleFromStart", () => p.ScheduleFromStart = sfs, changed, warnings);
            if (set.ProjectStart is { } ps) Apply("projectStart", () => p.ProjectStart = ps, changed, warnings);
            if (set.ProjectFinish is { } pf) Apply("projectFinish", () => p.ProjectFinish = pf, changed, warnings);
            // DateTime.MinValue is a sentinel here. It is written as "NA", while any other date is
            // written as given.
            if (set.StatusDate is { } sd) Apply("statusDate",
                () => p.StatusDate = sd == DateTime.MinValue ? "NA" : (object)sd, changed, warnings);
            if (set.CurrentDate is { } cd) Apply("currentDate",
                () => p.CurrentDate = cd == DateTime.MinValue ? "NA" : (object)cd, changed, warnings);

            // All summary fields go through one ProjectSummaryInfo call, made only when at least
            // one of them is non-null. Null fields, plus Author and Keywords, pass Type.Missing so
            // the call omits them.
            if (set.Title is not null || set.Subject is not null || set.Manager is not null
                || set.Company is not null || set.Comments is not null)
            {
                Apply("summaryInfo", () => ((dynamic)app).ProjectSummaryInfo(
                    Project: project.Name,
                    Title: set.Title ?? Type.Missing,
                    Subject: set.Subject ?? Type.Missing,
                    Author: Type.Missing,
                    Company: set.Company ?? Type.Missing,
                    Manager: set.Manager ?? Type.Missing,
                    Keywords: Type.Missing,
                    Comments: set.Comments ?? Type.Missing), changed, warnings);
                // Report the individual fields instead of the combined call.
                if (changed.Contains("summaryInfo"))
                {
                    // This only runs when the combined call succeeded. On failure nothing is
                    // listed, and the single "summaryInfo" warning stands for all five fields.
                    changed.Remove("summaryInfo");
                    if (set.Title is not null) changed.Add("title");
                    if (set.Subject is not null) changed.Add("subject");
                    if (set.Manager is not null) changed.Add("manager");
                    if (set.Company is not null) changed.Add("company");
                    if (set.Comments is not null) changed.Add("comments");
                }
            }
        }

        // With no set, the first snapshot is reused. Otherwise the re-read shows the values the
        // project actually kept.
        var after = set is null ? before : Read(project);
        ProjectInfo? beforeDiff = null;
        if (changed.Count > 0)
        {
            // Only fields listed in changed are filled. A null old date becomes DateTime.MinValue
            // and a null old text becomes "", so those entries stay non-null. For example, a title
            // changed from null yields Title "" while Subject stays null.
            beforeDiff = new ProjectInfo
            {
                StatusDate = changed.Contains("statusDate") ? before.StatusDate ?? DateTime.MinValue : null,
                ProjectStart = changed.Contains("projectStart") ? before.ProjectStart : null,
                ProjectFinish = changed.Contains("projectFinish") ? before.ProjectFinish : null,
                ScheduleFromStart = changed.Contains("scheduleFromStart") ? before.ScheduleFromStart : null,
                CurrentDate = changed.Contains("currentDate") ? before.CurrentDate ?? DateTime.MinValue : null,
                Title = changed.Contains("title") ? before.Title ?? "" : null,
                Subject = changed.Contains("subject") ? before.Subject ?? "" : null,
                Manager = changed.Contains("manager") ? before.Manager ?? "" : null,
                Company = changed.Contains("company") ? before.Company ?? "" : null,
                Comments = changed.Contains("comments") ? before.Comments ?? "" : null,
            };
        }
        // Warnings is null rather than an empty list when every write succeeded.
        return new ProjectInfoResult { Info = after, Before = beforeDiff, Changed = changed, Warnings = warnings.Count > 0 ? warnings : null };
    }

    /// <summary>
    /// The name is added only if the action returns without throwing. A COMException accepted by
    /// ComErrors.IsServerGone is rethrown. Any other exception becomes a "name: message" warning,
    /// so the remaining fields are still attempted.
    /// </summary>
    private static void Apply(string name, Action action, List<string> changed, List<string> warnings)
    {
        try { action(); changed.Add(name); }
        catch (COMException ex) when (ComErrors.IsServerGone(ex)) { throw; }
        catch (Exception ex) { warnings.Add(name + ": " + ex.Message); }
    }

    /// <summary>
    /// Only ScheduleFromStart is read late-bound and cast to bool?. The other properties use the
    /// typed interop members.
    /// </summary>
    public static ProjectInfo Read(MSP.Project project)
    {
        dynamic p = project;
        return new ProjectInfo
        {
            StatusDate = ProjectDataReader.SafeDate(() => project.StatusDate),
            ProjectStart = ProjectDataReader.SafeDate(() => project.ProjectStart),
            ProjectFinish = ProjectDataReader.SafeDate(() => project.ProjectFinish),
            ScheduleFromStart = ProjectDataReader.Safe(() => (bool?)p.ScheduleFromStart, default(bool?)),
            CurrentDate = ProjectDataReader.SafeDate(() => project.CurrentDate),
            Title = ProjectDataReader.SafeText(() => project.Title),
            Subject = ProjectDataReader.SafeText(() => project.Subject),
            Manager = ProjectDataReader.SafeText(() => project.Manager),
            Company = ProjectDataReader.SafeText(() => project.Company),
            Comments = ProjectDataReader.SafeText(() => project.Comments),
        };
    }

}
