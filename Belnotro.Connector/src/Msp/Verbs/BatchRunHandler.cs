using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Belnotro.Connector.Dispatch;
using Belnotro.Protocol;
using Belnotro.Protocol.Dtos;
namespace Belnotro.Connector.Msp.Verbs
{
    /// <summary>
    /// Runs an ordered batch of verb calls inside ONE Project undo transaction —
    /// the connector half of the one-Ctrl+Z changeset. Execution order is the
    /// caller's; each call is dispatched through the same verb set, exactly as if
    /// the model had sent them one by one (so per-call results pass through
    /// verbatim). A call that fails records its error in its own result and the
    /// batch goes on; only a lost or busy Project aborts the whole batch.
    /// </summary>
    internal sealed class BatchRunHandler : VerbHandler<BatchRunPayload, BatchRunResult>
    {
        // How often the batch speaks while it runs: every two seconds is enough to show
        // the loop is moving without flooding the trail.
        static readonly TimeSpan ProgressEvery = TimeSpan.FromSeconds(2);
        // Calls between progress frames. Counted as well as timed, so a run of calls
        // that each finish quickly still reports as it goes.
        const int ProgressEveryCalls = 25;
        /// <summary>
        /// Maps a catalog verb name to its handler; a null return is reported as an unknown verb,
        /// the same as a name the catalog lacks.
        /// </summary>
        private readonly Func<string, IVerbHandler> _resolve;

        public BatchRunHandler(Func<string, IVerbHandler> resolve) => _resolve = resolve;

