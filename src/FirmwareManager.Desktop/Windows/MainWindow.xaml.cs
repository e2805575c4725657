/*
 * Main window that binds to itself and passes itself to Logic, which handles every scan, connect
 * and programming request. When the template is applied, it scans for Bluetooth devices and then
 * loads the firmware list. Refresh drops any open connection and scans again. Double-clicking an
 * item walks up from the clicked element to its ListBoxItem. Depending on what that item holds, it
 * connects to the device or programs the firmware. All these actions are skipped while IsBusy is
 * true.
 */
using Extreme;
using InTheHand.Net.Sockets;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace FirmwareManager.Windows {
    public partial class MainWindow : Window, IMainWindow {
        /// <summary>
        /// Created with this window as its argument and used for all device and firmware
        /// operations.
        /// </summary>
        readonly Logic logic;

        /// <summary>
        /// Registered without metadata, so each property starts at its type default (false, 0.0 or
        /// null) until set.
        /// </summary>
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register("IsBusy", typeof(bool), typeof(MainWindow));

        public static readonly DependencyProperty BusyProgressProperty = DependencyProperty.Register("BusyProgress", typeof(double), typeof(MainWindow));

        public static readonly DependencyProperty BusyTextProperty = DependencyProperty.Register("BusyText", typeof(string), typeof(MainWindow));

        public static readonly DependencyProperty IsConnectedProperty = DependencyProperty.Register("IsConnected", typeof(bool), typeof(MainWindow));

        public static readonly DependencyProperty ExtremeInfoProperty = DependencyProperty.Register("ExtremeInfo", typeof(ExtremeInfo), typeof(MainWindow));

        /// <summary>
        /// Devices and Firmwares stay null until the first scan or firmware load finishes.
        /// </summary>
        public static readonly DependencyProperty DevicesProperty = DependencyProperty.Register("Devices", typeof(List<BluetoothDeviceInfo>), typeof(MainWindow));

        public static readonly DependencyProperty FirmwaresProperty = DependencyProperty.Register("Firmwares", typeof(IEnumerable<FirmwareInfo>), typeof(MainWindow));


        public bool IsBusy {
            get => (bool)GetValue(IsBusyProperty);
            set => SetValue(IsBusyProperty, value);
        }

        public double BusyProgress {
            get => (double)GetValue(BusyProgressProperty);
            set => SetValue(BusyProgressProperty, value);
        }

        public string BusyText {
            get => (string)GetValue(BusyTextProperty);
            set => SetValue(BusyTextProperty, value);
        }

        public bool IsConnected {
            get => (bool)GetValue(IsConnectedProperty);
            set => SetValue(IsConnectedProperty, value);
        }

        public ExtremeInfo ExtremeInfo {
            get => (ExtremeInfo)GetValue(ExtremeInfoProperty);
            set => SetValue(ExtremeInfoProperty, value);
        }

        public List<BluetoothDeviceInfo> Devices {
            get => (List<BluetoothDeviceInfo>)GetValue(DevicesProperty);
            set => SetValue(DevicesProperty, value);
        }

        public IEnumerable<FirmwareInfo> Firmwares {
            get => (IEnumerable<FirmwareInfo>)GetValue(FirmwaresProperty);
            set => SetValue(FirmwaresProperty, value);
        }

        public MainWindow() {
            // Making the window its own DataContext lets XAML bindings reach these properties by
            // name.
            DataContext = this;
            Title = "SelveDor Firmware manager " + Assembly.GetAssembly(typeof(MainWindow)).GetName().Version.ToString();
            logic = new Logic(this);
            InitializeComponent();
        }

        public override async void OnApplyTemplate() {
            base.OnApplyTemplate();
            var toc = "https://updates.example/firmware/toc.json";
            // The scan is awaited before the firmware list is requested, so the two never run at
            // the same time.
            Devices = await logic.Scan();
            Firmwares = await logic.Firmwares(toc);
        }

        async void Refresh_Click(object sender, RoutedEventArgs e) {
            // A connected device is disconnected before the rescan replaces the device list.
            if (!IsBusy) {
                if (IsConnected) {
                    logic.Disconnect();
                }
                Devices = await logic.Scan();
            }
        }

        public async void Devices_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            // OriginalSource is the innermost element hit, often text inside the item template, so
            // the containing item must be found.
            var item = ListBoxItem(e.OriginalSource as DependencyObject);
            if (!IsBusy && item != null) {
                // Items whose DataContext is not a device are ignored.
                if (item.DataContext is BluetoothDeviceInfo device) {
                    await logic.Connect(device);
                }
            }
        }

        public async void Firmwares_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            var item = ListBoxItem(e.OriginalSource as DependencyObject);
            if (!IsBusy && item != null) {
                if (item.DataContext is FirmwareInfo firmware) {
                    await logic.Program(firmware);
                }
            }
        }

        /// <summary>
        /// Returns the nearest ListBoxItem at or above obj, or null if there is none. A Run is not
        /// a Visual, so its logical Parent is followed instead of VisualTreeHelper.GetParent.
        /// </summary>
        static System.Windows.Controls.ListBoxItem ListBoxItem(DependencyObject obj) {
            while (obj != null && !(obj is System.Windows.Controls.ListBoxItem)) {
                if (obj is Run run) {
                    obj = run.Parent;
                } else {
                    obj = VisualTreeHelper.GetParent(obj);
                }
            }
            return obj as System.Windows.Controls.ListBoxItem;
        }
    }
}
