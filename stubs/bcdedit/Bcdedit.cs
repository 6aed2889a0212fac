// Stand-in for Windows' bcdedit.exe: the current boot entry's testsigning setting, kept in the
// registry (Mono's, rooted where MONO_REGISTRY_PATH says) under HKLM\SOFTWARE\BcdeditStandIn.
using System;
using Microsoft.Win32;

static class Bcdedit
{
    const string Key = @"SOFTWARE\BcdeditStandIn";

    static int Main(string[] args)
    {
        string a = string.Join(" ", args).ToLowerInvariant();
        if (a == "/enum {current}")
        {
            object on;
            using (var k = Registry.LocalMachine.OpenSubKey(Key))
                on = k == null ? null : k.GetValue("testsigning");
            Console.WriteLine("Windows Boot Loader");
            Console.WriteLine("-------------------");
            Console.WriteLine("identifier              {current}");
            Console.WriteLine("testsigning             " + ("Yes".Equals(on) ? "Yes" : "No"));
            return 0;
        }
        if (a == "/set testsigning on" || a == "/set testsigning off")
        {
            using (var k = Registry.LocalMachine.CreateSubKey(Key))
                k.SetValue("testsigning", a.EndsWith(" on") ? "Yes" : "No");
            Console.WriteLine("The operation completed successfully.");
            return 0;
        }
        Console.WriteLine("The parameter is incorrect.");
        return 1;
    }
}