        protected override BatchRunResult Run(MspSession session, BatchRunPayload payload)
        {
            var results = new List<BatchCallResult>(payload.Calls.Count);
            var succeeded = 0;
            // Minted uids of the create calls in THIS batch, keyed by their placeholder. A later
            // call's refs are rewritten to the live uid before it dispatches, and a failed create
            // marks its placeholder unresolved so the dependents are refused together rather than
            // erroring one field at a time.
            var minted = new Dictionary<int, int>();
            // Progress is periodic, not per call.
            var total = payload.Calls.Count;
            var clock = Stopwatch.StartNew();
            // Holds the elapsed time of the last progress frame, not the next one, so a frame
            // fires once two seconds have passed since the previous frame.
            var nextProgress = TimeSpan.Zero;
            // Per-verb time inside this batch, so a completion line can answer "what was
            // slow" without anyone having to sample the process.
            var byVerb = new Dictionary<string, (int calls, long ms)>(StringComparer.Ordinal);
            // Sent before the backups, so the caller sees the batch start even while copies are
            // taken. The count is pluralised: 1 gives "1 change", 3 gives "3 changes".
            WriteSupport.Report(0, total, $"applying {total} change{(total == 1 ? "" : "s")} in Project");

            // The outline index the batch's own reads go through, scoped to this
            // changeset; the structural calls below invalidate it.
            var index = new OutlineIndex(session.ScopedFileId);
            // The index is published through static state, so the finally below must clear it.
            // Otherwise a later verb could read this batch's stale outline.
            WriteSupport.Outline = index;

            // ----
            // One safety copy inside the changeset, taken at its start and BEFORE
            // any call runs. Disk first — the copy must hold the pre-change file —
            // so this precedes the transaction below. Warnings ride the result;
            // nothing here can fail the batch.
            List<string>? earlier = null;
            string? backupPath = null;
            try
            {
                // A failed path read passes "" to the backup store rather than throwing, so the
                // skip reasons below carry the outcome.
                var projectPath = ProjectDataReader.SafeText(() => session.RequireProject().FullName) ?? "";
                var copy = BackupStore.EnsureDayCopy(projectPath, session.LogMessage);
                if (copy.Warnings is { Count: > 0 } w)
                    (earlier ??= new()).AddRange(w);
                // Skip reasons starting "today" or mentioning "never been saved" stay quiet; any
                // other reason becomes a warning.
                if (copy.Skipped && copy.Why is { } why &&
                    !why.StartsWith("today", StringComparison.Ordinal) &&
                    !why.Contains("never been saved"))
                    (earlier ??= new()).Add($"start-of-day backup skipped: {why}");

                // The hourly tier. Several batches in one hour skip.
                var hour = BackupStore.EnsureHourlyCopy(
                    projectPath, payload.Gesture, session.LogMessage);
                // Both tiers may report the same warning, so the hourly ones are added only if the
                // day copy has not already reported them.
                if (hour.Warnings is { Count: > 0 } hw)
                    foreach (var warning in hw)
                        if (earlier?.Contains(warning) != true)
                            (earlier ??= new()).Add(warning);
                // An unsaved file is surfaced once, through the hourly tier. A skip because this
                // hour already has a copy stays quiet.
                if (hour.Skipped && hour.Why is { } whyHour &&
                    whyHour.StartsWith("the file has not been saved", StringComparison.Ordinal))
                    (earlier ??= new()).Add($"hourly backup: {whyHour}");
                else if (hour.Skipped && hour.Why is { } whyHour2 &&
                    !whyHour2.StartsWith("this hour", StringComparison.Ordinal) &&
                    !whyHour2.Contains("never been saved"))
                    (earlier ??= new()).Add($"hourly backup skipped: {whyHour2}");

                // The hourly copy's path wins when it has one; otherwise the day copy's path is
                // used.
                backupPath = hour.Path ?? copy.Path;
                // A copy taken by either tier is announced with the open files; two
                // skipped copies change nothing.
                if (!copy.Skipped || !hour.Skipped) session.AnnounceOpenFiles();
            }
            catch (Exception ex)
            {
                // Say so rather than silently carrying on with no copy.
                (earlier ??= new()).Add($"backup failed: {ex.Message}");
            }

            // The finally clears the published index even when a lost or busy Project escapes the
            // loop.
            try
            {
            // Every call below runs inside this one scope, so its undo label must match what the
            // reconciliation checks for after it closes.
            using (WriteSupport.OpenScope(session, payload.UndoLabel, payload.Gesture))
            {
                for (var i = 0; i < payload.Calls.Count; i++)
                {
                    var call = payload.Calls[i];
                    // Frames are skipped at i = 0, which the start frame covers. With 60 quick
                    // calls, frames fire at i = 25 and i = 50.
                    if (i > 0 && ((i % ProgressEveryCalls) == 0 || clock.Elapsed - nextProgress >= ProgressEvery))
                    {
                        nextProgress = clock.Elapsed;
                        WriteSupport.Report(i, total, $"{i} of {total} changes applied in Project");
                    }

                    // Refused and unknown calls leave the loop before their time is booked, so the
                    // per-verb breakdown counts only dispatched calls.
                    var callStart = clock.ElapsedMilliseconds;
                    // A missing verb name is looked up, and reported, as an empty name.
                    var descriptor = VerbCatalog.ByName(call.Verb ?? "");
                    var handler = descriptor is null ? null : _resolve(descriptor.Name);
                    if (descriptor is null || handler is null)
                    {
                        results.Add(new BatchCallResult
                        {
                            Verb = call.Verb ?? "",
                            Ok = false,
                            Error = new VerbError { Code = "unknown-verb", Message = $"unknown verb '{call.Verb}'" },
                        });
                        continue;
                    }

                    // A batch inside a batch is refused.
                    if (descriptor.Name == "batch:run")
                    {
                        results.Add(new BatchCallResult
                        {
                            Verb = descriptor.Name,
                            Ok = false,
                            Error = new VerbError { Code = "refused", Message = "nested batch:run is not allowed" },
                        });
                        continue;
                    }

                    // Rewrite $ref:N to the uid minted for create call N, so a plan can build and
                    // enrich in one batch however many times Project shifts ids. A ref whose create
                    // failed has no uid — flag it, and the dependent call refuses as one, instead of
                    // each field writing its own connector-error.
                    var rewritten = BatchPlaceholders.Substitute(call.Payload, minted);
                    if (BatchPlaceholders.HasUnresolved(rewritten, minted))
                    {
                        results.Add(new BatchCallResult
                        {
                            Verb = descriptor.Name,
                            Ok = false,
                            Error = new VerbError
                            {
                                Code = "refused",
                                Message = "refers to a task whose creation failed earlier in this batch",
                            },
                        });
                        continue;
                    }

                    VerbAck ack;
                    try
                    {
                        ack = handler.Execute(session, rewritten);

                        // Only the first row of "created" is recorded; a placeholder maps to one
                        // uid. A repeated placeholder keeps the latest uid.
                        if (ack.Ok && call.Placeholder is { } ph && ack.Result is { } createResult &&
                            createResult.TryGetProperty("created", out var createdArr) &&
                            createdArr.ValueKind == JsonValueKind.Array &&
                            createdArr.EnumerateArray().FirstOrDefault() is { } createdRow &&
                            createdRow.ValueKind == JsonValueKind.Object &&
                            createdRow.TryGetProperty("uid", out var uidEl) &&
                            uidEl.ValueKind == JsonValueKind.Number)
                        {
                            minted[ph] = uidEl.GetInt32();
                        }

                        // A move lands on a NEW uid, so a later call's `$ref:N` to a moved row has
                        // to follow it: each moved row's old uid maps to its new one.
                        if (ack.Ok && descriptor.Name == "tasks:move" &&
                            ack.Result is { } moveResult &&
                            moveResult.TryGetProperty("moved", out var movedArr) &&
                            movedArr.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var m in movedArr.EnumerateArray())
                            {
                                if (m.TryGetProperty("newUid", out var nu) &&
                                    nu.ValueKind == JsonValueKind.Number &&
                                    m.TryGetProperty("uid", out var ou))
                                {
                                    // Every placeholder minted for the old uid now resolves to
                                    // the new one.
                                    foreach (var ph2 in minted.Where(kv => kv.Value == ou.GetInt32()).Select(kv => kv.Key).ToList())
                                        minted[ph2] = nu.GetInt32();
                                }
                            }
                        }
                    }
                    catch (VerbException ex)
                    {
                        // A verb's own failure keeps its error code and stays confined to this
                        // call's result.
                        ack = VerbAck.Fail(ex.Code, ex.Message);
                    }
                    // A busy Project is not this call's fault and must not become one: it
                    // escapes the batch, same route as a lost channel.
                    catch (COMException ex) when (ComErrors.IsServerGone(ex) || ComErrors.IsBusy(ex))
                    {
                        // Rethrowing leaves the loop, the scope and the batch; no result is
                        // returned for the calls already run.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // Any other exception fails this call only, as connector-error, and the
                        // batch continues.
                        ack = VerbAck.Fail("connector-error", ex.Message);
                    }

                    if (ack.Ok)
                    {
                        succeeded++;
                    }

                    results.Add(new BatchCallResult
                    {
                        Verb = descriptor.Name,
                        Ok = ack.Ok,
                        Result = ack.Result,
                        Error = ack.Error,
                    });

                    var elapsed = clock.ElapsedMilliseconds - callStart;
                    var prior = byVerb.GetValueOrDefault(descriptor.Name);
                    // The first call of a verb starts from the default (0, 0).
                    byVerb[descriptor.Name] = (prior.calls + 1, prior.ms + elapsed);

                    // Calls that change the outline's structure retire the index: the next
                    // read re-walks.
                    if (descriptor.Name is "tasks:delete" or "tasks:move"
                        or "tasks:indent" or "tasks:outdent" or "tasks:sort")
                        index.Invalidate();
                }
            }
            }
            finally
            {
                WriteSupport.Outline = null;
            }

