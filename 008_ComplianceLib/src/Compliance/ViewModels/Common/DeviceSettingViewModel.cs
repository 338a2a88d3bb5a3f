/*
 * Shows and edits the current device's settings, from either a connected device or a saved
 * configuration file, as a scrolling list of expander groups, and saves file-mode edits back to
 * disk. Open reads the file details from the device and hooks its change event. Given a
 * ScrollView, Open also builds the groups behind a busy popup; Close unhooks the event and closes
 * each child page that was opened. In file mode, Save first checks for another file with the same
 * name, then for another compliance file, and only then calls DoSave. The duplicate dialogs can
 * finish the save themselves. The Save button's enabled state comes from SetSaveEnabled, which
 * reruns on every device setting change.
 */
namespace Compliance.ViewModels.Common
{
    using System;
    using System.Threading.Tasks;
    using Logging = ComplianceDebug;
    using System.Linq;
    using ComplianceLib.Views.Common;
    using System.Collections.Generic;
    using Xamarin.Forms;
    using Compliance;
    using xamarin = Xamarin.Forms;
    using XFExpander = Syncfusion.XForms.Expander;
    using Compliance.Data;

    public class DeviceSettingViewModel : BaseViewWithBackModel
    {
        /// <summary>
        /// Child views that implement IPage; CreateSetup opens them and Close closes them. The list
        /// is replaced on each rebuild.
        /// </summary>
        private List<Interfaces.IPage> _pages;
        /// <summary>
        /// Scroll container passed to Open as page data; Exp_Expanded scrolls it to the group just
        /// expanded.
        /// </summary>
        private ScrollView mScrollView;

        public DeviceSettingViewModel() : base()
        {
            // The initial title depends on the mode; Open later replaces it with the device name.
            if (CommonDevice.Globals.CurrentDevice.isRealDevice)
            {
                Title = Language.ResX.AppResources.Single_Device_Setup;
            }
            else
            {
                Title = Language.ResX.AppResources.Saved_Configuration_Files;
            }
            // Load is exposed but does nothing here.
            Load = new xamarin.Command(() =>
            {
            });

            // Nothing actually shares the one used by base, so replace it
            Exit = new xamarin.Command(() =>
            {
                if (_pageContainer != null)
                {
                    LoadHomeView(true);
                }
            });

            // Back goes home and pops the main menu for enforcers on a real device, to the single
            // device setup for other users of a real device, and to the saved files list in file
            // mode.
            Back = new Xamarin.Forms.Command(() =>
            {
                if (_pageContainer != null)
                {
                    if (CommonDevice.Globals.CurrentDevice.isRealDevice)
                    {
                        if (ComplianceData.Globals.IsEnforcer)
                        {
                            LoadHomeView(false);

                            var parentModel = ComplianceLib.ViewModels.Menu.Menu.GetMenu(ComplianceData.Globals.AccessLevel);
                            // Popup main Menu Modal
                            _pageContainer.PopupContent(PageFactory.Instance.GetView<ComplianceLib.Views.Menu.MenuView>(), parentModel);
                        }
                        else
                        {
                            _pageContainer.LoadContent(PageFactory.Instance.GetView<SingleDeviceSetup>() );
                        }
                        // We should go to single device setup
                    }
                    else
                    {
                        _pageContainer.LoadContent(PageFactory.Instance.GetView<SettingFiles>());
                    }
                }
            });
            // For a real device no file checks run and newfile stays false, so the change summary
            // is shown. In file mode, a duplicate name stops the command here, and so does another
            // compliance file when this one is marked for compliance. The dialog those checks
            // raise takes over and may save later.
            Save = new xamarin.Command(async () =>
            {
                bool newfile = false;

                if (!CommonDevice.Globals.CurrentDevice.isRealDevice)
                {
                    if (!await CheckForDuplicateFile())
                    {
                        if (FileFunction.UseForCompliance == false
                            || !await CheckForDuplicateCompliance())
                        {
                            // Captured before DoSave so it reflects the entry as loaded. ID 0
                            // means it was never saved, and the user then gets the saved alert
                            // instead of the change summary.
                            newfile = (CommonDevice.Globals.CurrentDevice.FileIndex.ID == 0);
                            if (!await DoSave())
                            {
                                return;
                            }
                        }
                        else
                        {
                            return;
                        }
                    }
                    else
                    {
                        return;
                    }
                }

                if (!newfile)
                {
                    _pageContainer.LoadContent(PageFactory.Instance.GetView<ChangeSummary>());
                }
                else
                {
                    Compliance.Popups.UserAlerts.AlertUserWait(Language.ResX.AppResources.SettingsFileSaved);
                }
            }, () =>
            {
                // CanExecute reads SaveEnabled; its setter calls ChangeCanExecute so the button
                // follows it.
                return SaveEnabled;
            });
            // Keeps NotBusy in step with IsBusy for bindings.
            PropertyChanged += DeviceSettingViewModel_PropertyChanged;
        }

