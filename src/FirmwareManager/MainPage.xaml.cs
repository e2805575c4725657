/*
 * A Xamarin.Forms page that serves as its own binding context and exposes bindable properties for
 * the Logic object to update through IMainWindow. When the page appears, it creates Logic, scans
 * for Bluetooth devices and then loads the firmware list. Tapping a device connects to it. Tapping
 * a firmware entry programs it. Pulling to refresh disconnects and rescans. Each handler does
 * nothing while the page is busy.
 */
using System;
using System.Collections.Generic;
using InTheHand.Net.Sockets;
using Xamarin.Forms;
using Extreme;

namespace FirmwareManager
{
	public partial class MainPage : ContentPage, IMainWindow
	{
        /// <summary>
        /// Set in the Appearing handler, so a new Logic replaces the previous one each time the
        /// page appears.
        /// </summary>
        private Logic logic;

        /// <summary>
        /// OneWay mode means bound views only read these values; changes flow from the page
        /// properties to the UI.
        /// </summary>
        public static readonly BindableProperty BusyProgressProperty = BindableProperty.Create(
             propertyName: "BusyProgress",
             returnType: typeof(double),
             declaringType: typeof(MainPage),
             defaultValue: null,
             defaultBindingMode: BindingMode.OneWay);

        public static readonly BindableProperty BusyTextProperty = BindableProperty.Create(
             propertyName: "BusyText",
             returnType: typeof(string),
             declaringType: typeof(MainPage),
             defaultValue: null,
             defaultBindingMode: BindingMode.OneWay);

        public static readonly BindableProperty IsConnectedProperty = BindableProperty.Create(
             propertyName: "IsConnected",
             returnType: typeof(bool),
             declaringType: typeof(MainPage),
             defaultValue: null,
             defaultBindingMode: BindingMode.OneWay);

        public static readonly BindableProperty ExtremeInfoProperty = BindableProperty.Create(
             propertyName: "ExtremeInfo",
             returnType: typeof(ExtremeInfo),
             declaringType: typeof(MainPage),
             defaultValue: null,
             defaultBindingMode: BindingMode.OneWay);

        public static readonly BindableProperty DevicesProperty = BindableProperty.Create(
             propertyName: "Devices",
             returnType: typeof(List<BluetoothDeviceInfo>),
             declaringType: typeof(MainPage),
             defaultValue: null,
             defaultBindingMode: BindingMode.OneWay);

        public static readonly BindableProperty FirmwaresProperty = BindableProperty.Create(
             propertyName: "Firmwares",
             returnType: typeof(List<FirmwareInfo>),
             declaringType: typeof(MainPage),
             defaultValue: null,
             defaultBindingMode: BindingMode.OneWay);

        public double BusyProgress
        {
            get => (double)GetValue(BusyProgressProperty);
            set => SetValue(BusyProgressProperty, value);
        }

        public string BusyText
        {
            get => (string)GetValue(BusyTextProperty);
            set => SetValue(BusyTextProperty, value);
        }

        public bool IsConnected
        {
            get => (bool)GetValue(IsConnectedProperty);
            set => SetValue(IsConnectedProperty, value);
        }

        public ExtremeInfo ExtremeInfo
        {
            get => (ExtremeInfo)GetValue(ExtremeInfoProperty);
            set => SetValue(ExtremeInfoProperty, value);
        }

        public List<BluetoothDeviceInfo> Devices
        {
            get => (List<BluetoothDeviceInfo>)GetValue(DevicesProperty);
            set => SetValue(DevicesProperty, value);
        }

        public List<FirmwareInfo> Firmwares
        {
            get => (List<FirmwareInfo>)GetValue(FirmwaresProperty);
            set => SetValue(FirmwaresProperty, value);
        }

        public MainPage()
        {
            // Binding to itself lets the XAML bindings resolve directly against the properties
            // declared here.
            BindingContext = this;

            // Appearing fires on every appearance, so the scan and the firmware load repeat each
            // time. The firmware list loads only after the scan finishes.
            Appearing += async (o, e) =>
            {
                // Setting the FIRMWARE_TOC environment variable overrides the built-in location of
                // the firmware table of contents.
                string toc = Environment.GetEnvironmentVariable("FIRMWARE_TOC") ?? "https://firmware.example/firmware/toc.json";

                logic = new Logic(this);
                Devices = await logic.Scan();
                Firmwares = await logic.Firmwares(toc);
            };

            InitializeComponent();
        }

        /// <summary>
        /// The explicit implementation maps the interface's busy flag onto the page's own IsBusy,
        /// which the tap and refresh handlers check.
        /// </summary>
        bool IMainWindow.IsBusy
        {
            get => base.IsBusy;
            set => base.IsBusy = value;
        }

        private async void Devices_Refreshing(object sender, EventArgs e)
        {
            // The pull-to-refresh spinner is cleared at once, even when the refresh is then
            // skipped because the page is busy.
            if (sender is ListView listView)
                listView.IsRefreshing = false;

            if (IsBusy)
                return;

            // Disconnecting first lets the user pick a device again, since taps on devices are
            // ignored while connected.
            if (IsConnected)
                logic.Disconnect();

            Devices = await logic.Scan();
        }

        private async void Devices_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (IsBusy)
                return;

            // Taps are ignored while a device is connected; refreshing the list disconnects it.
            if (e.Item is BluetoothDeviceInfo device && !IsConnected)
                await logic.Connect(device);
        }

        private async void Firmwares_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (IsBusy)
                return;

            // Programming needs an active connection, so taps on firmware entries do nothing until
            // a device is connected.
            if (e.Item is FirmwareInfo firmware && IsConnected)
                await logic.Program(firmware);
        }
    }
}
