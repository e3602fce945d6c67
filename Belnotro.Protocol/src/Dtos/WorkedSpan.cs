/*
 * One worked interval from Start to Finish; By and Was are optional.
 */
using System;

namespace Belnotro.Protocol.Dtos;

public sealed record WorkedSpan(DateTime Start, DateTime Finish, string? By = null, DateTime? Was = null);
