/*
 * Finds one attached drive from a list of model families whose firmware is older than a target
 * version, shows it, and, once the user agrees, runs a bundled update tool against it, with one
 * further pass after the drive comes back. WMI disk arrival and removal events restart a
 * background scan. The scan fills selectItem and two counters, and its completion handler picks
 * the view from those counts. The update worker unpacks an embedded zip for the model into a
 * folder under the application base directory and writes the drive's serial into the tool's ini
 * file. doFirmwareUpdate then starts the tool and polls its progress through a named shared-memory
 * block. After a failed first pass, bRetry is set and the insert watcher is restarted, so the next
 * arrival of the same serial runs a second pass on the files already unpacked; nowStatus tells the
 * progress code which share of the bar a pass fills.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Management;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.ComponentModel;
using System.Reflection;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.ServiceProcess;

namespace RalraDex.Pages
{
    public partial class MainPage : UserControl
    {
        /// <summary>
        /// Slot names for selectItem. Each member's integer value is the array index, so the six
        /// members match the array length of 6 and must stay in step with it.
        /// </summary>
        private enum DeviceInfos
        {
            PhysicalDrive,
            ModelName,
            FWVersion,
            /// <summary>
            /// Stored as bool.ToString(), so it reads "True"; the scan only writes the array for
            /// drives whose flag is true.
            /// </summary>
            NeedtoUpdateFW,
            SerialNumber,
            UpdateFWVersion
        }

        /// <summary>
        /// Which pass is running. Initial lasts until the button starts the first pass. FirstTry
        /// maps tool progress 0..100 onto 0..80 % of the bar, and Retry maps it onto 80..100 %.
        /// </summary>
        private enum FirmwareUpdateStatus
        {
            Initial,
            FirstTry,
            Retry
        }
        /// <summary>
        /// Drives found by the last scan that need an update. LoadDevice_DoWork sets it and
        /// LoadDevices_RunWorkerCompleted reads it to choose the view.
        /// </summary>
        private int deviceCount;
        /// <summary>
        /// Drives of a listed family whose firmware is already at or past its target. Drives with
        /// no known target are not counted here.
        /// </summary>
        private int deviceUptodateCount;
        /// <summary>
        /// Exact name of the shared-memory block that the update tool creates; doFirmwareUpdate
        /// opens it by this name and reads a CShareStruct from offset 0.
        /// </summary>
        public const string memoryMapFile = @"Global\SM2320MPTool-EA724369-15AB-49CB-BDD9-D824E44EC995";

        /// <summary>
        /// Set in init; resourceName is the assembly's simple name, which CopyFileManifest puts in
        /// front of a file name to form the embedded resource name.
        /// </summary>
        private Assembly asm;
        private string resourceName;
        /// <summary>
        /// Both watchers start in init and stop when an update starts. Only the insert watcher is
        /// started again, for the retry, so removals after an update no longer trigger a rescan.
        /// </summary>
        public ManagementEventWatcher m_DiskInsert;
        public ManagementEventWatcher m_DiskRemove;
        /// <summary>
        /// Runs the disk scan off the UI thread. Every starter checks IsBusy first, so an event
        /// that arrives mid-scan is dropped rather than queued.
        /// </summary>
        private readonly BackgroundWorker loadDevicesBackgroundWorker = new BackgroundWorker();
        /// <summary>
        /// Runs one update pass. Its Result is the bool returned by doFirmwareUpdate, or false when
        /// a preparation step fails.
        /// </summary>
        private readonly BackgroundWorker updateFirmwareBackgroundWorker = new BackgroundWorker();

        /// <summary>
        /// The drive chosen by the scan, indexed by DeviceInfos. Each qualifying drive overwrites
        /// it, so with two or more it holds the last one found, which the view then does not offer.
        /// </summary>
        string[] selectItem = new String[6];

        /// <summary>
        /// Serializes the insert and remove handlers, which WMI raises on threads other than the UI
        /// thread.
        /// </summary>
        private object scanusb_locker = new object();

      #region Retry

        #region CShareStruct

        /// <summary>
        /// Layout of the start of the shared-memory block: two 32-bit ints, progress first and
        /// result second. Marshal.SizeOf gives 8 bytes, which is how much of the block
        /// doModelUpdate maps.
        /// </summary>
        public struct CShareStruct
        {
            public int lProgress;
            public int lResult;
        }

        #endregion

        /// <summary>
        /// Set after a failed first pass. From then on a disk arrival is treated as the updated
        /// drive returning, and the worker skips unpacking and reuses the files already on disk.
        /// </summary>
        private bool bRetry = false;
        /// <summary>
        /// Read by the progress code in doFirmwareUpdate and by the completion handler to tell the
        /// first pass from the retry.
        /// </summary>
        private FirmwareUpdateStatus nowStatus = FirmwareUpdateStatus.Initial;

        #endregion

        #region DeviceFW

        /// <summary>
        /// Target firmware for each model-and-capacity key built by getDeviceUpdatedFWVersion.
        /// Every value has five characters: GetDiskInfo compares the first character and the last
        /// four separately.
        /// </summary>
        private Dictionary<string, string> DeviceAndFWTable;
        /// <summary>
        /// Exact-version exceptions. When a drive's current firmware equals an entry's
        /// SpecialOldVersion, that entry's SpecialNewVersion becomes the target and the update is
        /// required without the ordinary comparison.
        /// </summary>
        private Dictionary<string, List<FirmwareInfo>> DeviceAndSpecialFWTable;

        /// <summary>
        /// Writes the serial-number keys into the unpacked tool's Default.ini before each first
        /// pass.
        /// </summary>
        private RWIniFile iniFile = new RWIniFile();

        /// <summary>
        /// One special-case pair: a drive on exactly SpecialOldVersion is moved to
        /// SpecialNewVersion.
        /// </summary>
        private class FirmwareInfo
        {
            public string SpecialOldVersion { get; set; }
            public string SpecialNewVersion { get; set; }
        }

        #endregion

        #region condition

        /// <summary>
        /// Family names a drive caption must contain, matched against the upper-cased caption,
        /// before any command is sent to the drive.
        /// </summary>
        private List<string> IXNEDEXList = new List<string> { "IXNEDEX310", "IXNEDEX380", "IXNEDEX265", "IXNEDEX360", "IXNEDEX410", "IXNEDEX330", "IXNEDEX320" };
        /// <summary>
        /// Caption of the last Win32_OperatingSystem instance, filled by isWindows8 and empty until
        /// then.
        /// </summary>
        private string OSVersion = String.Empty;
        #endregion

        /// <summary>
        /// For a Windows 8 or 8.1 caption, only the not-supported message is shown. init is never
        /// called, so no watchers, tables or worker handlers exist in that case. Otherwise the
        /// first scan starts at once, without waiting for a disk event.
        /// </summary>
        public MainPage()
        {
            InitializeComponent();
            FirmwareUpdateBtn.Content = Properties.Resources.LUpdate;
            AgreeUpdateCheckBox.Content = Properties.Resources.LAgreeUpdate;
            NoticeText.Text = Properties.Resources.LNotice;
            if (isWindows8())
            {//for Windows8.1
                // The constructor runs on the UI thread, so this Invoke runs the block directly
                // and synchronously.
                this.Dispatcher.Invoke(() =>
                {
                    DeviceNameText.Visibility = Visibility.Hidden;
                    AgreeUpdateCheckBox.IsEnabled = false;
                    AgreeUpdateCheckBox.IsChecked = false;
                    AgreeUpdateCheckBox.Visibility = Visibility.Hidden;
                    DiskErrLabel.Visibility = Visibility.Visible;

                    DiskErrLabel.Text = Properties.Resources.NotSupport;
                    CurrentFWVersionText.Visibility = Visibility.Hidden;
                    UpdateFWVersionText.Visibility = Visibility.Hidden;
                    NoticeText.Visibility = Visibility.Hidden;
                    FirmwareUpdateBtn.Visibility = Visibility.Hidden;
                    BorderImgDisk.Visibility = Visibility.Hidden;
                });
            }
            else
            {
                // The worker handlers must be attached in init before RunWorkerAsync; without them
                // the scan would run with no DoWork.
                init();
                if (!loadDevicesBackgroundWorker.IsBusy)
                {
                    loadDevicesBackgroundWorker.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// Takes the caption of the last OS instance WMI returns and tests it for the substring, so
        /// "Windows 8.1" matches as well as "Windows 8". If WMI returns no instance, OSVersion
        /// stays empty and the result is false.
        /// </summary>
        private bool isWindows8()
        {
            ManagementObjectSearcher win32OS = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_OperatingSystem");
            foreach (ManagementObject mo in win32OS.Get())
            {
                // Each instance overwrites OSVersion; on a normal system there is a single
                // instance.
                OSVersion = mo["Caption"].ToString();
            }
            return OSVersion.Contains("Windows 8");
        }

        /// <summary>
        /// Wires both workers, starts the two WMI watchers and builds the two firmware tables. It
        /// must run before any scan or update, since the handlers, the watchers, the tables and the
        /// assembly used by CopyFileManifest are all set here.
        /// </summary>
        private void init()
        {
            asm = Assembly.GetExecutingAssembly();
            resourceName = asm.GetName().Name;

            loadDevicesBackgroundWorker.DoWork += new DoWorkEventHandler(LoadDevice_DoWork);
            loadDevicesBackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(LoadDevices_RunWorkerCompleted);
            updateFirmwareBackgroundWorker.DoWork += new DoWorkEventHandler(UpdateFirmwareBackgroundWorker_DoWork);
            updateFirmwareBackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(UpdateFirmwareBackgroundWorker_RunWorkerCompleted);
            // USB插入與移除事件
            WqlEventQuery DiskInsert = new WqlEventQuery();
            DiskInsert.EventClassName = "__InstanceCreationEvent";
            // WMI checks for new Win32_DiskDrive instances every 2 seconds, so an arrival can be
            // reported up to about that long after it happens.
            DiskInsert.WithinInterval = new TimeSpan(0, 0, 2);
            DiskInsert.Condition = "TargetInstance ISA 'Win32_DiskDrive'";
            m_DiskInsert = new ManagementEventWatcher(DiskInsert);
            m_DiskInsert.EventArrived += USBInsertHandle;
            m_DiskInsert.Start();

            // Same polling setup as the insert query, but it fires when a Win32_DiskDrive instance
            // disappears.
            WqlEventQuery DiskRemove = new WqlEventQuery();
            DiskRemove.EventClassName = "__InstanceDeletionEvent";
            DiskRemove.WithinInterval = new TimeSpan(0, 0, 2);
            DiskRemove.Condition = "TargetInstance ISA 'Win32_DiskDrive'";
            m_DiskRemove = new ManagementEventWatcher(DiskRemove);
            m_DiskRemove.EventArrived += USBRemoveHandle;
            m_DiskRemove.Start();

            // Keys are lower-case family-and-capacity strings produced only by
            // getDeviceUpdatedFWVersion. Example: a caption with "ixnedex380" and "500g" gives
            // ts500gesd380 and target W1128.
            DeviceAndFWTable = new Dictionary<string, string>()
            {
                //IXNEDEX265
                {"ts500gesd265", "X0510"},
                {"ts1tesd265", "X0510"},
                {"ts2tesd265", "X0510"},
                //IXNEDEX310
                {"ts256gesd310", "X0402"},
                {"ts512gesd310", "X0402"},
                {"ts1tesd310", "X0402"},
                {"ts2tesd310", "X0402"},
                //IXNEDEX330
                {"ts512gesd330", "X0402"},
                {"ts1tesd330", "X0402"},
                {"ts2tesd330", "X0402"},
                //IXNEDEX320
                {"ts512gesd320", "X0402"},
                {"ts1tesd320", "X0402"},
                {"ts2tesd320", "X0402"},
                //IXNEDEX380
                {"ts500gesd380", "W1128"},
                {"ts1tesd380", "X0111"},
                {"ts2tesd380", "X0111"},
                {"ts4tesd380", "X0111"},
                //IXNEDEX410
                {"ts1tesd410", "X0111"},
                {"ts2tesd410", "X0111"},
                //IXNEDEX360
                {"ts1tesd360", "X0111"},
                {"ts2tesd360", "X0111"},
            };
            // Only keys built in CheckSpecialFW can match here: 1T drives of 360, 265 and 310, and
            // 512G and 2T drives of 310. Within a list, the first entry whose old version matches
            // is used.
            DeviceAndSpecialFWTable = new Dictionary<string, List<FirmwareInfo>>
            {
                 //IXNEDEX265
                {
                    "ts1tesd265",
                    new List<FirmwareInfo>
                    {
                        new FirmwareInfo {SpecialOldVersion = "Y0307", SpecialNewVersion = "Y0415"},
                    }
                },
                //IXNEDEX360
                {
                    "ts1tesd360",
                    new List<FirmwareInfo>
                    {
                        new FirmwareInfo {SpecialOldVersion = "Y0307", SpecialNewVersion = "Y0415"},
                    }
                },
                //IXNEDEX310
                {
                    "ts512gesd310",
                    new List<FirmwareInfo>
                    {
                        new FirmwareInfo {SpecialOldVersion = "Y1126", SpecialNewVersion = "Y1128"},
                        new FirmwareInfo {SpecialOldVersion = "Y1023", SpecialNewVersion = "Y1128"},
                    }
                },
              

                {
                    "ts1tesd310",
                    new List<FirmwareInfo>
                    {
                        new FirmwareInfo {SpecialOldVersion = "Y1126", SpecialNewVersion = "Y1128"},
                        new FirmwareInfo {SpecialOldVersion = "Y1023", SpecialNewVersion = "Y1128"},
                    }
                },
                {
                    "ts2tesd310",
                    new List<FirmwareInfo>
                    {
                        new FirmwareInfo {SpecialOldVersion = "Y1126", SpecialNewVersion = "Y1128"},
                        new FirmwareInfo {SpecialOldVersion = "Y1023", SpecialNewVersion = "Y1128"},
                    }
                },
            };

        }



        /// <summary>
        /// Normally this only restarts the scan. During a retry it waits, moves the bar to 80 %,
        /// reads the arrived drive and starts the second pass only when the serial equals the one
        /// the first pass stored. A different drive ends the flow with the final failure message
        /// and a Close button.
        /// </summary>
        public void USBInsertHandle(object sender, EventArrivedEventArgs e)
        {
            lock (scanusb_locker)
            {
                if (bRetry)
                {
                    // Delays the read of the newly arrived disk by 4 seconds. While waiting, Wait
                    // keeps this WMI thread's own dispatcher pumping; the lock stays held.
                    Wait(4000);

                    this.Dispatcher.Invoke(() =>
                        {
                            // The first pass tops out at 80 %, so the retry starts its share of
                            // the bar from there.
                            UpdateProgressBar.SetPercent(80, true);
                            PercentageText.Text = "80 %";
                            StatusText.Text = Properties.Resources.MSG_Updating;
                        }
                    );

                    // TargetInstance is the Win32_DiskDrive object that appeared; its DeviceID is
                    // passed where the scan passes Name.
                    PropertyData pdInst = e.NewEvent.Properties["TargetInstance"];
                    if (pdInst != null)
                    {
                        ManagementBaseObject mbo = pdInst.Value as ManagementBaseObject;
                        PropertyData DeviceID = mbo.Properties["DeviceID"];
                        PropertyData Caption = mbo.Properties["Caption"];
                        string sDeviceID = DeviceID.Value.ToString();
                        string sCaption = Caption.Value.ToString();

                        bool bNeedUpdateFW = false;
                        string FWVersion = string.Empty;
                        string SerialNumber = string.Empty;
                        string FWVersionUpdate = string.Empty;
                        // If the arrived disk is not of a listed family, cannot be read, or has no
                        // target version, GetDiskInfo returns null before reading the serial.
                        // SerialNumber then stays empty, the comparison below fails and the final
                        // failure view is shown.
                        GetDiskInfo(sDeviceID, sCaption, ref bNeedUpdateFW, ref FWVersion, ref SerialNumber, ref FWVersionUpdate);
                        // The serial is compared as read, padding included, so it must come from
                        // the same parsing in GetDiskInfo as the stored one.
                        if (selectItem[(int)DeviceInfos.SerialNumber] == SerialNumber)
                        {
                            if (!updateFirmwareBackgroundWorker.IsBusy)
                            {
                                // Set before the worker starts, so the first progress read already
                                // uses the 80..100 % range.
                                nowStatus = FirmwareUpdateStatus.Retry;  //第2次
                                updateFirmwareBackgroundWorker.RunWorkerAsync();
                            }
                        }
                        else
                        {
                            this.Dispatcher.Invoke(() =>
                            {
                                UpdateProgressBar.SetPercent(100, true);
                                PercentageText.Text = "100 %";
                                StatusText.Text = Properties.Resources.MSG_UpdateFailAgain;
                                FirmwareUpdateBtn.Content = Properties.Resources.LClose;
                                FirmwareUpdateBtn.Visibility = Visibility.Visible;
                                FirmwareUpdateBtn.IsEnabled = true;
                            });
                        }
                    }
                }
                else
                {
                    // Outside a retry, any arrival just refreshes the list through a new scan.
                    if (!loadDevicesBackgroundWorker.IsBusy)
                    {
                        loadDevicesBackgroundWorker.RunWorkerAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Any disk removal triggers a rescan, so the view follows the drives that are still
        /// present.
        /// </summary>
        public void USBRemoveHandle(object sender, EventArrivedEventArgs e)
        {
            lock (scanusb_locker)
            {
                if (!loadDevicesBackgroundWorker.IsBusy)
                {
                    loadDevicesBackgroundWorker.RunWorkerAsync();
                }
            }
        }


        /// <summary>
        /// The Update button is enabled only while the box is ticked. Each scan view resets
        /// IsChecked to false, so consent must be given again after every rescan.
        /// </summary>
        private void Agree_FirmwareUpdate_Checked(object sender, RoutedEventArgs e)
        {
            if (AgreeUpdateCheckBox.IsChecked == true)
            {
                FirmwareUpdateBtn.IsEnabled = true;
            }
            else
            {
                FirmwareUpdateBtn.IsEnabled = false;
            }
        }

        /// <summary>
        /// Chooses the view from the two counts. With none needing an update, at least one
        /// up-to-date drive shows the up-to-date message, and no drives at all show the no-device
        /// message. Exactly one drive needing an update and no up-to-date drive shows its details.
        /// Any other mix shows the too-many-devices message. Example: one outdated and one current
        /// drive give counts 1 and 1, which shows too-many.
        /// </summary>
        private void LoadDevices_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (deviceCount == 0)  //Not found disk, Update to date
            {
                // Checked first so that a current drive is reported as up to date rather than as
                // no device.
                if (deviceUptodateCount > 0)  //解決未接E265下列印未接設備
                {
                    this.Dispatcher.Invoke(() =>
                        {
                            DeviceNameText.Visibility = Visibility.Hidden;
                            AgreeUpdateCheckBox.IsEnabled = false;
                            AgreeUpdateCheckBox.IsChecked = false;
                            AgreeUpdateCheckBox.Visibility = Visibility.Hidden;
                            DiskErrLabel.Visibility = Visibility.Visible;
                            DiskErrLabel.Text = Properties.Resources.MSG_UpdateToDate;
                            CurrentFWVersionText.Visibility = Visibility.Hidden;
                            UpdateFWVersionText.Visibility = Visibility.Hidden;
                            NoticeText.Visibility = Visibility.Hidden;
                            FirmwareUpdateBtn.Visibility = Visibility.Hidden;
                            BorderImgDisk.Visibility = Visibility.Hidden;
                        }
                    );
                    return;
                }

                this.Dispatcher.Invoke(() =>
                    {
                        DeviceNameText.Visibility = Visibility.Hidden;
                        AgreeUpdateCheckBox.IsEnabled = false;
                        AgreeUpdateCheckBox.IsChecked = false;
                        AgreeUpdateCheckBox.Visibility = Visibility.Hidden;
                        DiskErrLabel.Visibility = Visibility.Visible;
                        DiskErrLabel.Text = Properties.Resources.MSG_NoDevice;
                        CurrentFWVersionText.Visibility = Visibility.Hidden;
                        UpdateFWVersionText.Visibility = Visibility.Hidden;
                        NoticeText.Visibility = Visibility.Hidden;
                        FirmwareUpdateBtn.Visibility = Visibility.Hidden;
                        BorderImgDisk.Visibility = Visibility.Hidden;
                    }
                );
            }
            else if (deviceCount == 1)  //Found Disk
            {
                // With an up-to-date drive also present, the single outdated drive is not offered
                // either.
                if (deviceUptodateCount == 0)
                {
                    this.Dispatcher.Invoke(() =>
                        {
                            DeviceNameText.Visibility = Visibility.Visible;
                            DiskErrLabel.Visibility = Visibility.Hidden;
                            AgreeUpdateCheckBox.Visibility = Visibility.Visible;
                            // The button starts disabled and Agree_FirmwareUpdate_Checked enables
                            // it once the box is ticked.
                            FirmwareUpdateBtn.IsEnabled = false;
                            AgreeUpdateCheckBox.IsEnabled = true;
                            AgreeUpdateCheckBox.IsChecked = false;
                            CurrentFWVersionText.Visibility = Visibility.Visible;
                            UpdateFWVersionText.Visibility = Visibility.Visible;
                            NoticeText.Visibility = Visibility.Visible;
                            FirmwareUpdateBtn.Visibility = Visibility.Visible;
                            BorderImgDisk.Visibility = Visibility.Visible;

                            // The model name comes from the drive's identify data with spaces
                            // removed, not from the WMI caption.
                            DeviceNameText.Text = selectItem[(int)DeviceInfos.ModelName];
                            CurrentFWVersionText.Text = Properties.Resources.LCurrentFWVersion + selectItem[(int)DeviceInfos.FWVersion];

                            // The image is chosen by the first family number found in the model
                            // name, in the order written. A 310 name ending in none of C, P or S
                            // keeps whatever image was shown before, but still shows the target
                            // version.
                            if (selectItem[(int)DeviceInfos.ModelName].Contains("310"))
                            {
                                if (selectItem[(int)DeviceInfos.ModelName].EndsWith("C"))
                                {
                                    DiskImage.Source = new BitmapImage(new Uri("/Images/IXNEDEX310C.png", UriKind.Relative));
                                }
                                else if (selectItem[(int)DeviceInfos.ModelName].EndsWith("P"))
                                {
                                    DiskImage.Source = new BitmapImage(new Uri("/Images/IXNEDEX310P.png", UriKind.Relative));
                                }
                                else if (selectItem[(int)DeviceInfos.ModelName].EndsWith("S"))
                                {
                                    DiskImage.Source = new BitmapImage(new Uri("/Images/IXNEDEX310S.png", UriKind.Relative));
                                }

                                UpdateFWVersionText.Text = Properties.Resources.LUpdateFWVersion + selectItem[(int)DeviceInfos.UpdateFWVersion];
                            }
                            else if (selectItem[(int)DeviceInfos.ModelName].Contains("380"))
                            {
                                DiskImage.Source = new BitmapImage(new Uri("/Images/IXNEDEX380C.png", UriKind.Relative));
                                UpdateFWVersionText.Text = Properties.Resources.LUpdateFWVersion + selectItem[(int)DeviceInfos.UpdateFWVersion];
                            }
                            else if (selectItem[(int)DeviceInfos.ModelName].Contains("360"))
                            {
                                DiskImage.Source = new BitmapImage(new Uri("/Images/IXNEDEX360C.jpg", UriKind.Relative));
                                UpdateFWVersionText.Text = Properties.Resources.LUpdateFWVersion + selectItem[(int)DeviceInfos.UpdateFWVersion];
                            }
                            else if (selectItem[(int)DeviceInfos.ModelName].Contains("410"))
                            {
                                DiskImage.Source = new BitmapImage(new Uri("/Images/IXNEDEX410C.jpg", UriKind.Relative));
                                UpdateFWVersionText.Text = Properties.Resources.LUpdateFWVersion + selectItem[(int)DeviceInfos.UpdateFWVersion];
                            }
                            else if (selectItem[(int)DeviceInfos.ModelName].Contains("330"))
                            {
                                DiskImage.Source = new BitmapImage(new Uri("/Images/IXNEDEX330C.jpg", UriKind.Relative));
                                UpdateFWVersionText.Text = Properties.Resources.LUpdateFWVersion + selectItem[(int)DeviceInfos.UpdateFWVersion];
                            }
                            else if (selectItem[(int)DeviceInfos.ModelName].Contains("265"))
                            {
                                DiskImage.Source = new BitmapImage(new Uri("/Images/IXNEDEX265C.jpg", UriKind.Relative));
                                UpdateFWVersionText.Text = Properties.Resources.LUpdateFWVersion + selectItem[(int)DeviceInfos.UpdateFWVersion];
                            }
                            else if (selectItem[(int)DeviceInfos.ModelName].Contains("320"))
                            {
                                DiskImage.Source = new BitmapImage(new Uri("/Images/IXNEDEX320A.jpg", UriKind.Relative));
                                UpdateFWVersionText.Text = Properties.Resources.LUpdateFWVersion + selectItem[(int)DeviceInfos.UpdateFWVersion];
                            }
                        }
                    );
                }
                else
                {
                    // This branch is reached when counts are 1 and at least 1: the same view as
                    // more than one outdated drive.
                    this.Dispatcher.Invoke(() =>
                        {
                            DeviceNameText.Visibility = Visibility.Hidden;
                            DiskErrLabel.Visibility = Visibility.Visible;
                            DiskErrLabel.Text = Properties.Resources.MSG_MoreDevice;
                            AgreeUpdateCheckBox.Visibility = Visibility.Visible;
                            FirmwareUpdateBtn.IsEnabled = false;
                            AgreeUpdateCheckBox.IsEnabled = false;
                            AgreeUpdateCheckBox.IsChecked = false;
                            CurrentFWVersionText.Visibility = Visibility.Hidden;
                            UpdateFWVersionText.Visibility = Visibility.Hidden;
                            NoticeText.Visibility = Visibility.Hidden;
                            FirmwareUpdateBtn.Visibility = Visibility.Hidden;
                            BorderImgDisk.Visibility = Visibility.Hidden;
                        }
                    );
                }
            }
            else  //Device > 1
            {
                // Two or more outdated drives: only the message shows, and the update cannot be
                // started.
                this.Dispatcher.Invoke(() =>
                    {
                        DeviceNameText.Visibility = Visibility.Hidden;
                        DiskErrLabel.Visibility = Visibility.Visible;
                        DiskErrLabel.Text = Properties.Resources.MSG_MoreDevice;
                        AgreeUpdateCheckBox.Visibility = Visibility.Visible;
                        FirmwareUpdateBtn.IsEnabled = false;
                        AgreeUpdateCheckBox.IsEnabled = false;
                        AgreeUpdateCheckBox.IsChecked = false;
                        CurrentFWVersionText.Visibility = Visibility.Hidden;
                        UpdateFWVersionText.Visibility = Visibility.Hidden;
                        NoticeText.Visibility = Visibility.Hidden;
                        FirmwareUpdateBtn.Visibility = Visibility.Hidden;
                        BorderImgDisk.Visibility = Visibility.Hidden;
                    }
                );
            }
        }

        /// <summary>
        /// Hides the whole view first, resets both counts, then asks GetDiskInfo about every disk
        /// that WMI lists. A null model name means the disk is not of a listed family, could not be
        /// read, or has no known target, and such a disk is counted nowhere.
        /// </summary>
        private void LoadDevice_DoWork(object sender, DoWorkEventArgs e)
        {
            this.Dispatcher.Invoke(() =>
                {
                    DeviceNameText.Visibility = Visibility.Hidden;
                    AgreeUpdateCheckBox.IsEnabled = false;
                    AgreeUpdateCheckBox.IsChecked = false;
                    AgreeUpdateCheckBox.Visibility = Visibility.Hidden;
                    DiskErrLabel.Visibility = Visibility.Hidden;
                    CurrentFWVersionText.Visibility = Visibility.Hidden;
                    UpdateFWVersionText.Visibility = Visibility.Hidden;
                    NoticeText.Visibility = Visibility.Hidden;
                    FirmwareUpdateBtn.Visibility = Visibility.Hidden;
                    BorderImgDisk.Visibility = Visibility.Hidden;
                }
            );

            // Reset on every scan, so the counts describe only the disks present now.
            deviceCount = 0;
            deviceUptodateCount = 0;

            ManagementObjectSearcher win32Disk = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_DiskDrive");
            foreach (ManagementObject disk in win32Disk.Get())
            {
                // Fresh variables for each disk are needed because GetDiskInfo only ever sets the
                // flag to true and appends to SerialNumber.
                bool bNeedUpdateFW = false;
                string FWVersion = string.Empty;
                string SerialNumber = string.Empty;
                // Name is the device path that GetDiskInfo hands to the drive command.
                string PhysicalDrive = disk["Name"].ToString();
                string FWVersionUpdate = string.Empty;

                string ModelName = GetDiskInfo(PhysicalDrive, disk["Caption"].ToString(), ref bNeedUpdateFW, ref FWVersion, ref SerialNumber, ref FWVersionUpdate);
                if (ModelName != null)
                {
                    if (bNeedUpdateFW)
                    {
                        // All six slots are written together, so selectItem always describes a
                        // single drive; the last qualifying drive wins.
                        selectItem[(int)DeviceInfos.PhysicalDrive] = PhysicalDrive;
                        selectItem[(int)DeviceInfos.ModelName] = ModelName;
                        selectItem[(int)DeviceInfos.FWVersion] = FWVersion;
                        selectItem[(int)DeviceInfos.NeedtoUpdateFW] = bNeedUpdateFW.ToString();
                        selectItem[(int)DeviceInfos.SerialNumber] = SerialNumber;
                        selectItem[(int)DeviceInfos.UpdateFWVersion] = FWVersionUpdate;

                        deviceCount++;
                    }
                    else
                    {
                        deviceUptodateCount++;
                    }
                }
            }
            
        }

        #region GetInfo

        /// <summary>
        /// The key is built from lower-case substrings of the caption. Capacity is tested in the
        /// order written, e.g. "ts1tesd310" for a caption containing "ixnedex310" and "1t". If no
        /// capacity substring matches, the caption itself is used as the key; it normally is not in
        /// the table, which yields an empty string.
        /// </summary>
        private string getDeviceUpdatedFWVersion(string dName)
        {
            // Lower-cased so that the family and capacity substrings match captions in any case.
            dName = dName.ToLower();
            if (dName.Contains("ixnedex360"))
            {
                if (dName.Contains("1t"))
                {
                    dName = "ts1tesd360";
                }
                else if (dName.Contains("2t"))
                {
                    dName = "ts2tesd360";
                }
            }
            else if (dName.Contains("ixnedex410"))
            {
                if (dName.Contains("1t"))
                {
                    dName = "ts1tesd410";
                }
                else if (dName.Contains("2t"))
                {
                    dName = "ts2tesd410";
                }
            }
            else if (dName.Contains("ixnedex310"))
            {
                // Capacity substrings are tested in the order written, so the first one found in
                // the caption decides the key.
                if (dName.Contains("256g"))
                {
                    dName = "ts256gesd310";
                }
                else if (dName.Contains("512g"))
                {
                    dName = "ts512gesd310";
                }
                else if (dName.Contains("1t"))
                {
                    dName = "ts1tesd310";
                }
                else if (dName.Contains("2t"))
                {
                    dName = "ts2tesd310";
                }
            }
            else if (dName.Contains("ixnedex380"))
            {
                // For 380, "500g" is tested first. An entry for it exists only here and in the 265
                // branch.
                if (dName.Contains("500g"))
                {
                    dName = "ts500gesd380";
                }
                else if (dName.Contains("1t"))
                {
                    dName = "ts1tesd380";
                }
                else if (dName.Contains("2t"))
                {
                    dName = "ts2tesd380";
                }
                else if (dName.Contains("4t"))
                {
                    dName = "ts4tesd380";
                }
            }
            else if (dName.Contains("ixnedex330"))
            {
                if (dName.Contains("512g"))
                {
                    dName = "ts512gesd330";
                }
                else if (dName.Contains("1t"))
                {
                    dName = "ts1tesd330";
                }
                else if (dName.Contains("2t"))
                {
                    dName = "ts2tesd330";
                }
            }
            else if (dName.Contains("ixnedex265"))
            {
                if (dName.Contains("500g"))
                {
                    dName = "ts500gesd265";
                }
                else if (dName.Contains("1t"))
                {
                    dName = "ts1tesd265";
                }
                else if (dName.Contains("2t"))
                {
                    dName = "ts2tesd265";
                }
            }
            else if (dName.Contains("ixnedex320"))
            {
                if (dName.Contains("512g"))
                {
                    dName = "ts512gesd320";
                }
                else if (dName.Contains("1t"))
                {
                    dName = "ts1tesd320";
                }
                else if (dName.Contains("2t"))
                {
                    dName = "ts2tesd320";
                }
            }

            // A caption left unchanged by the branches is looked up as is and normally yields an
            // empty string, after which GetDiskInfo returns null for that drive.
            return GetMappedValue(dName, DeviceAndFWTable);
        }

        /// <summary>
        /// Exact, case-sensitive key lookup that returns the value or an empty string, never null,
        /// so callers can test Length.
        /// </summary>
        private string GetMappedValue(string input, Dictionary<string, string> Table)
        {
            if (Table.ContainsKey(input))
            {
                return Table[input];
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds a key like getDeviceUpdatedFWVersion, but only for the cases that have special
        /// entries, testing capacity before family. Returns true and sets newFWVersion when the
        /// drive's current version exactly equals a listed old version; otherwise newFWVersion is
        /// left as it was. Example: a caption with "ixnedex310" and "512g" on firmware Y1023 gives
        /// key ts512gesd310, matches the second entry and yields Y1128.
        /// </summary>
        private bool CheckSpecialFW(string device, string deviceFW, Dictionary<string, List<FirmwareInfo>> SpecialTable, ref string newFWVersion)
        {
            device = device.ToLower();
            // Families with no special entry keep the lower-cased caption as the key, which finds
            // nothing in SpecialTable.
            if (device.Contains("1t"))
            {
                if (device.Contains("ixnedex360"))
                {
                    device = "ts1tesd360";
                }
                else if (device.Contains("ixnedex265"))
                {
                    device = "ts1tesd265";
                }
                else if (device.Contains("ixnedex310"))
                {
                    device = "ts1tesd310";
                }
            }
            else if (device.Contains("512g"))
            {
                if (device.Contains("ixnedex310"))
                {
                    device = "ts512gesd310";
                }
            }
            else if (device.Contains("2t"))
            {
                if (device.Contains("ixnedex310"))
                {
                    device = "ts2tesd310";
                }
            }

            // Found key and no matching old version both return false, so the caller falls back to
            // the ordinary target comparison.
            if (SpecialTable.TryGetValue(device, out List<FirmwareInfo> infos))
            {
                // String == is an exact ordinal match, so "y1023" would not match "Y1023".
                var match = infos.FirstOrDefault(info => info.SpecialOldVersion == deviceFW);
                if (match != null)
                {
                    newFWVersion = match.SpecialNewVersion;
                    return true;
                }
                return false;
            }

            return false;
        }
        

        /// <summary>
        /// Returns the drive's model name with spaces and NULs removed and fills the ref outputs.
        /// It returns null when the caption names no listed family, the drive read fails, or no
        /// target version is known. isNeedUpdateFW is only ever set to true and SerialNumber is
        /// appended to, so callers pass fresh variables each time.
        /// </summary>
        private string GetDiskInfo(string DeviceID, string Name, ref bool isNeedUpdateFW, ref string FWVersion, ref string SerialNumber, ref string FWVersionUpdate)
        {
            string modelName = string.Empty;
            // SendCmd.SCSI_GetDiskIDInfo fills this 512-byte buffer; every offset below reads from
            // it.
            byte[] buf = new byte[512];

            // The caption is upper-cased once per IXNEDEXList entry; the comparison is
            // case-insensitive against the list.
            if (IXNEDEXList.Any(str => Name.ToUpper().Contains(str)))
            {
                // Parsing happens only when the buffer was read successfully; otherwise the drive
                // is skipped with null.
                if (SendCmd.SCSI_GetDiskIDInfo(DeviceID, ref buf))
                {
                    #region 解析韌體

                    string B2B3 = string.Empty;
                    string B2 = string.Empty;
                    string B3B4B5B6 = string.Empty;

                    // Reads six bytes from offset 46 and swaps each pair: stored bytes
                    // '0','X','0','4',' ','2' become "X0402 ".
                    for (int i = 0; i < 3; i++)
                        B2B3 = B2B3 + Encoding.Default.GetString(buf, 46 + (i * 2 + 1), 1) + Encoding.Default.GetString(buf, 46 + (i * 2), 1);
                    // Only the first five of the six characters are used: one leading character,
                    // then four more.
                    B2 = B2B3.Substring(0, 1);
                    B3B4B5B6 = B2B3.Substring(1, 4);

                    FWVersion = B2 + B3B4B5B6;

                    string newFWVersion = string.Empty;
                    // A special old version wins over the ordinary table and always marks the
                    // drive for update, even if its version compares higher.
                    if (CheckSpecialFW(Name, FWVersion, DeviceAndSpecialFWTable, ref newFWVersion))
                    {
                        isNeedUpdateFW = true;
                        FWVersionUpdate = newFWVersion;
                    }
                    else
                    {
                        string DeviceUpdatedFWVersion = getDeviceUpdatedFWVersion(Name);
                        // An empty target means the key is not in the table, so the drive is
                        // dropped before its serial or model is read.
                        if (DeviceUpdatedFWVersion.Length > 0)
                        {
                            FWVersionUpdate = DeviceUpdatedFWVersion;
                            string updatedFWB2 = DeviceUpdatedFWVersion.Substring(0, 1);
                            string updatedFWB3B4B5B6 = DeviceUpdatedFWVersion.Substring(1, 4);
                            // The first characters are compared ignoring case, and a lower one
                            // means older. Example: current W1128 against target X0111 gives W
                            // before X, so an update is needed although 1128 is above 0111.
                            if (string.Compare(B2, updatedFWB2, StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                isNeedUpdateFW = true;
                            }
                            else
                            {
                                // With equal first characters, the remaining four are compared
                                // ordinally. Example: X0402 against X0510 gives 0402 before 0510,
                                // so an update is needed. An equal or higher version leaves the
                                // flag false, and the drive counts as up to date.
                                if (B2 == updatedFWB2)
                                {
                                    if (string.CompareOrdinal(B3B4B5B6, updatedFWB3B4B5B6) < 0)
                                    {
                                        isNeedUpdateFW = true;
                                    }
                                }
                            }
                        }
                        else
                        {
                            return null;
                        }
                    }
                    #endregion


                    // Twenty bytes from offset 20, each pair swapped, kept with any padding. The
                    // retry compares this exact string with the stored serial, and the ini keys
                    // receive it unchanged.
                    for (int i = 0; i < 10; i++)
                        SerialNumber = SerialNumber + Encoding.Default.GetString(buf, 20 + (i * 2 + 1), 1) + Encoding.Default.GetString(buf, 20 + (i * 2), 1);

                    // i runs 54, 56, …, 92, so twenty swapped pairs cover bytes 54 to 93. Bytes
                    // are cast straight to char, unlike the Encoding.Default reads above.
                    for (int i = 54; i < 93; i += 2)
                    {
                        modelName = modelName + Convert.ToString((char)buf[i + 1]) + Convert.ToString((char)buf[i]);
                    }

                    // All spaces are removed, not only the ends, so "ABC DEF  " becomes "ABCDEF";
                    // later Contains and EndsWith tests on the model work on this joined form.
                    return modelName.Trim().Replace("\0", "").Replace(" ", "");
                }
                return null;
            }
            else
            {
                return null;
            }
        }


        #endregion
       
        /// <summary>
        /// Blocks the caller for the given time while keeping the calling thread's dispatcher
        /// pumping. A helper thread sleeps, then sets Continue to false, which ends PushFrame's
        /// nested loop. On the UI thread the window keeps repainting during the pause; on a worker
        /// or WMI thread, that thread's own dispatcher is pumped.
        /// </summary>
        private static void Wait(double milSeconds)
        {
            DispatcherFrame frame = new DispatcherFrame();
            new System.Threading.Thread(() =>
            {
                System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(milSeconds));
                frame.Continue = false;
            }).Start();
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Also serves as the Close button once its content is LClose, compared by text. Otherwise,
        /// after confirmation and only if no pass is running, it stops OTBservice and both disk
        /// watchers, so drive arrivals and removals during the pass start no scans. It then starts
        /// the first pass.
        /// </summary>
        private void FirmwareUpdateBtn_Click(object sender, RoutedEventArgs e)
        {
            if (FirmwareUpdateBtn.Content.ToString() == Properties.Resources.LClose)
            {
                Application.Current.Shutdown();
            }
            else
            {
                // The dialog is modal, so nothing below runs until the user answers.
                if (MessageDialogwithOKCancel(Properties.Resources.MSG_AgreeUpdate))
                {
                    if (!updateFirmwareBackgroundWorker.IsBusy)
                    {
                        // The return value is not checked, so the update goes ahead whether or not
                        // the service stopped.
                        stopOTBService("OTBservice");
                        m_DiskInsert.Stop();
                        m_DiskRemove.Stop();
                        // Set before the worker starts, so the progress code maps the tool's
                        // 0..100 onto 0..80 % from the first read.
                        nowStatus = FirmwareUpdateStatus.FirstTry;

                        this.Dispatcher.Invoke(() =>
                            {
                                FirmwareUpdateBtn.IsEnabled = false;
                                CurrentFWVersionText.Visibility = Visibility.Hidden;
                                UpdateFWVersionText.Visibility = Visibility.Hidden;
                                NoticeText.Visibility = Visibility.Hidden;
                                AgreeUpdateCheckBox.Visibility = Visibility.Hidden;
                                StatusText.Visibility = Visibility.Visible;
                                UpdateProgressBar.Visibility = Visibility.Visible;
                                // Starts the bar from 0 for the first pass.
                                UpdateProgressBar.SetPercent(0, false);
                                PercentageText.Visibility = Visibility.Visible;
                                PercentageText.Text = "0 %";
                            }
                        );
                        updateFirmwareBackgroundWorker.RunWorkerAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the service is absent, not running, or stopped successfully, and false
        /// only when Stop or the wait throws. WaitForStatus is called without a timeout, so it
        /// waits until the service reports Stopped.
        /// </summary>
        private bool stopOTBService(string ServiceName)
        {
            // ServiceName.Equals is an exact, case-sensitive comparison with the given name.
            if (ServiceController.GetServices().Any(serviceController => serviceController.ServiceName.Equals(ServiceName)))
            {
                ServiceController sc = new ServiceController();
                sc.ServiceName = ServiceName;
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    try
                    {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped);
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Starts the service only if it exists and is currently Stopped; any failure is swallowed.
        /// Because &amp;&amp; short-circuits, Status is not read for a service that does not exist.
        /// </summary>
        private void startOTBService(string ServiceName)
        {
            ServiceController sc = new ServiceController();
            sc.ServiceName = ServiceName;
            if (ServiceController.GetServices().Any(serviceController => serviceController.ServiceName.Equals(ServiceName)) && sc.Status == ServiceControllerStatus.Stopped)
            {
                try
                {
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running);
                }
                catch
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Writes the embedded resource "&lt;assembly name&gt;.&lt;fileName&gt;" to destination +
        /// fileName, creating the folder first. destination is joined by plain concatenation, so it
        /// must end with a separator. Any exception, including a missing resource that returns a
        /// null stream, gives false.
        /// </summary>
        private bool CopyFileManifest(string fileName, string destination)
        {
            try
            {
                if (!Directory.Exists(destination))
                    Directory.CreateDirectory(destination);

                using (Stream stream = asm.GetManifestResourceStream(resourceName + "." + fileName))
                using (FileStream file = File.Create(destination + fileName))
                {
                    // Rewinds the resource stream before copying, so the whole resource is
                    // written.
                    stream.Seek(0, SeekOrigin.Begin);
                    stream.CopyTo(file);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copies and overwrites the destination, creating its folder first. Any exception, such as
        /// a missing source, gives false.
        /// </summary>
        private bool CopyFile(string sourceFilePath, string destinationFilePath)
        {
            try
            {
                string destinationFolderPath = Path.GetDirectoryName(destinationFilePath);
                if (!Directory.Exists(destinationFolderPath))
                {
                    Directory.CreateDirectory(destinationFolderPath);
                }
                File.Copy(sourceFilePath, destinationFilePath, true);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Extracts into the folder and deletes the zip only after extraction succeeds.
        /// ExtractToDirectory throws if a target file already exists, which gives false, so the
        /// worker deletes the folder before every first pass.
        /// </summary>
        private bool UnzipFile(string zipFilePath, string destinationFolderPath)
        {
            try
            {
                System.IO.Compression.ZipFile.ExtractToDirectory(zipFilePath, destinationFolderPath);
                File.Delete(zipFilePath);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs the unpacked tool from "&lt;base&gt;\\&lt;model&gt;\\Tool" and follows its progress
        /// through shared memory. Returns true only when the tool reports progress 100 with result
        /// 0. Any progress outside 0 to 100, or the tool ending before it reports 100, counts as
        /// failure.
        /// </summary>
        private bool doFirmwareUpdate(string model)
        {
            CShareStruct cs;
            MemoryMappedFile mmf = null;
            bool bMmapfile = false;


            // Disposing the Process object at the end of the using block releases the handle; it
            // does not end the tool.
            using (Process Pro = new Process())
            {
                Pro.StartInfo.UseShellExecute = false;
                Pro.StartInfo.CreateNoWindow = true;
                // The path is the base directory plus the folder name the worker unpacked, for
                // example "310\Tool\FWUpdateTool.exe".
                Pro.StartInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + model + "\\Tool\\FWUpdateTool.exe";

                #region originIXNEDEX320-2019/05/20
                // The tool gets a single switch, -s, and no other arguments.
                Pro.StartInfo.Arguments = string.Format(" -s");
                #endregion originIXNEDEX320-2019/05/20
                Pro.StartInfo.RedirectStandardError = false;
                Pro.StartInfo.RedirectStandardOutput = false;

                try
                {
                    Pro.Start();
                }
                catch (Exception)
                {
                    // A tool that cannot be started fails the pass before any shared memory is
                    // opened.
                    return false;
                }

                //Get MemoryMappedFile
                for (int i = 0; i < 10; i++)
                {
                    try
                    {
                        mmf = MemoryMappedFile.OpenExisting(memoryMapFile);
                        bMmapfile = true;
                        break;
                    }
                    catch
                    {
                    }

                    Wait(1000);
                }

                if (!bMmapfile)
                {
                    return false;
                }

                //Read MemoryMappedFile
                int structsize = Marshal.SizeOf(typeof(CShareStruct));
                using (MemoryMappedViewAccessor accessor = mmf.CreateViewAccessor(0, structsize))
                {
                    while (true)
                    {
                        try
                        {
                            // The block is polled once per second. Progress values are drawn as
                            // read, so the bar moves only as often as the tool updates it.
                            // Whether the tool has ended is taken before the read, so its last
                            // report is still seen.
                            bool bExited = Pro.HasExited;
                            // Dispatcher.Invoke runs synchronously, so the lambdas below see the
                            // value just read into cs.
                            accessor.Read(0, out cs);
                            // Progress below 100 is drawn scaled: 50 becomes 40 % on a first pass
                            // and 90 % on a retry. Convert.ToInt32 rounds the double, so progress
                            // 3 on a first pass gives 2.4 and shows 2 %.
                            if (cs.lProgress != 100)
                            {
                                this.Dispatcher.Invoke(() =>
                                    {
                                        if (nowStatus == FirmwareUpdateStatus.FirstTry)
                                        {
                                            PercentageText.Text = Convert.ToInt32(cs.lProgress * 0.8) + " %";
                                            UpdateProgressBar.SetPercent(Convert.ToInt32(cs.lProgress * 0.8), false);
                                        }
                                        else if (nowStatus == FirmwareUpdateStatus.Retry)
                                        {
                                            PercentageText.Text = Convert.ToInt32(80 + (cs.lProgress * 0.2)) + " %";
                                            UpdateProgressBar.SetPercent(80 + Convert.ToInt32(cs.lProgress * 0.2), false);
                                        }
                                    }
                                );
                            }

                            // A value outside 0..100 is drawn first, by the block above, and then
                            // fails the pass.
                            if (cs.lProgress < 0 || cs.lProgress > 100)
                            {
                                accessor.Dispose();
                                mmf.Dispose();
                                return false;
                            }
                            else if (cs.lProgress == 100)
                            {
                                // The block is released before the final UI update, since nothing
                                // more is read from it.
                                accessor.Dispose();
                                mmf.Dispose();

                                this.Dispatcher.Invoke(() =>
                                    {
                                        if (nowStatus == FirmwareUpdateStatus.FirstTry)
                                        {
                                            // A first pass that reached 100 with a nonzero result
                                            // stops at 80 %, leaving the last fifth of the bar for
                                            // the retry.
                                            if (cs.lResult == 0)
                                            {
                                                PercentageText.Text = cs.lProgress + " %";
                                                UpdateProgressBar.SetPercent(cs.lProgress, false);
                                            }
                                            else
                                            {
                                                PercentageText.Text = Convert.ToInt32(cs.lProgress * 0.8) + " %";
                                                UpdateProgressBar.SetPercent(Convert.ToInt32(cs.lProgress * 0.8), false);
                                            }
                                        }
                                        else if (nowStatus == FirmwareUpdateStatus.Retry)
                                        {
                                            // A retry shows the full 100 % whatever its result.
                                            PercentageText.Text = cs.lProgress + " %";
                                            UpdateProgressBar.SetPercent(cs.lProgress, false);
                                        }
                                    }
                                );

                                // Only result 0 counts as success; any other code fails the pass,
                                // and the completion handler decides whether to retry.
                                if (cs.lResult == 0)
                                {
                                    return true;
                                }
                                else
                                {
                                    return false;
                                }
                            }
                            else if (bExited)
                            {
                                accessor.Dispose();
                                mmf.Dispose();
                                return false;
                            }
                            // One-second poll interval between reads.
                            Wait(1000);
                        }
                        catch
                        {
                            // Any exception in the loop, including from the read or the UI call,
                            // fails the pass.
                            return false;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Picks the family by the first substring found in the stored model name, in the same
        /// order as the view. On a first pass it prepares a fresh tool folder; it then runs
        /// doFirmwareUpdate with that folder name. Every preparation failure sets Result to false
        /// and returns without starting the tool.
        /// </summary>
        private void UpdateFirmwareBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // selectItem was filled by the last scan; the serial and target version below come
            // from the same slots.
            string DeviceName = selectItem[(int)DeviceInfos.ModelName];

            if (DeviceName.Contains("310"))
            {
                #region Retry
                // On a retry, the files unpacked and configured by the first pass are reused as
                // they are.
                if (!bRetry)
                {
                    #region move file

                    try
                    {
                        // The old folder is removed first, so the unzip starts empty and cannot
                        // fail on existing files.
                        if (Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\310\\"))
                            Directory.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\310\\", true);
                    }
                    catch
                    {
                        e.Result = false; return;
                    }

                    #region previous setting
                    // The ending letter of the model name chooses which config folder the ordinary
                    // 310 path copies from; the special path does not use it.
                    string variant = string.Empty; bool specialIXNEDEX310 = false;
                    //判斷Model
                    if (DeviceName.ToLower().EndsWith("p"))
                    {
                        variant = "p";
                    }
                    else if (DeviceName.ToLower().EndsWith("c"))
                    {
                        variant = "c";
                    }
                    else if (DeviceName.ToLower().EndsWith("s"))
                    {
                        variant = "s";
                    }
                    else
                    {
                        e.Result = false;
                        return;
                    }
                    //判斷是哪個固件VERSION
                    string ver = string.Empty;
                    // Capacity is tested on the model name as read, with case-sensitive Contains.
                    // Example: a 1T drive with target Y1128 unpacks IXNEDEX3101TY1128.zip.
                    if (DeviceName.Contains("2T"))
                    {
                        ver = "2T";

                        if (selectItem[(int)DeviceInfos.UpdateFWVersion] == "Y1128")
                        {
                            ver = ver + "Y1128";
                            specialIXNEDEX310 = true;
                        }
                    }
                    else if (DeviceName.Contains("1T"))
                    {
                        ver = "1T";

                        if (selectItem[(int)DeviceInfos.UpdateFWVersion] == "Y1128")
                        {
                            ver = ver + "Y1128";
                            specialIXNEDEX310 = true;
                        }
                    }
                    else if (DeviceName.Contains("512G"))
                    {
                        ver = "512G";

                        if (selectItem[(int)DeviceInfos.UpdateFWVersion] == "Y1128")
                        {
                            ver = ver + "Y1128";
                            specialIXNEDEX310 = true;
                        }
                    }
                    else if (DeviceName.Contains("256G"))
                    {
                        ver = "256G";
                    }

                    // An empty ver means no capacity matched, and the pass fails without
                    // unpacking.
                    if (ver != string.Empty)
                    {
                        if (specialIXNEDEX310)
                        {
                            // The special path copies no per-variant config; the serial keys go
                            // straight into the Default.ini that came out of the zip.
                            if (!CopyFileManifest("IXNEDEX310" + ver + ".zip", AppDomain.CurrentDomain.BaseDirectory + "\\310\\"))
                            {
                                e.Result = false; return;
                            }
                            if (!UnzipFile(AppDomain.CurrentDomain.BaseDirectory + "\\310\\IXNEDEX310" + ver + ".zip", AppDomain.CurrentDomain.BaseDirectory + "\\310\\"))
                            {
                                e.Result = false; return;
                            }

                            // SERIALBEGIN, SERIALEND and SERIALMASK all receive the same serial
                            // string read from the drive.
                            iniFile.IniWriteValue("TESTPROCEDURE", "SERIALBEGIN", selectItem[(int)DeviceInfos.SerialNumber], AppDomain.CurrentDomain.BaseDirectory + "\\310\\Tool\\Config\\Default.ini");
                            iniFile.IniWriteValue("TESTPROCEDURE", "SERIALEND", selectItem[(int)DeviceInfos.SerialNumber], AppDomain.CurrentDomain.BaseDirectory + "\\310\\Tool\\Config\\Default.ini");
                            iniFile.IniWriteValue("TESTPROCEDURE", "SERIALMASK", selectItem[(int)DeviceInfos.SerialNumber], AppDomain.CurrentDomain.BaseDirectory + "\\310\\Tool\\Config\\Default.ini");
                        }
                        else
                        {
                            if (!CopyFileManifest("IXNEDEX310" + ver + ".zip", AppDomain.CurrentDomain.BaseDirectory + "\\310\\"))
                            {
                                e.Result = false; return;
                            }
                            if (!UnzipFile(AppDomain.CurrentDomain.BaseDirectory + "\\310\\IXNEDEX310" + ver + ".zip", AppDomain.CurrentDomain.BaseDirectory + "\\310\\"))
                            {
                                e.Result = false; return;
                            }

                            // Copies the variant's Default.ini from the 310 Config folder for p, c
                            // or s over the tool's own copy, then writes the serial into it; a
                            // failed copy fails the pass.
                            if (CopyFile(AppDomain.CurrentDomain.BaseDirectory + "310\\Config\\" + variant + "\\Config\\Default.ini", AppDomain.CurrentDomain.BaseDirectory + "\\310\\Tool\\Config\\Default.ini"))
                            {
                                iniFile.IniWriteValue("TESTPROCEDURE", "SERIALBEGIN", selectItem[(int)DeviceInfos.SerialNumber], AppDomain.CurrentDomain.BaseDirectory + "\\310\\Tool\\Config\\Default.ini");
                                iniFile.IniWriteValue("TESTPROCEDURE", "SERIALEND", selectItem[(int)DeviceInfos.SerialNumber], AppDomain.CurrentDomain.BaseDirectory + "\\310\\Tool\\Config\\Default.ini");
                                iniFile.IniWriteValue("TESTPROCEDURE", "SERIALMASK", selectItem[(int)DeviceInfos.SerialNumber], AppDomain.CurrentDomain.BaseDirectory + "\\310\\Tool\\Config\\Default.ini");

                            }
                            else
                            {
                                e.Result = false; return;
                            }
                        }
                    }
                    else
                    {
                        e.Result = false; return;
                    }
                    #endregion previous setting

                    // Half-second pause between preparing the folder and starting the tool.
                    Wait(500);

                    #endregion move file
                }
                #endregion Retry

                // The folder name passed here must match the folder unpacked above, since
                // doFirmwareUpdate builds the tool path from it.
                e.Result = doFirmwareUpdate("310");
            }
            else if (DeviceName.Contains("380"))
            {
                #region Retry
                if (!bRetry)
                {
                    #region move file

                    try
                    {
                        if (Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\380c\\"))
                            Directory.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\380c\\", true);
                    }
                    catch
                    {
                        e.Result = false; return;
                    }

                    #region previous setting

                    // 500G is tested on the lower-cased name and uses its own zip with no config
                    // copy.
                    if (DeviceName.ToLower().Contains("500g"))
                    {
                        #region 380_500G
                        if (!CopyFileManifest("IXNEDEX380c500G.zip", AppDomain.CurrentDomain.BaseDirectory + "\\380c\\"))
                        {
                            e.Result = false; return;
                        }
                        if (!UnzipFile(AppDomain.CurrentDomain.BaseDirectory + "\\380c\\IXNEDEX380c500G.zip", AppDomain.CurrentDomain.BaseDirectory + "\\380c\\"))
                        {
                            e.Result = false; return;
                        }

                        iniFile.IniWriteValue("TESTPROCEDURE", "SERIALBEGIN", selectItem[(int)DeviceInfos.SerialNumber], AppDomain.CurrentDomain.BaseDirectory + "\\380c\\Tool\\Config\\Default.ini");
                        iniFile.IniWriteValue("TESTPROCEDURE", "SERIALEND", selectItem[(int)DeviceInfos.SerialNumber], AppDomain.CurrentDomain.BaseDirectory + "\\380c\\Tool\\Config\\Default.ini");
                        iniFile.IniWriteValue("TESTPROCEDURE", "SERIALMASK", selectItem[(int)DeviceInfos.SerialNumber], AppDomain.CurrentDomain.BaseDirectory + "\\380c\\Tool\\Config\\Default.ini");

                        #endregion 380_500G
                    }
                    else
                    {
                        #region 380_1T_2T
                        // 1T, 2T and 4T share one zip and differ only in the Default.ini copied
                        // from a per-capacity subfolder.
                        if (!CopyFileManifest("IXNEDEX380c.zip", AppDomain.CurrentDomain.BaseDirectory + "\\380c\\"))
                        {
                            e.Result = false; return;
                        }
                        if (!UnzipFile(AppDomain.CurrentDomain.BaseDirectory + "\\380c\\IXNEDEX380c.zip", AppDomain.CurrentDomain.BaseDirectory + "\\380c\\"))
                        {
                            e.Result = false; return;
                        }

                        string ver = "";
                        // These tests are case-sensitive, unlike the 500G test above.
                        if (DeviceName.Contains("2T"))
                        {
                            ver = "2T";
                        }
                        else if (DeviceName.Contains("1T"))
                        {
                            ver = "1T";
                        }
                        else if (DeviceName.Contains("4T"))
                        {
                            ver = "4T";
                        }
                        if (ver != "")
                        {
                            if (CopyFile(AppDomain.CurrentDomain.BaseDirectory + "\\380c\\" + ver + "\\Config\\Default.ini", AppDomain.CurrentDomain.BaseDirectory + "\\380c\\Tool\\Config\\Default.ini"))
                            {
                                iniFile.IniWriteValue("TESTPROCEDURE", "SERIALBEGIN", selectItem[(int)DeviceInfos.SerialNumber], AppDomain.CurrentDomain.BaseDirectory + "\\380c\\Tool\\Config\\Default.ini");
                                iniFile.IniWriteValue("TESTPROCEDURE", "SERIALEND", selectItem[(int)DeviceInfos.SerialNumber], AppDomain.CurrentDomain.BaseDirectory + "\\380c\\Tool\\Config\\Default.ini");
                                iniFile.IniWriteValue("TESTPROCEDURE", "SERIALMASK", selectItem[(int)DeviceInfos.SerialNumber], AppDomain.CurrentDomain.BaseDirectory + "\\380c\\Tool\\Config\\Default.ini");
                            }
                            else
                            {
                                e.Result = false; return;
                            }
                        }
                        else
                        {
                            e.Result = false; return;
                        }
                        #endregion 380_1T_2T
                    }


                    #endregion previous setting

                    Wait(500);

                    #endregion move file

                }
                #endregion Retry

                // All 380 sizes run from the same 380c folder.
                e.Result = doFirmwareUpdate("380c");

            }
            else if (DeviceName.Contains("360"))
            {
                #region Retry
                if (!bRetry)
                {

                    #region move file

                    try
                    {
                        if (Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\360c\\"))
                            Directory.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\360c\\", true);
                    }
                    catch
                    {
                        e.Result = false; return;
                    }

                    #region previous setting

                    // The special path is taken only for a 1T drive whose target is Y0415, the
                    // version CheckSpecialFW supplies for ts1tesd360.
                    bool specialIXNEDEX360 = false;
                    string ver = "";
                    if (DeviceName.Contains("2T"))
                    {
                        ver = "2T";
                    }
                    else if (DeviceName.Contains("1T"))
                    {
                        ver = "1T";
                        if (selectItem[(int)DeviceInfos.UpdateFWVersion] == "Y0415")
                        {
                            ver = ver + "Y0415";
                            specialIXNEDEX360 = true;
                        }
                    }
                    if (ver != "")
                    {
                        if (specialIXNEDEX360)
                        {
                            // The special zip's name includes the version, for example
                            // IXNEDEX360c1TY0415.zip, and no config is copied.
                            if (!CopyFileManifest("IXNEDEX360c" + ver + ".zip", AppDomain.CurrentDomain.BaseDirectory + "\\360c\\"))
                            {
                                e.Result = false; return;
                            }
                            if (!UnzipFile(AppDomain.CurrentDomain.BaseDirectory + "\\360c\\IXNEDEX360c" + ver + ".zip", AppDomain.CurrentDomain.BaseDirectory + "\\360c\\"))
                            {
                                e.Result = false; return;
                            }
                            iniFile.IniWriteValue("TESTPROCEDURE", "SERIALBEGIN", selectItem[(int)DeviceInfos.SerialNumber], AppDomain.CurrentDomain.BaseDirectory + "\\360c\\Tool\\Config\\Default.ini");
                            iniFile.IniWriteValue("TESTPROCEDURE", "SERIALEND", selectItem[(int)DeviceInfos.SerialNumber], AppDomain.CurrentDomain.BaseDirectory + "\\360c\\Tool\\Config\\Default.ini");
                            iniFile.IniWriteValue("TESTPROCEDURE", "SERIALMASK", selectItem[(int)DeviceInfos.SerialNumber], AppDomain.CurrentDomain.BaseDirectory + "\\360c\\Tool\\Config\\Default.ini");
                        }
                        else
                        {
                            // The ordinary path unpacks the shared zip, then copies Default.ini
                            // from the 1T or 2T subfolder.
                            if (!CopyFileManifest("IXNEDEX360c.zip", AppDomain.CurrentDomain.BaseDirectory + "\\360c\\"))
                            {
                                e.Result = false; return;
                            }
                            if (!UnzipFile(AppDomain.CurrentDomain.BaseDirectory + "\\360c\\IXNEDEX360c.zip", AppDomain.CurrentDomain.BaseDirectory + "\\360c\\"))
                            {
                                e.Result = false; return;
                            }
                            if (CopyFile(AppDomain.CurrentDomain.BaseDirectory + "\\360c\\" + ver + "\\Config\\Default.ini", AppDomain.CurrentDomain.BaseDirectory + "\\360c\\Tool\\Config\\Default.ini"))
                            {
                                iniFile.IniWriteValue("TESTPROCEDURE", "SERIALBEGIN", selectItem[(int)DeviceInfos.SerialNumber], AppDomain.CurrentDomain.BaseDirectory + "\\360c\\Tool\\Config\\Default.ini");
                                iniFile.IniWriteValue("TESTPROCEDURE", "SERIALEND", selectItem[(int)DeviceInfos.SerialNumber], AppDomain.CurrentDomain.BaseDirectory + "\\360c\\Tool\\Config\\Default.ini");
                                iniFile.IniWriteValue("TESTPROCEDURE", "SERIALMASK", selectItem[(int)DeviceInfos.SerialNumber], AppDomain.CurrentDomain.BaseDirectory + "\\360c\\Tool\\Config\\Default.ini");
                            }
                            else
                            {
                                e.Result = false; return;
                            }
                        }
                    }
                    else
                    {
                        e.Result = false; return;
                    }

                    #endregion previous setting

                    Wait(500);

                    #endregion move file

                }
                #endregion Retry

                e.Result = doFirmwareUpdate("360c");
            }
            else if (DeviceName.Contains("410"))
            {
                #region Retry
                if (!bRetry)
                {

                    #region move file

                    try
                    {
                        if (Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\410c\\"))
                            Directory.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\410c\\", true);
                    }
                    catch
                    {
                        e.Result = false; return;
                    }

                    #region previous setting

                    // One zip serves both capacities, so it is unpacked before the capacity test;
                    // a model with neither 1T nor 2T fails after unpacking.
                    if (!CopyFileManifest("IXNEDEX410c.zip", AppDomain.CurrentDomain.BaseDirectory + "\\410c\\"))
                    {
                        e.Result = false; return;
                    }
                    if (!UnzipFile(AppDomain.CurrentDomain.BaseDirectory + "\\410c\\IXNEDEX410c.zip", AppDomain.CurrentDomain.BaseDirectory + "\\410c\\"))
                    {
                        e.Result = false; return;
                    }


                    string ver = "";
                    if (DeviceName.Contains("2T"))
                    {
                        ver = "2T";
                    }
                    else if (DeviceName.Contains("1T"))
                    {
                        ver = "1T";

                    }
                    if (ver != "")
                    {
                        // The per-capacity Default.ini replaces the tool's copy before the serial
                        // keys are written.
                        if (CopyFile(AppDomain.CurrentDomain.BaseDirectory + "\\410c\\" + ver + "\\Config\\Default.ini", AppDomain.CurrentDomain.BaseDirectory + "\\410c\\Tool\\Config\\Default.ini"))
                        {
                            iniFile.IniWriteValue("TESTPROCEDURE", "SERIALBEGIN", selectItem[(int)DeviceInfos.SerialNumber], AppDomain.CurrentDomain.BaseDirectory + "\\410c\\Tool\\Config\\Default.ini");
                            iniFile.IniWriteValue("TESTPROCEDURE", "SERIALEND", selectItem[(int)DeviceInfos.SerialNumber], AppDomain.CurrentDomain.BaseDirectory + "\\410c\\Tool\\Config\\Default.ini");
                            iniFile.IniWriteValue("TESTPROCEDURE", "SERIALMASK", selectItem[(int)DeviceInfos.SerialNumber], AppDomain.CurrentDomain.BaseDirectory + "\\410c\\Tool\\Config\\Default.ini");
                        }
                        else
                        {
                            e.Result = false; return;
                        }
                    }
                    else
                    {
                        e.Result = false; return;
                    }

                    #endregion previous setting

                    Wait(500);

                    #endregion move file

                }
                #endregion Retry

                e.Result = doFirmwareUpdate("410c");
            }
            else if (DeviceName.Contains("330"))
            {
                #region Retry
                if (!bRetry)
                {

                    #region move file

                    try
                    {
                        if (Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\330c\\"))
                            Directory.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\330c\\", true);
                    }
                    catch
                    {
                        e.Result = false; return;
                    }

                    #region previous setting
                    // Each capacity has its own zip, which is expected to hold a ready
                    // Default.ini, since none is copied.
                    string ver = "";
                    if (DeviceName.Contains("1T"))
                    {
                        ver = "1T";
                    }
                    else if (DeviceName.Contains("2T"))
                    {
                        ver = "2T";
                    }
                    else if (DeviceName.Contains("512G"))
                    {
                        ver = "512G";
                    }
                    if (ver != "")
                    {
                        if (!CopyFileManifest("IXNEDEX330c" + ver + ".zip", AppDomain.CurrentDomain.BaseDirectory + "\\330c\\"))
                        {
                            e.Result = false; return;
                        }
                        if (!UnzipFile(AppDomain.CurrentDomain.BaseDirectory + "\\330c\\IXNEDEX330c" + ver + ".zip", AppDomain.CurrentDomain.BaseDirectory + "\\330c\\"))
                        {
                            e.Result = false; return;
                        }

                        iniFile.IniWriteValue("TESTPROCEDURE", "SERIALBEGIN", selectItem[(int)DeviceInfos.SerialNumber], AppDomain.CurrentDomain.BaseDirectory + "\\330c\\Tool\\Config\\Default.ini");
                        iniFile.IniWriteValue("TESTPROCEDURE", "SERIALEND", selectItem[(int)DeviceInfos.SerialNumber], AppDomain.CurrentDomain.BaseDirectory + "\\330c\\Tool\\Config\\Default.ini");
                        iniFile.IniWriteValue("TESTPROCEDURE", "SERIALMASK", selectItem[(int)DeviceInfos.SerialNumber], AppDomain.CurrentDomain.BaseDirectory + "\\330c\\Tool\\Config\\Default.ini");
                    }
                    else
                    {
                        e.Result = false; return;
                    }
                    #endregion previous setting
                    Wait(500);

                    #endregion move file

                }
                #endregion Retry

                e.Result = doFirmwareUpdate("330c");
            }
            else if (DeviceName.Contains("265"))
            {
                #region Retry
                if (!bRetry)
                {

                    #region move file

                    try
                    {
                        if (Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\265c\\"))
                            Directory.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\265c\\", true);
                    }
                    catch
                    {
                        e.Result = false; return;
                    }

                    #region previous setting
                    string ver = "";

                    // For a 1T drive with target Y0415, the version is appended to the zip name;
                    // the steps are otherwise the same as for other sizes.
                    if (DeviceName.Contains("1T"))
                    {
                        ver = "1T";
                        if (selectItem[(int)DeviceInfos.UpdateFWVersion] == "Y0415")
                        {
                            ver = ver + "Y0415";
                        }
                    }
                    else if (DeviceName.Contains("2T"))
                    {
                        ver = "2T";
                    }
                    else if (DeviceName.Contains("500G"))
                    {
                        ver = "500G";
                    }
                    if (ver != "")
                    {
                        if (!CopyFileManifest("IXNEDEX265c" + ver + ".zip", AppDomain.CurrentDomain.BaseDirectory + "\\265c\\"))
                        {
                            e.Result = false; return;
                        }
                        if (!UnzipFile(AppDomain.CurrentDomain.BaseDirectory + "\\265c\\IXNEDEX265c" + ver + ".zip", AppDomain.CurrentDomain.BaseDirectory + "\\265c\\"))
                        {
                            e.Result = false; return;
                        }

                        iniFile.IniWriteValue("TESTPROCEDURE", "SERIALBEGIN", selectItem[(int)DeviceInfos.SerialNumber], AppDomain.CurrentDomain.BaseDirectory + "\\265c\\Tool\\Config\\Default.ini");
                        iniFile.IniWriteValue("TESTPROCEDURE", "SERIALEND", selectItem[(int)DeviceInfos.SerialNumber], AppDomain.CurrentDomain.BaseDirectory + "\\265c\\Tool\\Config\\Default.ini");
                        iniFile.IniWriteValue("TESTPROCEDURE", "SERIALMASK", selectItem[(int)DeviceInfos.SerialNumber], AppDomain.CurrentDomain.BaseDirectory + "\\265c\\Tool\\Config\\Default.ini");
                    }
                    else
                    {
                        e.Result = false; return;
                    }
                    #endregion previous setting

                    Wait(500);

                    #endregion move file

                }
                #endregion Retry

                e.Result = doFirmwareUpdate("265c");
            }
            else if (DeviceName.Contains("320"))
            {
                #region Retry
                if (!bRetry)
                {

                    #region move file

                    try
                    {
                        if (Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\320a\\"))
                            Directory.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\320a\\", true);
                    }
                    catch
                    {
                        e.Result = false; return;
                    }

                    #region previous setting
                    // The 320 folder and zips use the suffix "a" where the other families use "c".
                    string ver = "";
                    if (DeviceName.Contains("1T"))
                    {
                        ver = "1T";
                    }
                    else if (DeviceName.Contains("2T"))
                    {
                        ver = "2T";
                    }
                    else if (DeviceName.Contains("512G"))
                    {
                        ver = "512G";
                    }
                    if (ver != "")
                    {
                        if (!CopyFileManifest("IXNEDEX320a" + ver + ".zip", AppDomain.CurrentDomain.BaseDirectory + "\\320a\\"))
                        {
                            e.Result = false; return;
                        }
                        if (!UnzipFile(AppDomain.CurrentDomain.BaseDirectory + "\\320a\\IXNEDEX320a" + ver + ".zip", AppDomain.CurrentDomain.BaseDirectory + "\\320a\\"))
                        {
                            e.Result = false; return;
                        }

                        iniFile.IniWriteValue("TESTPROCEDURE", "SERIALBEGIN", selectItem[(int)DeviceInfos.SerialNumber], AppDomain.CurrentDomain.BaseDirectory + "\\320a\\Tool\\Config\\Default.ini");
                        iniFile.IniWriteValue("TESTPROCEDURE", "SERIALEND", selectItem[(int)DeviceInfos.SerialNumber], AppDomain.CurrentDomain.BaseDirectory + "\\320a\\Tool\\Config\\Default.ini");
                        iniFile.IniWriteValue("TESTPROCEDURE", "SERIALMASK", selectItem[(int)DeviceInfos.SerialNumber], AppDomain.CurrentDomain.BaseDirectory + "\\320a\\Tool\\Config\\Default.ini");
                    }
                    else
                    {
                        e.Result = false; return;
                    }
                    #endregion previous setting

                    Wait(500);

                    #endregion move file

                }
                #endregion Retry

                // Same tool flow as the other families, run from the 320a folder.
                e.Result = doFirmwareUpdate("320a");
            }
        }

        /// <summary>
        /// On success it shows the completion message and Close, waits 3 seconds, then deletes the
        /// unpacked folder for the family. When a first pass fails, it hides the button, sets
        /// bRetry and restarts only the insert watcher, so the next arrival of the drive starts the
        /// second pass. When the retry fails, it shows the final message with Close. The service is
        /// started again in every case.
        /// </summary>
        private void UpdateFirmwareBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if ((bool)e.Result)
            {
                this.Dispatcher.Invoke(() =>
                    {
                        StatusText.Text = Properties.Resources.MSG_UpdateComplete;
                        FirmwareUpdateBtn.Content = Properties.Resources.LClose;
                        FirmwareUpdateBtn.IsEnabled = true;
                        FirmwareUpdateBtn.Visibility = Visibility.Visible;
                    }
                );

                // The folder is deleted only after success; after a failure it stays for the
                // retry, which skips unpacking.
                Wait(3000);

                if (selectItem[(int)DeviceInfos.ModelName].Contains("310"))
                {
                    // Deletion errors are ignored; the update has already succeeded.
                    try { Directory.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\310\\", true); } catch { }
                }
                else if (selectItem[(int)DeviceInfos.ModelName].Contains("380"))
                {
                    try { Directory.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\380c\\", true); } catch { }
                }
                else if (selectItem[(int)DeviceInfos.ModelName].Contains("360"))
                {
                    try { Directory.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\360c\\", true); } catch { }
                }
                else if (selectItem[(int)DeviceInfos.ModelName].Contains("410"))
                {
                    try { Directory.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\410c\\", true); } catch { }
                }
                else if (selectItem[(int)DeviceInfos.ModelName].Contains("330"))
                {
                    try { Directory.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\330c\\", true); } catch { }
                }
                else if (selectItem[(int)DeviceInfos.ModelName].Contains("265"))
                {
                    try { Directory.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\265c\\", true); } catch { }
                }
                else if (selectItem[(int)DeviceInfos.ModelName].Contains("320"))
                {
                    try { Directory.Delete(AppDomain.CurrentDomain.BaseDirectory + "\\320a\\", true); } catch { }
                }

            }
            else
            {
                // Failure on the first pass leads to the retry path; failure on the retry is
                // final.
                if (nowStatus == FirmwareUpdateStatus.FirstTry)
                {
                    #region Retry
                    this.Dispatcher.Invoke(() =>
                        {
                            StatusText.Text = Properties.Resources.MSG_UpdateFail;

                            FirmwareUpdateBtn.Content = Properties.Resources.LRetry;
                            FirmwareUpdateBtn.Visibility = Visibility.Hidden;

                            // Set before the watcher restarts, so the next arrival is handled as
                            // the retry and not as a rescan.
                            bRetry = true;
                            m_DiskInsert.Start();
                        }
                    );
                    #endregion Retry
                }
                else if (nowStatus == FirmwareUpdateStatus.Retry)
                {
                    // No watcher is restarted here, so further disk events are not handled after
                    // the second failure.
                    this.Dispatcher.Invoke(() =>
                        {
                            StatusText.Text = Properties.Resources.MSG_UpdateFailAgain;

                            FirmwareUpdateBtn.Content = Properties.Resources.LClose;
                            FirmwareUpdateBtn.Visibility = Visibility.Visible;
                            FirmwareUpdateBtn.IsEnabled = true;
                        }
                    );
                }
            }

            // The retry is the single one: once it has ended, whatever its result, a later arrival
            // of the drive starts no further pass.
            if (nowStatus == FirmwareUpdateStatus.Retry)
            {
                // Stopping again after a successful retry as well means a later drive arrival
                // cannot start another pass.
                m_DiskInsert.Stop();
            }

            // Runs after both success and failure, and also while a retry is still pending, so the
            // service runs again between passes.
            startOTBService("OTBservice");
        }

        /// <summary>
        /// Shows a modal dialog owned by the main window. It returns true only when DialogResult is
        /// true, so closing the dialog any other way counts as cancel.
        /// </summary>
        private bool MessageDialogwithOKCancel(string contentText)
        {
            MessageDialog msg = new MessageDialog();
            msg.Owner = Application.Current.MainWindow;
            msg.InfoContentTB.Text = contentText;
            msg.ShowDialog();

            if (msg.DialogResult == true)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

    }
}
