// Stands in for Android starting the app: it launches the activity marked MainLauncher and runs the main thread until Ctrl+C.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.OS;

namespace Host
{
    static class Program
    {
        /// <summary>
        /// Usage: Host [app.dll]. Without an argument the launcher is looked for in the assemblies
        /// beside the host.
        /// </summary>
        static int Main(string[] args)
        {
            Type launcher = args.Length > 0
                ? AndroidHost.FindLauncher(Assembly.LoadFrom(Path.GetFullPath(args[0])))
                : Directory.GetFiles(AppContext.BaseDirectory, "*.dll").Select(FindIn).FirstOrDefault(t => t != null);
            if (launcher == null)
            {
                Console.Error.WriteLine("No activity marked MainLauncher was found.");
                return 1;
            }
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                MainLoop.Stop();
            };
            var context = Application.Context;
            context.StartActivity(new Intent(context, launcher) { Action = "android.intent.action.MAIN" });
            MainLoop.Run();
            return 0;
        }

        static Type FindIn(string path)
        {
            try
            {
                return AndroidHost.FindLauncher(Assembly.LoadFrom(path));
            }
            catch (BadImageFormatException)
            {
                return null;
            }
        }
    }
}
