/*
 * Immutable records describing setup checks; CheckBundle groups the check, download, verify,
 * install and restart items with the update's install details.
 */
using TelraRo.Core.Setup;

namespace Licensing;

public sealed record CheckItem(string Name, CheckState Status, string Detail, string? Tag = null);

public sealed record InstallInfo(
    string Label,
    string? InstallDir,
    bool Required,
    IReadOnlyList<string> Files);

public sealed record CheckBundle(
    CheckItem Check,
    CheckItem Download,
    CheckItem Verify,
    CheckItem Install,
    CheckItem Restart,
    InstallInfo Update);
