namespace Belnotro.Protocol.Dtos;

/// <summary>Single source of the effective progress figures (begin/finish semantics + work-first default), shared by
/// every surface that exports progress.</summary>
public static class ProgressFigures
{
  /// <summary>The task has begun: an actual start, a declared percent above zero, or finished.</summary>
  public static bool Begun(TaskDto t) => t.ActualStart.HasValue || t.PercentComplete.GetValueOrDefault() > 0 || Finished(t);

  /// <summary>The task is finished: an actual finish, or a declared 100 percent.</summary>
  public static bool Finished(TaskDto t) => t.ActualFinish.HasValue || t.PercentComplete.GetValueOrDefault() >= 100;

  /// <summary>Planned length in minutes.</summary>
  public static int Length(TaskDto t) => Math.Max(0, t.DurationMinutes ?? 0);

  /// <summary>Remaining length under the shared work-first rule.</summary>
  public static int Remaining(TaskDto t) =>
    Finished(t) ? 0 : Begun(t) ? Belnotro.Formulas.Progress.Remaining(Length(t), t.RemainingDurationMinutes, t.ActualDurationMinutes, t.PercentComplete) : Length(t);

  /// <summary>Done length under the shared work-first rule (the finished shortcut takes ActualDuration when present,
  /// else planned length).</summary>
  public static int Done(TaskDto t) =>
    Finished(t) ? Math.Max(0, t.ActualDurationMinutes ?? Length(t))
                : Begun(t) ? Belnotro.Formulas.Progress.Done(Length(t), t.RemainingDurationMinutes, t.ActualDurationMinutes, t.PercentComplete)
                           : 0;

  /// <summary>What an exporter writes for progress: the percentage plus the length figures, all from the same computation.</summary>
  public static ProgressExport Export(TaskDto t) => new(
    Percent:     Finished(t) ? 100 : Math.Clamp(t.PercentComplete ?? 0, 0, 100),
    WorkPercent: t.PercentWorkComplete,
    Physical:    t.PhysicalPercentComplete,
    Begun:       Begun(t),
    Finished:    Finished(t),
    Done:        Done(t),
    Remaining:   Remaining(t));
}

/// <summary>Everything an exporter may write about progress, decided once: the percentage, the work and physical
/// percentages as given (null when there was no value), and the length figures.</summary>
public readonly record struct ProgressExport(int Percent, int? WorkPercent, int? Physical, bool Begun, bool Finished, int Done, int Remaining);
