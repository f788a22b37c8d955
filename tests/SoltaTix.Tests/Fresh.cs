using Microsoft.Win32;
using System;
using System.Diagnostics;

/// <summary>
/// Work done in a new application domain. Mono caches the registry per domain: only a fresh one sees what another
/// process wrote, and unloading it saves what it wrote.
/// </summary>
public class Fresh : MarshalByRefObject
{
    public static T In<T>(Func<Fresh, T> use) => In<Fresh, T>(use);

    public static T In<TWorker, T>(Func<TWorker, T> use) where TWorker : MarshalByRefObject
    {
        var domain = AppDomain.CreateDomain("fresh", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            return use((TWorker)domain.CreateInstanceAndUnwrap(typeof(TWorker).Assembly.FullName, typeof(TWorker).FullName));
        }
        finally
        {
            AppDomain.Unload(domain);
        }
    }

    public object GetValue(string key, string name) => Registry.GetValue(key, name, null);

    public bool SetValue(string key, string name, object value)
    {
        Registry.SetValue(key, name, value);
        return true;
    }

    public bool DeleteKey(string key)
    {
        Registry.LocalMachine.DeleteSubKeyTree(key, false);
        return true;
    }

    /// <summary>Runs a program and waits for it; a managed .exe runs under Mono.</summary>
    public static int Run(string folder, string file, string arguments = "")
    {
        using (var process = Process.Start(new ProcessStartInfo(file, arguments) { WorkingDirectory = folder, UseShellExecute = false }))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
