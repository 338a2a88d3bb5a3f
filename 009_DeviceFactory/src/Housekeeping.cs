/*
 * Deletes certificate and log session files, and event log entries, that are older than thirty
 * days, but only when the AutoData setting is on. Constructing the instance starts a repeating
 * daily timer, so reading Instance once is enough to schedule the job. Each tick calls
 * RunHousekeeping, which walks the Factory registry to find each device's files.
 */
using System;
using System.IO;
using ComplianceInterfaces;
using Compliance.Data;
using Xamarin.Forms;
using ComplianceDebug;

namespace DeviceFactory
{
    public class Housekeeping
    {

        static Housekeeping _instance;

        public static Housekeeping Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Housekeeping();
                }
                return _instance;
            }

        }

        public Housekeeping()
        {
            // The first run happens one day after construction, not at once; returning true keeps
            // the timer repeating.
            Xamarin.Forms.Device.StartTimer(new TimeSpan(24,0,0), () => {
                RunHousekeeping();
                return true;
            });

        }

        /// <summary>
        /// The setting is read again on each run, so switching AutoData off stops deletion from the
        /// next tick.
        /// </summary>
        public async void RunHousekeeping()
        {
            var config = new Configuration();

            if (await config.GetSettingAsBool (Configuration.SettingTypes.CACHE_DATA))
            {
                var cut_off_date = DateTime.Now.Subtract (new TimeSpan (30, 0, 0, 0));

                Log.Debug ("Flushing data older than "+cut_off_date.ToString("dd MMM yyy HH:mm:ss"));
                DeleteOldCertificates(cut_off_date);
                DeleteOldEventLogs (cut_off_date);
            }
        }

        void DeleteOldEventLogs (DateTime cut_off_date)
        {
            EventLog.DeleteOlder (cut_off_date);
        }
        void DeleteOldCertificates (DateTime cut_off_date)
        {
            foreach (var dev in Factory.Instance.Devices)
            {
                // For families with models, only the numbered entries are scanned and the base
                // entry is skipped; a family without models is scanned through its base entry.
                if (dev.HasModels == false || dev.DeviceModel != 0)
                {
                    var cals = DependencyService.Get<ISave>().ReadCertificateFiles(dev.SettingName);
                    foreach (string file in cals)
                    {
                        // Each file has its own try, so a file whose date cannot be read or that
                        // cannot be deleted is logged and the loop moves on.
                        try
                        {
                            var cal_info = new CalCertificatesInfo(dev, dev.Name, file);
                            if (cal_info.Date < cut_off_date)
                            {
                                Log.Debug ("Deleting "+file);
                                File.Delete(file);
                            }

                        }
                        catch (Exception exp)
                        {
                            Log.Error ("Failed to housekeep "+file+" : "+exp.Message);
                        }
                    }

                    var sessions = DependencyService.Get<ISave>().ReadLogSessionFiles(dev.SettingName);
                    foreach (string file in sessions)
                    {
                        try
                        {
                            var session_info = new CalCertificatesInfo(dev, dev.Name, file);
                            if (session_info.Date < cut_off_date)
                            {
                                Log.Debug ("Deleting "+file);
                                File.Delete(file);
                            }

                        }
                        catch (Exception exp)
                        {
                            Log.Error ("Failed to housekeep "+file+" : "+exp.Message);
                        }
                    }
                
                }

            }
        }
    }
}