        /// <summary>
        /// Looks up index entries with this device type and file name; any entry other than the
        /// loaded one counts as a duplicate. Example: a file loaded with ID 5 that finds only ID 5
        /// passes, but an entry with ID 7 raises the overwrite dialog and returns true. A new file
        /// has ID 0, so any stored match is a duplicate.
        /// </summary>
        private async Task<bool> CheckForDuplicateFile()
        {
            List<FileIndex> l = await FileIndex.GetFiles(CommonDevice.Globals.CurrentDevice.DeviceType,FileFunction.FileName);
            if ( l != null && l.Count > 0)
            {
                // We found an entry for this file
                // Check if it is for this device and its not the one we loaded
                foreach (FileIndex file in l)
                {
                    if ( file.ID != CommonDevice.Globals.CurrentDevice.FileIndex.ID)
                    {
                        // Duplicate file
                        Logging.Log.Debug("Device already has file: " + file.Name);
                        // The dialog runs on its own; returning true ends the Save command and
                        // leaves any save to the dialog's confirm action.
                        HandleDuplicateFilename(file);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Scans this device type's entries fetched with the true flag. It skips the entry being
        /// saved (same ID) and any entry with the file name being saved. If one remains, the last
        /// one found goes to the dialog and the method returns true. When the count is zero, the
        /// method returns false without fetching the list.
        /// </summary>
        private async Task<bool> CheckForDuplicateCompliance()
        {
            FileIndex complianceFile = null;
            if ( await FileIndex.CountFiles(CommonDevice.Globals.CurrentDevice.DeviceType, true) > 0)
            {
                foreach (var file in await FileIndex.GetFiles(CommonDevice.Globals.CurrentDevice.DeviceType, true))
                {
                    if ( file.ID != CommonDevice.Globals.CurrentDevice.FileIndex.ID)
                    {
                        if ( file.Name != FileFunction.FileName)
                        {
                            complianceFile = file;
                        }
                    }
                }
                if ( complianceFile != null)
                {
                    Logging.Log.Debug("Device already has compliance file: " + complianceFile.Name);
                    HandleDuplicateCompliance(complianceFile);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// On confirm, clears the compliance flag on the other file and saves that entry before
        /// saving this one, so the flag moves from that file to this one. Cancel changes nothing.
        /// </summary>
        private void HandleDuplicateCompliance(ComplianceInterfaces.IFileIndex compliance)
        {
            Compliance.Popups.UserAlerts.DecisionUser(String.Format(Language.ResX.AppResources.AlreadyComplianceFile, compliance.Name), () =>
            {
                // Cancel
                return;
            }, async () =>
            {
                // Clear compliance
                bool newfile = CommonDevice.Globals.CurrentDevice.FileIndex.ID == 0;
                compliance.UseForCompliance = false;
                await compliance.Save();

                if (await DoSave())
                {
                    if (newfile)
                    {
                        Compliance.Popups.UserAlerts.AlertUserWait(Language.ResX.AppResources.SettingsFileSaved);
                    }
                    else
                    {
                        _pageContainer.LoadContent(PageFactory.Instance.GetView<ChangeSummary>());
                    }

                }
            });
        }

        /// <summary>
        /// On confirm, takes the existing entry's ID so the save targets that entry instead of the
        /// one that was loaded.
        /// </summary>
        private void HandleDuplicateFilename(ComplianceInterfaces.IFileIndex file)
        {
            Compliance.Popups.UserAlerts.DecisionUser(String.Format(Language.ResX.AppResources.DuplicateFile, FileFunction.FileName), () =>
            {
                // Cancel
                return;
            }, async () =>
            {
                CommonDevice.Globals.CurrentDevice.FileIndex.ID = file.ID;

                // With the ID now matching the existing entry, the compliance check skips that
                // entry. If another compliance file remains, that dialog handles the save instead.
                if (FileFunction.UseForCompliance)
                {
                    // We have already checked for the a compliance file
                    if (await CheckForDuplicateCompliance())
                    {
                        return;
                    }
                }
                // Save
                if (await DoSave())
                {
                    Compliance.Popups.UserAlerts.AlertUserWait(Language.ResX.AppResources.SettingsFileSaved);
                }
            });
        }

        /// <summary>
        /// Copies the name, description and compliance flag from the file details into the device
        /// and its index entry. It then writes the settings as XML into a folder named after the
        /// device's setting name, stores the path and saves the index entry.
        /// </summary>
        private async Task<bool> DoSave()
        {
            CommonDevice.Globals.CurrentDevice.FileName = FileFunction.FileName;
            CommonDevice.Globals.CurrentDevice.Description = FileFunction.Description;
            CommonDevice.Globals.CurrentDevice.FileIndex.Name = FileFunction.FileName;
            CommonDevice.Globals.CurrentDevice.FileIndex.Description = FileFunction.Description;
            CommonDevice.Globals.CurrentDevice.FileIndex.UseForCompliance = FileFunction.UseForCompliance;

            string rootDir = DependencyService.Get<ComplianceInterfaces.IPathProvider>().DortetiaFolder;
            // Files are grouped per setting name, e.g.
            // root/Dortetia/Configs/<SettingName>/name.xml.
            string filePath = System.IO.Path.Combine(rootDir, "Dortetia", "Configs", CommonDevice.Globals.CurrentDevice.SettingName);
            // Creates the per-setting folder on first use so the write has a target.
            if (!System.IO.Directory.Exists(filePath))
            {
                System.IO.Directory.CreateDirectory(filePath);
            }
            filePath = System.IO.Path.Combine(filePath, FileFunction.FileName);
            // Adds the extension only when it is missing: "cfg" becomes "cfg.xml", and "cfg.xml"
            // stays as it is.
            if (!filePath.EndsWith(".xml"))
            {
                filePath += ".xml";
            }
            bool success = await CommonDevice.Globals.CurrentDevice.SaveSettings(filePath);
            // The path and index entry are saved even when SaveSettings failed; the result only
            // decides the alert and the return value.
            CommonDevice.Globals.CurrentDevice.FileIndex.FullPath = filePath;
            await CommonDevice.Globals.CurrentDevice.FileIndex.Save();

            Logging.Log.Debug("Saved file " + FileFunction.FileName + " with file index ID " + CommonDevice.Globals.CurrentDevice.FileIndex.ID.ToString());

            if (!success)
            {
                Compliance.Popups.UserAlerts.AlertUserWait(Language.ResX.AppResources.FailedToSaveSettings);
            }
            return success;
        }

        private void DeviceSettingViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // NotBusy is derived from IsBusy, so its change is raised alongside.
            if (e.PropertyName.Equals("IsBusy"))
            {
                OnPropertyChanged("NotBusy");
            }
        }

        /// <summary>
        /// Must run before the view is used: it sets FileFunction, which SetSaveEnabled reads in
        /// file mode, and subscribes to setting changes, which Close removes.
        /// </summary>
        public override void Open(Interfaces.IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
            Title = CommonDevice.Globals.CurrentDevice.Name;
            if ( !CommonDevice.Globals.CurrentDevice.isRealDevice)
            {
                FileFunction = CommonDevice.DeviceIdentification.GetDeviceMessage<CommonComms.FileFunction>(CommonDevice.Globals.CurrentDevice);
            }
            SetSaveEnabled(CommonDevice.Globals.CurrentDevice);
            CommonDevice.Globals.CurrentDevice.SettingChanged += CurrentDevice_SettingChanged;
            AllowRefresh = false;
            // An empty property name tells bindings that every property changed, so all of them
            // refresh at once.
            OnPropertyChanged(string.Empty);
            if ( page_data != null)
            {
                // A true flag opens the view without building the groups; any other non-null value
                // must be a ScrollView, or the cast throws.
                if (page_data is bool && (bool)page_data == true)
                {
                    return;
                }
                mScrollView = (ScrollView)page_data;
                // Empties the previous groups while the new ones are built.
                mScrollView.Content = new StackLayout();
                BuildScreen(mScrollView);
            }
        }

        /// <summary>
        /// Builds one expander per setup group that passes the filters, then swaps them in on the
        /// main thread. A group is skipped when it is for real devices only in file mode, for files
        /// only on a real device, not visible for this model, or factory-only without factory
        /// access.
        /// </summary>
        private async void CreateView(ScrollView container)
        {
            AllowRefresh = true;
            IsBusy = true;
            StackLayout stack = new StackLayout() { Orientation = StackOrientation.Vertical, VerticalOptions = new LayoutOptions { Expands = true, Alignment = LayoutAlignment.Fill } };
            // A fresh list, so Close only closes pages from this build.
            _pages = new List<Interfaces.IPage>();

            // Recreate controls from scratch
            foreach (ComplianceInterfaces.IDeviceSetupGroup s in CommonDevice.Globals.CurrentDevice.Setup)
            {
                if (s.isVisibleForRealDeviceOnly && CommonDevice.Globals.CurrentDevice.isRealDevice == false)
                {
                    continue;
                }

                if (s.isVisibleForFileOnly && CommonDevice.Globals.CurrentDevice.isRealDevice == true)
                {
                    continue;
                }
                if (s.isVisibleForModel(CommonDevice.Globals.CurrentDevice))
                {
                    if (s.isVisibleForFactoryOnly && !ComplianceData.Globals.IsFactoryAccess)
                    {
                        continue;
                    }
                    View v = CreateSetup(s, _pageContainer);
                    stack.Children.Add(v);
                }
            }
            // The content assignment and the busy flag are marshalled to the main thread.
            await Xamarin.Forms.Device.InvokeOnMainThreadAsync(() =>
            {
                container.Content = stack;
                IsBusy = false;
            });
        }

        /// <summary>
        /// Wraps one group in an expander with a 40-unit header grid holding the group title. The
        /// body holds the group's own view, or a placeholder label when the group returns none.
        /// Views that implement IPage are opened with the page container and current device, then
        /// kept for Close.
        /// </summary>
        private View CreateSetup(ComplianceInterfaces.IDeviceSetupGroup s, Interfaces.IPageContainer pageContainer)
        {
            Logging.Log.Debug("Creating setup " + s.Title);

            // Create expander shell
            var container = new XFExpander.SfExpander();
            // Expanding a group scrolls it into view through Exp_Expanded.
            container.Expanded += Exp_Expanded;

            // The header needs a control to use the background as a highlight color
            var header = new Grid
            {
                HeightRequest = 40
            };
            // Add a label in the center for the header text
            var headerTitle = new Label
            {
                Style = (Application.Current.Resources["whiteLabel"] as Style),
                HorizontalTextAlignment = TextAlignment.Start,
                VerticalTextAlignment = TextAlignment.Center,
                // Get title from the group
                Text = s.Title,
            };
            header.Children.Add(headerTitle);
            container.Header = header;
            StackLayout stack = new StackLayout { Orientation = StackOrientation.Vertical, VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand, Padding = new Thickness(0, 6, 0, 6) };

            // The specific view will gather settings
            ContentView t = s.CreateView(CommonDevice.Globals.CurrentDevice, container);
            if (t == null)
            {
                var notFound = new Label
                {
                    Style = (Application.Current.Resources["whiteLabel"] as Style),
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    // Get title from the group
                    Text = "View not defined for " + s.Title,
                };
                stack.Children.Add(notFound);
            }
            else
            {
                Logging.Log.Debug("Created view " + t.GetType().Name);
                stack.Children.Add(t);
                if (t is Interfaces.IPage)
                {
                    Logging.Log.Debug("Open view " + t.GetType().Name);
                    ((t as Interfaces.IPage)).Open(pageContainer, CommonDevice.Globals.CurrentDevice);
                    Logging.Log.Debug("Opened view " + t.GetType().Name);
                    _pages.Add(t as Interfaces.IPage);
                }
            }

            container.Content = stack;
            return container;
        }

        private void Exp_Expanded(object sender, XFExpander.ExpandedAndCollapsedEventArgs e)
        {
            // Scrolls without animation so the expanded body starts at the top of the visible
            // area.
            mScrollView.ScrollToAsync((sender as XFExpander.SfExpander).Content, ScrollToPosition.Start, false);
        }

        /// <summary>
        /// Shows a busy popup whose work callback runs CreateView. CreateView runs up to its first
        /// await before returning, so AllowRefresh is reset once the groups are built, while the
        /// main-thread swap may still be pending.
        /// </summary>
        private void BuildScreen(ScrollView container)
        {
            IsBusy = true;
            ComplianceLib.Popups.Busy.ShowBusy(Language.ResX.AppResources.DeviceSettings,
                Language.ResX.AppResources.BuildingScreen,
               (obj, progress) =>
               {
                   CreateView(container);
                   AllowRefresh = false;
                   return true;
               }, (obj) =>
               {
               },
               (obj) =>
               {
               }, this);
        }

        /// <summary>
        /// Name, description and compliance flag of the file being edited; Open sets it only in
        /// file mode.
        /// </summary>
        private CommonComms.FileFunction FileFunction { get; set; }

        public Command Load { get; set; }

        private bool _AllowRefresh;

        /// <summary>
        /// CreateView sets it true while building the groups, and the busy callback and Open set it
        /// back to false.
        /// </summary>
        public bool AllowRefresh
        {
            get { return _AllowRefresh; }
            set
            {
                SetProperty(ref _AllowRefresh, value, "AllowRefresh");
            }
        }

        /// <summary>
        /// Posted to the main thread. File mode needs both a name and a description, so a name of
        /// "cfg" with an empty description disables Save. A real device enables Save once it has
        /// any pending change.
        /// </summary>
        private void SetSaveEnabled(ComplianceInterfaces.IDevice device)
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
            {
                if (device.isRealDevice == false)
                {
                    SaveEnabled = !(String.IsNullOrEmpty(FileFunction.FileName) || String.IsNullOrEmpty(FileFunction.Description));
                    return;
                }

                SaveEnabled = device.Changes.Count > 0;
            });
        }

        /// <summary>
        /// Raised by the current device on each setting change, so Save follows edits as they
        /// happen.
        /// </summary>
        private void CurrentDevice_SettingChanged(ComplianceInterfaces.IDevice device)
        {
            SetSaveEnabled(device);
        }

        /// <summary>
        /// Undoes Open: removes the change handler and closes each child page opened in
        /// CreateSetup.
        /// </summary>
        public override void Close()
        {
            base.Close();
            CommonDevice.Globals.CurrentDevice.SettingChanged -= CurrentDevice_SettingChanged;
            if (_pages != null)
            {
                foreach (Interfaces.IPage p in _pages)
                {
                    p.Close();
                }
            }
        }

        private bool _SaveEnabled;
        public bool SaveEnabled
        {
            get
            {
                return _SaveEnabled;
            }
            set
            {
                // Update the save button enabled value
                SetProperty(ref _SaveEnabled, value, "SaveEnabled");
                // Save's CanExecute reads this value, so the command is asked again after every
                // change.
                Save.ChangeCanExecute();
            }
        }

        public Command Save { get; set; }

        /// <summary>
        /// Inverse of IsBusy for bindings; setting it sets IsBusy.
        /// </summary>
        public bool NotBusy
        {
            get
            {
                return !IsBusy;
            }
            set
            {
                IsBusy = !value;
            }
        }
    }
}
