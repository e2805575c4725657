using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Extreme;
using InTheHand.Net.Bluetooth;
using Xunit;
using static Extreme.ExtremeConfig;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FirmwareManager.Tests
{
    class Window : IMainWindow
    {
        public bool IsBusy { get; set; }
        public double BusyProgress { get; set; }
        public string BusyText { get; set; }
        public bool IsConnected { get; set; }
        public ExtremeInfo ExtremeInfo { get; set; }
    }

    /// <summary>
    /// The device API, through Logic connected to the dive computer in range.
    /// </summary>
    public class DeviceApiTests : IAsyncLifetime
    {
        readonly Window window = new Window();
        Logic logic;

        public async Task InitializeAsync()
        {
            Radio.Reset();
            logic = new Logic(window);
            await logic.Connect((await logic.Scan())[0]);
        }

        public Task DisposeAsync() => Task.CompletedTask;

        static T Get<T>(ExtremeConfig config, string name) where T : Property => config.Properties.OfType<T>().Single(p => p.Name == name);

        [Fact]
        public void WetSensorIsSetAndReadBack()
        {
            Assert.False(logic.IsWet);
            logic.IsWet = true;
            Assert.True(Radio.DiveComputer.IsWet);
            Assert.True(logic.IsWet);
        }

        [Fact]
        public void AmbientPressureIsSetAndReadBack()
        {
            Assert.Equal(1013, logic.Pamb);
            logic.Pamb = 1020;
            Assert.Equal(1020, Radio.DiveComputer.Pamb);
            Assert.Equal(1020, logic.Pamb);
        }

        [Fact]
        public void KeysReachTheDevice()
        {
            logic.Menu();
            logic.Enter();
            Assert.Equal(new byte[] { 0xA4, 0xA5 }, Radio.DiveComputer.Commands.Skip(3));
        }

        [Fact]
        public void ConfigurationIsChangedAndWrittenBack()
        {
            ExtremeConfig config = logic.ExtremeConfig;
            Assert.Equal("Jacques", Get<PropertyString32>(config, "Diver name").Value);
            Get<PropertyUInt8>(config, "Gas three pO2 (%)").Value = 21;
            Get<PropertyUInt16>(config, "Psurf (mb)").Value = 1002;
            Get<PropertyBool>(config, "Metric").Value = false;
            Get<PropertyString32>(config, "Diver name").Value = "Bob";
            logic.ExtremeConfig = config;

            config = logic.ExtremeConfig;
            Assert.Equal(21, Get<PropertyUInt8>(config, "Gas three pO2 (%)").Value);
            Assert.Equal(45, Get<PropertyUInt8>(config, "Gas three pHe (%)").Value);
            Assert.Equal(1002, Get<PropertyUInt16>(config, "Psurf (mb)").Value);
            Assert.False(Get<PropertyBool>(config, "Metric").Value);
            Assert.Equal("Bob", Get<PropertyString32>(config, "Diver name").Value);

            Get<PropertyString32>(config, "Diver name").Value = new string('x', 40);
            logic.ExtremeConfig = config;
            Assert.Equal(new string('x', 32), Get<PropertyString32>(logic.ExtremeConfig, "Diver name").Value);
            Assert.Equal(0, Radio.DiveComputer.Config[151]);
        }

        [Fact]
        public async Task ReadingFromASwitchedOffDeviceFailsInsteadOfHanging()
        {
            Radio.DiveComputer.SwitchedOff = true;
            Task<bool> read = Task.Run(() => logic.IsWet);
            Assert.Same(read, await Task.WhenAny(read, Task.Delay(10000)));
            await Assert.ThrowsAsync<EndOfStreamException>(() => read);
        }

        [Fact]
        public void DisconnectLeavesLogicUnconnected()
        {
            Assert.True(window.IsConnected);
            logic.Disconnect();
            Assert.False(window.IsConnected);
            Assert.Null(window.ExtremeInfo);
        }
    }
}
