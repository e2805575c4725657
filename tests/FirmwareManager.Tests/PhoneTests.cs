using System.Collections.Generic;
using System.Linq;
using InTheHand.Net.Bluetooth;
using PhoneHost;
using Xamarin.Forms;
using Xunit;

namespace FirmwareManager.Tests
{
    /// <summary>
    /// The phone app's MainPage, under PhoneHost's platform, with the devices in range.
    /// </summary>
    public class PhoneTests
    {
        readonly Phone phone;

        public PhoneTests()
        {
            Radio.Reset();
            phone = new Phone();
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
            phone.Tap(1);
            phone.WaitIdle();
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
            phone.Tap(1);
            phone.WaitIdle();
            ListView devices = (ListView)((Grid)((Grid)phone.Page.Content).Children[0]).Children[0];
            ((IListViewController)devices).SendRefreshing();
            phone.WaitIdle();
            Assert.False(phone.Page.IsConnected);
            Assert.Contains("1. Simulated dive computer  |  Authenticated", phone.Screen());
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
