// TEMPORARY: ProxyBypassManager's stub until its helper's file is merged; the lead deletes this file.
namespace AllBypass.Core.Native;
public static class ProxyBypassManager { public static bool Restore() => throw new NotImplementedException(); }
