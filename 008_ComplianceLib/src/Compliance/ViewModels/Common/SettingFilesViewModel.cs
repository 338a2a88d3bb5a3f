/*
 * Lists saved configuration files for a chosen device type, or for a model when the type has
 * models. From the list the user can open a file, start a new one from defaults, or delete one.
 * Choosing a device clears the model and file and reloads the list, and choosing a model clears
 * the file and reloads. A single isExecuting flag blocks reentry across the file and navigation
 * commands. It feeds each file command's CanExecute, so every change to it is followed by
 * ChangeCanExecute on all three. Open and the end of a delete reset the flag, while opening or
 * adding a file leaves it set as the view moves to the device settings screen.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using Syncfusion.SfDataGrid.XForms;
using Compliance;
using System;
using Compliance.Data;
using xamarin = Xamarin.Forms;
using Logging = ComplianceDebug;

namespace Compliance.ViewModels.Common
{
    public class SettingFilesViewModel : BaseViewWithBackModel
    {
        /// <summary>
        /// Set when a navigation or file command starts; Exit, Back, OpenFile and AddFile never
        /// clear it, so it stays set until Open runs again.
        /// </summary>
        private bool isExecuting;

        public SettingFilesViewModel() : base()
        {
            Title = Language.ResX.AppResources.Saved_Configuration_Files;

            // Guarded so repeated taps navigate only once.
            Exit = new xamarin.Command(() =>
            {
                if ( isExecuting == true)
                {
                    // Exiting, Nothing to do
                    return;
                }
                isExecuting = true;
                LoadHomeView(true);
            });

            Back = new xamarin.Command(() =>
            {
                if ( isExecuting == true)
                {
                    // Alerady going somewhere, nothing to do
                    return;
                }
                isExecuting = true;
                LoadHomeView(false);

                var parentModel = ComplianceLib.ViewModels.Menu.Menu.GetMenu(ComplianceData.Globals.AccessLevel);
                // Popup main Menu Modal
                _pageContainer.PopupContent(PageFactory.Instance.GetView<ComplianceLib.Views.Menu.MenuView>(), parentModel);

            });

            // Loads the chosen file into the resolved device and falls back to defaults when
            // loading fails. It then makes that device current in file mode and opens the device
            // settings view. ClearChanges runs after SetCurrentDevice so the loaded or default
            // values form the baseline.
            OpenFile = new xamarin.Command(async ()=>
            {
                if ( SelectedDevice != null && SelectedFile != null)
                {
                    ComplianceInterfaces.IDevice device = GetDevice;
                    if ( device == null)
                    {
                        // Sanity Check
                        return;
                    }
                    
                    if ( isExecuting == true)
                    {
                        // Reentry, ignore this time
                        return;
                    }
                    isExecuting = true;
                    // Refreshes all three buttons so they grey out while the load runs.
                    OpenFile.ChangeCanExecute();
                    AddFile.ChangeCanExecute();
                    DeleteFile.ChangeCanExecute();                    

                    bool settingsLoaded = await device.LoadSettings(SelectedFile);
                    device.FileName = SelectedFile.Name;
                    // With the entry attached, the duplicate checks in the settings view treat
                    // this entry as the one being edited; its compliance flag is copied into the
                    // device's file details.
                    device.FileIndex = SelectedFile;
                    var f = CommonDevice.DeviceIdentification.GetDeviceMessage<CommonComms.FileFunction>(device);
                    f.UseForCompliance = SelectedFile.UseForCompliance;

                    if ( !settingsLoaded)
                    {
                        // Failed to load , create default. Can still modify and save
                        Logging.Log.Debug("Creating default for " + device.SettingName);
                        device.CreateDefaultSettings();
                    }
                    // No changes yet, this is our baseline
                    device.isRealDevice = false;
                    await CommonDevice.Globals.SetCurrentDevice(device);
                    device.ClearChanges();

                    _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.Common.DeviceSettingView>(), device, false);
                }
            }, ()=>
            {
                // Needs a selected device, a model when one is required, a selected file, and no
                // command in progress.
                return EnableOpenFile && !isExecuting;
            });

            // Starts a new configuration, always from defaults, then opens the same settings view
            // in file mode.
            AddFile = new xamarin.Command(async () =>
            {
                if ( SelectedDevice != null)
                {
                    ComplianceInterfaces.IDevice device = GetDevice;
                    if ( device == null)
                    {
                        // Sanity Check
                        return;
                    }
                    
                    if ( isExecuting == true)
                    {
                        // Reentry, ignore this time
                        return;
                    }
                    isExecuting = true;
                    OpenFile.ChangeCanExecute();
                    AddFile.ChangeCanExecute();
                    DeleteFile.ChangeCanExecute();

                    // Always default case
                    Logging.Log.Debug("Creating default for " + device.SettingName);
                    device.CreateDefaultSettings();
                    // No changes yet, this is our baseline
                    device.isRealDevice = false;
                    await CommonDevice.Globals.SetCurrentDevice(device);
                    device.ClearChanges();                    

                    _pageContainer.LoadContent(PageFactory.Instance.GetView<ComplianceLib.Views.Common.DeviceSettingView>(), device, false);
                }
            }, ()=>
            {
                return EnableAddFile && !isExecuting;
            }
            );

            // Asks for confirmation, then deletes the file on disk and its index entry, clears the
            // selection and reloads the list. If the disk delete throws, the index entry is left
            // in place and the failure alert shows. In either case the guard is released in
            // finally.
            DeleteFile = new xamarin.Command(async () =>
            {
                if ( SelectedDevice != null)
                {
                    if ( GetDevice == null)
                    {
                        // Sanity Check
                        return;
                    }

                    if ( SelectedFile == null)
                    {
                        // No file selected, can't delete
                        return;
                    }
                    
                    if ( isExecuting == true)
                    {
                        // Reentry, ignore this time
                        return;
                    }
                    isExecuting = true;
                    OpenFile.ChangeCanExecute();
                    AddFile.ChangeCanExecute();
                    DeleteFile.ChangeCanExecute();

                    Popups.UserAlerts.DecisionUser(String.Format(Language.ResX.AppResources.DeleteNamedFile, SelectedFile.Name), () =>
                    {
                        // Cancel
                        isExecuting = false;
                        OpenFile.ChangeCanExecute();
                        AddFile.ChangeCanExecute();
                        DeleteFile.ChangeCanExecute();                    
                    }, async () =>
                    {
                        try
                        {
                            System.IO.File.Delete(SelectedFile.FullPath);
                            await FileIndex.Delete(SelectedFile.ID);
                            SelectedFile = null;
                            BuildFileList();
                            Popups.UserAlerts.AlertUserWait(Language.ResX.AppResources.FileDeleted);
                        }
                        catch(Exception e)
                        {
                            Logging.Log.Error("Delete failed: " + SelectedFile.Name,e);
                            Popups.UserAlerts.AlertUserWait(Language.ResX.AppResources.FileDeleteFailed);
                        }
                        finally
                        {
                            isExecuting = false;
                            OpenFile.ChangeCanExecute();
                            AddFile.ChangeCanExecute();
                            DeleteFile.ChangeCanExecute();    
                        }
                    });
                }
            }, ()=>
            {
                // Delete uses the same rule as open, so it needs a selected file.
                return EnableOpenFile && !isExecuting;
            }
            );
        }

        /// <summary>
        /// Resolves the device to act on: the selected type, or the selected model when the type
        /// has models. It returns null when no type is chosen, or when a type with models has no
        /// model chosen yet.
        /// </summary>
        public ComplianceInterfaces.IDevice GetDevice
        {
            get
            {
                if ( SelectedDevice == null)
                {
                    return null;
                }
                ComplianceInterfaces.IDevice device = SelectedDevice;
                if ( SelectedDevice.HasModels)
                {
                    if (SelectedModel == null)
                    {
                        return null;
                    }
                    device = SelectedModel;
                }
                return device;
            }
        }

        public override void Open(Interfaces.IPageContainer pageContainer, object page_data)
        {
            base.Open(pageContainer, page_data);
            
            // Clears any guard left set by an earlier navigation away from this page.
            isExecuting = false;

            _FileOptions = new List<FileIndex>();
            // No file selected
            SelectedFile = null;
            OpenFile.ChangeCanExecute();
            AddFile.ChangeCanExecute();
            DeleteFile.ChangeCanExecute();    

            // Reset combo box
            xamarin.Device.StartTimer(new System.TimeSpan(0,0,0,0,5), ()=>
            {
                // This is null by default
                SelectedDevice = null;
                // Returning false stops the timer, so the reset runs once.
                return false;
            });
        }

        public List<ComplianceInterfaces.IDevice> DeviceOptions
        {
            get
            {
                return DeviceFactory.Factory.Instance.DeviceTypes;
            }
        }

        public List<ComplianceInterfaces.IDevice> ModelOptions
        {
            get
            {
                if ( SelectedDevice != null && SelectedDevice.HasModels)
                {
                    return DeviceFactory.Factory.Instance.GetDeviceModels(SelectedDevice);
                }
                // An empty list, not null, when no device is chosen or it has no models.
                return new List<ComplianceInterfaces.IDevice>();
            }
        }

        public bool HasModels
        {
            get
            {
                if ( SelectedDevice != null && SelectedDevice.HasModels)
                {
                    return true;
                }
                return false;
            }
        }

        private ComplianceInterfaces.IDevice _SelectedDevice;
        public ComplianceInterfaces.IDevice SelectedDevice
        {
            get
            {
                return _SelectedDevice;
            }
            set
            {
                // Side effects run only when SetProperty reports a change. Clearing the model
                // before BuildFileList keeps GetDevice from resolving to a model of the previous
                // type.
                if ( SetProperty(ref _SelectedDevice, value))
                {
                    SelectedModel = null;
                    SelectedFile = null;
                    BuildFileList();
                    OnPropertyChanged("EnableOpenFile");
                    OnPropertyChanged("SelectedDeviceLabel");
                    OnPropertyChanged("ModelOptions");
                    OnPropertyChanged("HasModels");
                    OnPropertyChanged("SelectedModelLabel");
                    OnPropertyChanged("SelectedModelLongName");
                    OnPropertyChanged("IsFileListVisible");
                    OpenFile.ChangeCanExecute();
                    AddFile.ChangeCanExecute();
                    DeleteFile.ChangeCanExecute();
                }
            }
        }

        private ComplianceInterfaces.IDevice  _SelectedModel;
        public ComplianceInterfaces.IDevice  SelectedModel
        {
            get
            {
                return _SelectedModel;
            }
            set
            {

                // A new model clears the file and reloads the list for that model.
                if ( SetProperty(ref _SelectedModel, value))
                {
                    SelectedFile = null;
                    BuildFileList();
                    OnPropertyChanged("EnableOpenFile");
                    OnPropertyChanged("IsFileListVisible");
                    OnPropertyChanged("SelectedModelLabel");
                    OnPropertyChanged("SelectedModelLongName");
                    OpenFile.ChangeCanExecute();
                    AddFile.ChangeCanExecute();
                    DeleteFile.ChangeCanExecute();
                }
            }
        }

        public bool EnableOpenFile
        {
            get
            {
                if ( SelectedDevice == null)
                {
                    return false;
                }  

                // If device has models and none selected, then disable
                if ( SelectedDevice.HasModels && SelectedModel == null)
                {
                    return false;
                }

                return (SelectedFile != null);
            }
        }

        public bool EnableAddFile
        {
            get
            {
                // True once GetDevice resolves; a new file needs no selected file.
                return (GetDevice != null);
            }
        }

        public string SelectedDeviceLabel
        {
            get
            {
                if ( SelectedDevice == null)
                {
                    return "";
                }
                return SelectedDevice.Name;
            }
        }

        public string SelectedModelLabel
        {
            get
            {
                if ( SelectedModel == null)
                {
                    return "";
                }
                return SelectedModel.Name;
            }
        }
        public string SelectedModelLongName
        {
            get
            {
                if ( SelectedModel == null)
                {
                    return "";
                }
                return SelectedModel.LongName;
            }
        }

        public bool IsFileListVisible
        {
            get
            {
                // Hidden until a device resolves and its file list has at least one entry.
                return GetDevice != null && FileOptions != null && FileOptions.Count > 0;
            }
        }

        private FileIndex _SelectedFile;
        public FileIndex SelectedFile
        {
            get
            {
                return _SelectedFile;
            }
            set
            {
                // A new file selection only changes the enabled states; the list stays as it is.
                if ( SetProperty(ref _SelectedFile, value))
                {
                    OnPropertyChanged("EnableOpenFile");
                    OpenFile.ChangeCanExecute();
                    AddFile.ChangeCanExecute();
                    DeleteFile.ChangeCanExecute();
                }
            }
        }

        public List<FileIndex> FileOptions
        {
            get
            {
                return _FileOptions;
            }
            // The setter raises no change notification; BuildFileList raises its own.
            set
            {
                _FileOptions = value;
            }
        }

        /// <summary>
        /// Clears the list, then loads the entries for the resolved device's type. Callers do not
        /// wait, so the list arrives later through the FileOptions notification. When no device
        /// resolves, the empty list is still announced, while a stale lookup returns without
        /// notifying.
        /// </summary>
        private async void BuildFileList()
        {
            _FileOptions = new List<FileIndex>();
            ComplianceInterfaces.IDevice device = GetDevice;
            if ( device != null)
            {
                List<FileIndex> files = await FileIndex.GetFiles(device.DeviceType);
                if ( device != GetDevice)
                {
                    // Selection changed while loading, a newer lookup owns the list
                    return;
                }
                _FileOptions = files;
            }
            OnPropertyChanged("FileOptions");
            OnPropertyChanged("IsFileListVisible");
        }

        /// <summary>
        /// Backing list, replaced as a whole rather than changed in place.
        /// </summary>
        List<FileIndex> _FileOptions;

        public Command OpenFile { get; set; }
        public Command AddFile { get; set; }
        public Command DeleteFile { get; set; }
    }
}
