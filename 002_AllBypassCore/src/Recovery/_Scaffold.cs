// TEMPORARY signatures so the tree compiles; the Recovery helper replaces this file.
namespace AllBypass.Core.Recovery;
public static class RestoreEngine { public static string RestoreFromState(string? statePath, bool force) => throw new NotImplementedException(); }
