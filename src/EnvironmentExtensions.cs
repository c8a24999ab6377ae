using System.Reflection;

namespace EvnoRia;

/// <summary>
/// net48 has no Environment.ProcessPath. The launcher copies and moves this path, so it is the
/// launcher's own exe, also under Mono, where the process's main module is the mono runtime.
/// </summary>
static class EnvironmentExtensions
{
    extension(Environment)
    {
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }
}