            // The undo reconciliation runs after the scope has committed: the whole
            // batch should sit on top of Project's undo stack under the label the scope
            // wrote (TransactionLabel). When it does not match, the note names what sits
            // on top instead. Gated on something having landed: a batch with no successful
            // change never moved the stack.
            string? undoNote = null;
            var undoEmptied = false;
            if (succeeded > 0)
            {
                // Returns the newest undo label, or null together with a reason.
                var (top, emptyError) = EditUndoHandler.TopOfUndoStack(session.TypedApp);
                if (!TransactionLabel.Matches(top, TransactionLabel.For(payload.Gesture, payload.UndoLabel)))
                {
                    // An empty undo list means every earlier change in the session is
                    // past Ctrl+Z as well.
                    undoEmptied = top is null && emptyError.StartsWith("the undo list is empty", StringComparison.Ordinal);
                    // There are three notes: an emptied history, an unreadable top with its
                    // reason, or a different label on top.
                    undoNote = undoEmptied
                        ? "not on MS Project's undo stack — the change emptied Project's undo " +
                          "history, so every earlier change is past Ctrl+Z as well"
                        : top is null
                            ? $"not on MS Project's undo stack ({emptyError})"
                            : $"not on MS Project's undo stack (Project's newest undo is \"{top}\")";
                }
            }

            WriteSupport.Report(total, total, $"{total} of {total} changes applied in Project");
            // The breakdown is logged only for batches of at least 25 calls or two seconds. Three
            // calls taking 450 ms read as "×3 150ms avg".
            if (total >= ProgressEveryCalls || clock.Elapsed >= ProgressEvery)
            {
                var breakdownText = string.Join(", ", byVerb
                    .OrderByDescending(kv => kv.Value.ms)
                    .Select(kv => $"{kv.Key} ×{kv.Value.calls} {kv.Value.ms / Math.Max(1, kv.Value.calls)}ms avg"));
                // An inline index build next to the first edit explains a first-edit spike.
                var indexNote = index.Builds > 0 ? $"; outline index built {index.Builds}× ({index.BuildMs}ms, {index.Count} rows)" : "";
                session.LogMessage($"batch:run: {total} calls in {clock.Elapsed.TotalSeconds:0.0}s — {breakdownText}{indexNote}");
            }

            // Failed counts refused and unknown-verb calls as well as calls that ran and failed.
            return new BatchRunResult
            {
                Succeeded = succeeded,
                Failed = results.Count - succeeded,
                Results = results,
                Warnings = earlier,
                BackupPath = backupPath,
                UndoNote = undoNote,
                UndoEmptied = undoEmptied
            };
        }
    }
}
