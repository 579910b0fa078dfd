using System;
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Points the user folders at one temporary folder before any program type reads them. Mono reads
/// HOME once at start, so the vault path, fixed from it, is pointed there as well. Each test class
/// touches Root in its constructor.
/// </summary>
static class Sandbox
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "almera-tests-" + Guid.NewGuid().ToString("N"));

    static Sandbox()
    {
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Directory.CreateDirectory(Root);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, true);
        Static(typeof(Brewery), "Vault").SetValue(null, Path.Combine(Root, "Северный хмель"));
    }

    public static string Data => Path.Combine(Root, "data");

    public static FieldInfo Static(Type type, string name) => type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static);

    public static object Call(Type type, string name, params object[] args)
    {
        try { return type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static).Invoke(null, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }
}
