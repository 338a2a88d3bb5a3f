/*
 * Lists the calibration certificate files stored for each known instrument, so the user can select
 * several to share or pick one to view. Open either reloads the list behind a busy popup with
 * progress, or, when given true as page data, keeps the current list and only rechecks selections.
 * ShowCertificate passes true when going back to a list it was opened from. Each certificate
 * reports selection changes through IFileSelectedListener, which updates IsCertificateSelected and
 * with it whether SendCertificates can run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Compliance;
using Compliance.ViewModels;
using Xamarin.Forms;

using ComplianceInterfaces;
using CommonDevice;
using DeviceFactory;
using USBComms;

using ComplianceLib.ViewModels.CalAndBump;
using ComplianceLib.Reporter;


namespace ComplianceLib.ViewModels.Certificates
{
    public class CalCertificates : BaseViewWithBackModel,IFileSelectedListener
    {
        public Command GenerateTest { get; set; }
        public Command SendCertificates { get; set; }

        public CalCertificates ()
        {
            Title = Language.ResX.AppResources.Calibration_Certificates;
            isOpen = false;

            Exit = new Command ( () => { LoadHomeView (true); });
            // Goes home, then pops up the menu for the current access level on top.
            Back = new Command ( () => {
                LoadHomeView (false);
                List<ComplianceLib.ViewModels.Menu.MenuItem> menu = ComplianceLib.ViewModels.Menu.Menu.GetMenu(ComplianceData.Globals.AccessLevel);
                _pageContainer.PopupContent(PageFactory.Instance.GetView<Views.Menu.MenuView>(), menu);
            });
            // Shares only the file paths of selected certificates; the second lambda lets the
            // command run only while IsCertificateSelected is true.
            SendCertificates = new Command ( async () => {
                List<string> files = new List<string>();
                foreach (CalCertificatesInfo cert in _certificates)
                {
                    if (cert.Selected)
                        files.Add(cert.FilePath);
                }
                await Helpers.Share.ShareFiles(files.ToArray(), Language.ResX.AppResources.Calibration_Certificates);
            }, () => { return IsCertificateSelected; });

            //Test for certificate creation
            GenerateTest = new Command(async () => {
                // Builds a fixed result with two sensors, each holding a zero and a span1 point,
                // and hands it to the certificate creator.
                CalResultInfo calResult = new CalResultInfo();
                calResult.CarriedOutBy = "Alex Sample";
                calResult.AudioAlarmCheck = true;
                calResult.VibrationAlarmCheck = true;
                calResult.VisibleAlarmCheck = true;
                calResult.VisualInspection = false;


                {
                    CalResultSensor sensor = new CalResultSensor();
                    sensor.Sensor = 0;
                    sensor.Label = "O₂";
                    sensor.CalibrationDone = "zero,span1";
                    sensor.Number = "1";


                    {
                        CalResultPoint calPoint = new CalResultPoint();
                        // FirstOrDefault gives null when no gas bottles are stored, so the point
                        // then carries no bottle.
                        calPoint.Bottle = (await Compliance.Data.GasBottle.LoadAll()).FirstOrDefault();
                        calPoint.CalStep = CommonDevice.CalSteps.Zero;
                        calPoint.PreCalValue = 1500;
                        calPoint.Value = 2090;
                        sensor.CalResultPoints.Add(calPoint);
                    }


                    {
                        CalResultPoint calPoint = new CalResultPoint();
                        calPoint.Bottle = (await Compliance.Data.GasBottle.LoadAll()).FirstOrDefault();
                        calPoint.CalStep = CommonDevice.CalSteps.Span1;
                        calPoint.PreCalValue = 1400;
                        calPoint.Value = 1800;
                        sensor.CalResultPoints.Add(calPoint);
                    }

                    calResult.Sensors.Add(sensor);
                }


                {
                    CalResultSensor sensor = new CalResultSensor();
                    sensor.Sensor = 1;
                    sensor.Label = "NH₃";
                    sensor.CalibrationDone = "zero,span1";
                    sensor.Number = "2";


                    {
                        CalResultPoint calPoint = new CalResultPoint();
                        calPoint.Bottle = (await Compliance.Data.GasBottle.LoadAll()).FirstOrDefault();
                        calPoint.CalStep = CommonDevice.CalSteps.Zero;
                        calPoint.PreCalValue = 10;
                        calPoint.Value = 0;
                        sensor.CalResultPoints.Add(calPoint);
                    }


                    {
                        CalResultPoint calPoint = new CalResultPoint();
                        calPoint.Bottle = (await Compliance.Data.GasBottle.LoadAll()).FirstOrDefault();
                        calPoint.CalStep = CommonDevice.CalSteps.Span1;
                        calPoint.PreCalValue = 14;
                        calPoint.Value = 10;
                        sensor.CalResultPoints.Add(calPoint);
                    }

                    calResult.Sensors.Add(sensor);
                }

                CalCertificateCreator calCertificateCreator = new CalCertificateCreator(calResult);

                calCertificateCreator.CreateCertificate(true);
            });
        }

        /// <summary>
        /// True between Open and Close; LoadCertificateList stops early when it is false.
        /// </summary>
        bool isOpen;

        public override void Open(Compliance.Interfaces.IPageContainer pageContainer, object page_data)
        {
            base.Open (pageContainer, page_data);
            isOpen = true;
            // ShowCertificate passes true when it was opened from this list, so the existing list
            // and its selections are kept; any other page data reloads.
            if (page_data!=null && page_data is bool && (bool)page_data)
                CheckSelections();
            else
            {
                // Cleared before loading so no stale entries show; the busy popup runs
                // LoadCertificateList with a progress reporter and raises a full property refresh
                // when it finishes.
                _certificates = null;
                Popups.Busy.ShowBusy(Language.ResX.AppResources.Calibration_Certificates, Language.ResX.AppResources.Reading_Calibration_Certificates,(object obj, IProgress<double> progress) => { LoadCertificateList(progress); return true; }, (object obj) => { OnPropertyChanged (""); }, (object obj) => { }, _SelectedCertificate );
                OnPropertyChanged(string.Empty);
            }

            // Clearing the selection means tapping the same certificate again still counts as a
            // change and opens it.
            SelectedCertificate = null;
        }

        public override void Close ()
        {
            base.Close();
            isOpen = false;
        }


        ComplianceInterfaces.CalCertificatesInfo _SelectedCertificate;

        public ComplianceInterfaces.CalCertificatesInfo SelectedCertificate
        {
            get { return _SelectedCertificate; }
            set 
            { 
                // SetProperty returns true only when the value changed, so assigning the same
                // certificate again does nothing.
                if (SetProperty<ComplianceInterfaces.CalCertificatesInfo>(ref _SelectedCertificate, value))
                {
                    // We need to run this after completing this handler otherwise it 
                    // generates an expception because the list is still in use
                    if (_SelectedCertificate!=null)
                        Device.StartTimer(new TimeSpan(0, 0, 0, 0, 100),
                            () => {
                                // FromList makes ShowCertificate come back here with true instead
                                // of going home.
                                _SelectedCertificate.FromList = true;
                                _pageContainer.LoadContent(new Views.Certificates.ShowCertificate(), _SelectedCertificate);
                                return false; });
                }
            }
        }

        /// <summary>
        /// Makes two passes over the factory devices: the first only counts files so progress can
        /// be reported as a fraction, the second builds the entries.
        /// </summary>
        void LoadCertificateList(IProgress<double> progress)
        {
            // The list is created before the open check, so a closed page leaves an empty list
            // rather than null.
            _certificates = new List<ComplianceInterfaces.CalCertificatesInfo>();
            if (isOpen == false) return;

            //used to configure progress
            int complete = 0;
            int count = 0;


            //get the total count of records to process
            //so we can determine our % complete
            foreach (IDevice instrument in Factory.Instance.Devices)
            {
                //if the instrument has models, only get certs 
                //for models other than model 0
                if (instrument.HasModels == false || instrument.DeviceModel != 0)
                    count += DependencyService.Get<ISave>().ReadCertificateFiles(instrument.SettingName).Count;
            }

            //load the list of certificates from the devices
            foreach (IDevice instrument in Factory.Instance.Devices)
            {
                //if the instrument has models, only get certs 
                //for models other than model 0
                if (instrument.HasModels == false || instrument.DeviceModel != 0)
                {
                    List<string> certs = DependencyService.Get<ISave>().ReadCertificateFiles(instrument.SettingName);
                    foreach (string scert in certs)
                    {
                        try
                        {
                            CalCertificatesInfo cert = new CalCertificatesInfo(instrument, instrument.Name, scert);
                            cert.Listener = this;
                            _certificates.Add(cert);
                        }
                        catch (Exception ex)
                        {
                            // A file that cannot be parsed is logged and left out, but still
                            // counted so progress still reaches 1.
                            ComplianceDebug.Log.Error("Failed to parse filename: " + ex.Message);
                        }
                        complete++;
                        // Progress is complete over count, for example the third of four files
                        // reports 0.75; the count check avoids dividing by zero.
                        if (count > 0)
                            progress.Report((double)complete / (double)count);
                    }
                }

            }
        }


        bool _IsCertificateSelected;

        public bool IsCertificateSelected
        {
            get { return _IsCertificateSelected; }
            set 
            {
                if (SetProperty<bool>(ref _IsCertificateSelected, value))
                {
                    // Re-evaluates the command's can-execute so the share button enables or
                    // disables with the selection.
                    SendCertificates.ChangeCanExecute();
                }
            }
        }

        /// <summary>
        /// Any selected entry enables sharing; it reads _certificates as they stand, which are kept
        /// when returning from ShowCertificate.
        /// </summary>
        void CheckSelections()
        {
            int count = 0;
            foreach (CalCertificatesInfo cert in _certificates)
            {
                if (cert.Selected)
                    count++;
            }

            IsCertificateSelected = (count > 0);

        }

        /// <summary>
        /// Called by each certificate, which is given this page as its Listener while the list
        /// loads.
        /// </summary>
        public void FileSelectionChanged(CalCertificatesInfo file, bool selected)
        {
            CheckSelections();
        }

        List<CalCertificatesInfo> _certificates;

        public List<CalCertificatesInfo> Certificates
        {
            get { return _certificates; }
            
            // The setter raises no change notification; the full refresh after loading updates the
            // bindings.
            set { _certificates = value; }
        
        }
    }
}
