// Stands in for Android starting the app: it launches the head's MainLauncher activity, puts the detector (NFC and BLE), dock and cloud stand-ins in reach, and runs the main thread until stopped.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Hardware.Usb;
using Android.Nfc;
using Android.OS;
using GasDetector;

namespace Host
{
    static class Program
    {
        /// <summary>
        /// Usage: Host [file.upg] [--cloud-port N]. A .upg file is opened with the app, as when the
        /// user opens it from another app. COMPLIANCE_DETECTOR names the detector's data file.
        /// Commands on stdin: t (tap or take away the detector), p (put the detector in the dock or
        /// lift it out), l (close or open the dock's lid), d (plug or unplug the dock), q (quit).
        /// </summary>
        static int Main(string[] args)
        {
            // The USB and NFC links block pool threads while they read; a tablet has the cores for them.
            ThreadPool.SetMinThreads(16, 16);
            string upg = null;
            int cloudPort = 5080;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--cloud-port" && i + 1 < args.Length)
                    cloudPort = int.Parse(args[++i]);
                else
                    upg = Path.GetFullPath(args[i]);
            }

            Type launcher = AndroidHost.FindLauncher(Assembly.Load("Compliance.Droid"));
            if (launcher == null)
            {
                Console.Error.WriteLine("No activity marked MainLauncher was found.");
                return 1;
            }

            // Where the app keeps its files (Compliance.Data.Database and ComplianceDebug.Debug).
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
            Console.WriteLine("Database: " + Path.Combine(appData, "compliance.db3"));
            Console.WriteLine("Log file: " + ComplianceDebug.Debug.LogFile);

            var cloud = new CloudServer.Server(Path.Combine(appData, "CloudServer"));
            try
            {
                cloud.Start(cloudPort);
                Console.WriteLine("Cloud server: " + cloud.BaseUrl + " (enter it as the server URL in the setup); requests go to " + cloud.LogFile);
            }
            catch (Exception e)
            {
                Console.WriteLine("Cloud server not started (" + e.Message + "); start it with: dotnet run --project stubs/CloudServer -- " + cloudPort);
            }

            var usb = (UsbManager)Application.Context.GetSystemService(Context.UsbService);
            var nfc = ((NfcManager)Application.Context.GetSystemService(Context.NfcService)).DefaultAdapter;
            var dock = new EnforcerDock.Dock();
            usb.Attach(dock.Device);
            bool docked = true;
            Console.WriteLine("Dock: plugged in, lid open");

            Detector detector = Detector.FromEnvironment();
            DetectorTag tag = detector == null ? null : new DetectorTag(detector);
            // The phone's BLE radio, with the detector in its range.
            var radio = new BLERadio.Radio();
            Xamarin.Forms.DependencyService.RegisterSingleton<BLEComms.IBLERadio>(radio);
            if (detector != null)
                radio.Enter(new DetectorRadio(detector));
            Console.WriteLine(detector == null
                ? "Detector: none (set " + Detector.EnvironmentVariable + " to a data file, or pdmpro, sst1, sst4)"
                : "Detector: " + detector.Model + " from " + Environment.GetEnvironmentVariable(Detector.EnvironmentVariable));
            Console.WriteLine("Commands: t tap/take away the detector, p put it in/lift it out of the dock, l close/open the lid, d plug/unplug the dock, q quit");

            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                MainLoop.Stop();
            };
            var input = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    switch (line.Trim())
                    {
                        case "t":
                            if (tag == null)
                                Console.WriteLine("No detector");
                            else if (tag.InField)
                            {
                                tag.Leave(nfc);
                                Console.WriteLine("Detector taken away");
                            }
                            else
                            {
                                tag.Enter(nfc);
                                Console.WriteLine("Detector tapped");
                            }
                            break;
                        case "p":
                            if (tag == null)
                                Console.WriteLine("No detector");
                            else if (dock.Docked == null)
                            {
                                dock.Put(tag, nfc);
                                Console.WriteLine("Detector in the dock");
                            }
                            else
                            {
                                dock.Lift();
                                Console.WriteLine("Detector lifted out of the dock");
                            }
                            break;
                        case "l":
                            dock.LidShut = !dock.LidShut;
                            Console.WriteLine(dock.LidShut ? "Lid closed" : "Lid open");
                            break;
                        case "d":
                            if (docked)
                                usb.Detach(dock.Device);
                            else
                                usb.Attach(dock.Device);
                            docked = !docked;
                            Console.WriteLine(docked ? "Dock plugged in" : "Dock unplugged");
                            break;
                        case "q":
                            MainLoop.Stop();
                            return;
                    }
                }
            }) { IsBackground = true, Name = "Host input" };
            input.Start();

            var context = Application.Context;
            var intent = new Intent(context, launcher) { Action = "android.intent.action.MAIN" };
            if (upg != null)
                intent = new Intent(context, launcher) { Action = Intent.ActionView, Data = Android.Net.Uri.Parse(new Uri(upg).AbsoluteUri) };
            context.StartActivity(intent);
            MainLoop.Run();
            cloud.Dispose();
            return 0;
        }
    }
}
