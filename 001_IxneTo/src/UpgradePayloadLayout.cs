/*
 * Gives the payload file list expected for the previous release. Versions from 1.1.0 use the
 * current layout, and exactly 1.0.1 uses a fixed list of twelve paths. Any other version,
 * including null, throws.
 */
namespace IxneTo;

internal static class UpgradePayloadLayout
{
    internal static IEnumerable<string> For(
        Version? version,
        IEnumerable<string> current) =>
        version >= new Version(1, 1, 0) ? current :
        version == new Version(1, 0, 1) ? ["product/leg_compiler.exe", "product/leg_compiler_native.dll",
            "toolset/leg_compiler.dll", "product/README.md", "product/CHANGELOG.txt",
            "product/LICENSE", "product/THIRD-PARTY-NOTICES.txt", "product/vscode/leg_compiler_vscode_setup.ps1",
            "product/vscode/leg_compiler_vscode_build.ps1", "product/vscode/leg_compiler_vscode_compile.ps1",
            "product/vscode/tasks.json.template", "product/vscode/leg_compiler_vscode.example.json"] :
        throw new InvalidOperationException(
            "Only the qualified 1.0.1 baseline is supported for this transition.");
}
