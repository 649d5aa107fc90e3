// installutil stand-in: does installutil's part for the service here, where Windows' installutil
// is not, Mono's passes the installer no parameters and Mono's Installer.Commit raises nothing.
// It loads the assembly named last on the command line, creates each Installer marked
// [RunInstaller(true)], hands it the /key=value arguments as Context.Parameters, runs Install and
// then raises the commit events.
// usage: mono installutil.exe /email=... /password=... path/valraTor.exe
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;

static class InstallUtil
{
    static void Main(string[] args)
    {
        Assembly assembly = Assembly.LoadFrom(args[args.Length - 1]);
        foreach (Type type in assembly.GetTypes())
        {
            RunInstallerAttribute marked = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
            if (marked == null || !marked.RunInstaller || !typeof(Installer).IsAssignableFrom(type))
                continue;

            Installer installer = (Installer)Activator.CreateInstance(type);
            // Mono's InstallContext keeps the leading '/' in the key, so it is taken off here.
            installer.Context = new InstallContext(null, Array.ConvertAll(args, arg => arg.TrimStart('/', '-')));
            IDictionary state = new Hashtable();
            installer.Install(state);
            foreach (string commitEvent in new[] { "OnCommitting", "OnCommitted" })
                typeof(Installer).GetMethod(commitEvent, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(installer, new object[] { state });
            Console.WriteLine("Installed " + type.FullName);
        }
    }
}
