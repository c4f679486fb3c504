/*
 * Outcome of an export: whether it succeeded, plus its findings.
 */
using Cyravan.Core;

namespace Cyravan.Render.Windows;

public sealed record ExportResult(
    bool Succeeded,
    IReadOnlyList<Finding> Findings);
