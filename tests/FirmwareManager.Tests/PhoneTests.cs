using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Extreme;
using InTheHand.Net.Bluetooth;
using FirmwareServer;
using PhoneHost;
using Xamarin.Forms;
using Xunit;

namespace FirmwareManager.Tests
{
    /// <summary>
    /// The phone app's MainPage, under PhoneHost's platform, with the devices in range and the firmware
    /// server on a free port.
    /// </summary>
    public class PhoneTests : IDisposable
    {
        readonly Server server;
        readonly string url;
        Phone phone;

        public PhoneTests()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            server = new Server(port);
            url = "http://localhost:" + port + "/";
            Environment.SetEnvironmentVariable("FIRMWARE_TOC", url + "toc.json");
            Radio.Reset();
            phone = new Phone();
            phone.WaitIdle();
            // The catalogue is fetched after the scan, without a change on the page while it downloads.
            SpinWait.SpinUntil(() => phone.Page.Firmwares != null, TimeSpan.FromSeconds(10));
        }

        public void Dispose() => server.Dispose();

        void Connect()
        {
            phone.Tap(1);
            phone.WaitIdle();
        }

        [Fact]
        public void AppearingListsTheDevicesInRange()
        {
            string screen = phone.Screen();
            Assert.Contains("1. Simulated dive computer  |  Not authenicated  |  00:80:E1:A4:3B:12", screen);
            Assert.Contains("2. Headset  |  Not authenicated  |  00:1B:66:A0:C3:E1", screen);
        }

        [Fact]
        public void TappingTheDiveComputerConnects()
        {
            Connect();
            Assert.True(phone.Page.IsConnected);
            Assert.Equal("SN000123", phone.Page.ExtremeInfo.SerialNumber);
            Assert.Equal("1.0.0", phone.Page.ExtremeInfo.SoftwareVersion);
        }

        [Fact]
        public void TappingTheHeadsetFails()
        {
            phone.Tap(2);
            phone.WaitIdle();
            Assert.StartsWith("Connexion failed", phone.Page.BusyText);
            Assert.False(phone.Page.IsConnected);
            Assert.Null(phone.Page.ExtremeInfo);
        }

        [Fact]
        public void RefreshingWhileConnectedDisconnectsAndScansAgain()
        {
            Connect();
            ListView devices = (ListView)((Grid)((Grid)phone.Page.Content).Children[0]).Children[0];
            ((IListViewController)devices).SendRefreshing();
            phone.WaitIdle();
            Assert.False(phone.Page.IsConnected);
            Assert.Contains("1. Simulated dive computer  |  Authenticated", phone.Screen());
        }

        [Fact]
        public void TheCatalogueIsFetchedFromTheSetting()
        {
            Assert.Equal(new[] { "firmware-1.bin", "firmware-2.bin", "firmware-3.bin", "firmware-4.bin" }, phone.Page.Firmwares.Select(f => f.Url.Substring(url.Length)));
            server.Dispose();
            phone = new Phone();
            phone.WaitIdle();
            Assert.Null(phone.Page.Firmwares);
        }

        [Fact]
        public void TappingAFirmwareInstallsIt()
        {
            Connect();
            phone.Tap(1);
            phone.WaitIdle();
            Assert.Equal(server.Files["/firmware-1.bin"].Skip(512), Radio.DiveComputer.Installed);
            Assert.True(Radio.DiveComputer.InstalledCrcMatched);
            Assert.EndsWith(" Firmware installed", phone.Page.BusyText);
            Assert.False(phone.Page.IsConnected);
            Assert.False(phone.Page.IsBusy);
        }

        [Theory]
        [InlineData(3)] // for another device
        [InlineData(4)] // for another serial number
        public void FirmwareForAnotherDeviceIsRefused(int row)
        {
            Connect();
            phone.Tap(row);
            phone.WaitIdle();
            Assert.StartsWith("Installation failed", phone.Page.BusyText);
            Assert.Equal(new byte[] { 0x91, 0x92, 0x93 }, Radio.DiveComputer.Commands);
            Assert.Null(Radio.DiveComputer.Image);
        }

        [Fact]
        public void AFailedDownloadIsReported()
        {
            Connect();
            phone.Page.Firmwares = new List<FirmwareInfo> { new FirmwareInfo { Name = "Missing", Url = url + "missing.bin" } };
            phone.Tap(1);
            phone.WaitIdle();
            Assert.StartsWith("Download failed", phone.Page.BusyText);
        }

        [Fact]
        public void BoolInverterIsTrueForFalseNullAndEmpty()
        {
            BoolInverter not = new BoolInverter();
            Assert.Equal(false, not.Convert(true, typeof(bool), null, null));
            Assert.Equal(true, not.Convert(false, typeof(bool), null, null));
            Assert.Equal(true, not.Convert(null, typeof(bool), null, null));
            Assert.Equal(true, not.Convert(new List<int>(), typeof(bool), null, null));
            Assert.Equal(false, not.Convert(new List<int> { 1 }, typeof(bool), null, null));
        }
    }
}
