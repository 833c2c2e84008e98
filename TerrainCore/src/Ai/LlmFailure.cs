/*
 * Records a failed model call's kind, cause and number of attempts.
 */
using System;

namespace Terrain.Core.Ai;

public sealed record LlmFailure(LlmErrorKind Kind, Exception Error, int Attempts);
