using InTheHand.Net;
using InTheHand.Net.Bluetooth;
using InTheHand.Net.Sockets;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Extreme
{
    public class ExtremeInfo
    {
        public string SerialNumber { get; set; }
        public string Name { get; set; }
        public string SoftwareVersion { get; set; }
    }

    public class ExtremeConfig
    {
        public List<Property> Properties
        {
            get { return properties; }
        }

        public byte[] Data { get; private set; }

        private List<Property> properties = new List<Property>();

        public ExtremeConfig(byte[] data)
        {
            Data = data;

            properties.Add(new PropertyUInt8("Data format", "", data, 0));
            properties.Add(new PropertyUInt8("Gas zero pO2", "%", data, 1));
            properties.Add(new PropertyUInt8("Gas zero pHe", "%", data, 2));
            properties.Add(new PropertyUInt8("Gas one pO2", "%", data, 3));
            properties.Add(new PropertyUInt8("Gas one pHe", "%", data, 4));
            properties.Add(new PropertyUInt8("Gas two pO2", "%", data, 5));
            properties.Add(new PropertyUInt8("Gas two pHe", "%", data, 6));
            properties.Add(new PropertyUInt8("Gas three pO2", "%", data, 7));
            properties.Add(new PropertyUInt8("Gas three pHe", "%", data, 8));
            properties.Add(new PropertyUInt8("Gas four pO2", " % ", data, 9));
            properties.Add(new PropertyUInt8("Gas four pHe", "%", data, 10));
            properties.Add(new PropertyUInt8("Gas five pO2", "%", data, 11));
            properties.Add(new PropertyUInt8("Gas five pHe", "%", data, 12));
            properties.Add(new PropertyUInt8("Gas six pO2", "%", data, 13));
            properties.Add(new PropertyUInt8("Gas six pHe", "%", data, 14));
            properties.Add(new PropertyUInt8("Gas seven pO2", "%", data, 15));
            properties.Add(new PropertyUInt8("Gas seven pHe", "%", data, 16));
            properties.Add(new PropertyUInt8("Enabled gases", "mask", data, 17));
            properties.Add(new PropertyUInt8("Active gas", "index", data, 18));
            properties.Add(new PropertyUInt8("Setpoint zero", "cb", data, 19));
            properties.Add(new PropertyUInt8("Setpoint one", "cb", data, 20));
            properties.Add(new PropertyUInt8("Setpoint two", "cb", data, 21));
            properties.Add(new PropertyUInt8("Enabled setpoints", "", data, 22));
            properties.Add(new PropertyUInt8("Active setpoint", "index", data, 23));
            properties.Add(new PropertyBool("Metric", "", data, 24));
            properties.Add(new PropertyUInt16("Dive name", "", data, 25));
            properties.Add(new PropertyUInt8("Last stop", "index", data, 27));
            properties.Add(new PropertyUInt16("Vasc", "cb/min", data, 28));
            properties.Add(new PropertyUInt16("Psurf", "mb", data, 30));
            properties.Add(new PropertyUInt8("GFs index", "", data, 32));
            properties.Add(new PropertyUInt8("GF lo", "%", data, 33));
            properties.Add(new PropertyUInt8("GF hi", "%", data, 34));
            properties.Add(new PropertyUInt8("Water density", "index", data, 35));
            properties.Add(new PropertyUInt16("pN2 limit", "mb", data, 36));
            properties.Add(new PropertyUInt16("pO2 limit", "mb", data, 38));
            properties.Add(new PropertyUInt16("pO2 bottom limit", "mb", data, 40));
            properties.Add(new PropertyUInt16("Gas density limit", "", data, 42));
            properties.Add(new PropertyUInt8("Operating mode", "", data, 44));
            properties.Add(new PropertyUInt16("Inactive timeout", "s", data, 53));
            properties.Add(new PropertyUInt16("Dive timeout", "s", data, 55));
            properties.Add(new PropertyUInt16("Log period", "s", data, 57));
            properties.Add(new PropertyUInt16("Log timeout", "s", data, 59));
            properties.Add(new PropertyUInt16("Screen brightness timeout", "s", data, 61));
            properties.Add(new PropertyUInt8("Screen brightness", "", data, 63));
            properties.Add(new PropertyUInt8("Colorscheme", "", data, 64));
            properties.Add(new PropertyUInt8("Language", "index", data, 65));
            properties.Add(new PropertyUInt8("Battery type", "", data, 66));
            properties.Add(new PropertyUInt16("Battery time", "", data, 67));
            properties.Add(new PropertyUInt8("Piezo sensitivity", "", data, 117));
            properties.Add(new PropertyUInt8("Screen orientation", "", data, 118));
            properties.Add(new PropertyString32("Diver name", "", data, 119));
        }

        public class Property
        {
            protected readonly byte[] Data;
            protected readonly int Offset;
            private string name;

            public Property(string name, string units, byte[] data, int offset)
            {
                Name = name;
                Units = units;
                Data = data;
                Offset = offset;
            }

            public string Name
            {
                get { return string.IsNullOrWhiteSpace(Units) ? name : name + " (" + Units + ")" ; }
                private set { name = value; }
            }
            public string Units { get; private set; }
        }

        public class PropertyBool : Property
        {
            public PropertyBool(string name, string units, byte[] data, int offset) : base(name, units, data, offset)
            {
            }

            public bool Value
            {
                get { return Data == null ? false : BitConverter.ToBoolean(Data, Offset); }
                set
                {
                    byte[] v = BitConverter.GetBytes(value);
                    for (int i = 0; i < v.Length; i++) Data[Offset + i] = v[i];
                }
            }
        }

        public class PropertyUInt8 : Property
        {
            public PropertyUInt8(string name, string units, byte[] data, int offset) : base(name, units, data, offset)
            {
            }

            public byte Value
            {
                get { return Data == null ? (byte)0 : Data[Offset]; }
                set
                {
                    Data[Offset] = value;
                }
            }
        }
        public class PropertyUInt16 : Property
        {
            public PropertyUInt16(string name, string units, byte[] data, int offset) : base(name, units, data, offset)
            {
            }

            public UInt16 Value
            {
                get { return Data == null ? (UInt16)0 : BitConverter.ToUInt16(Data, Offset); }
                set
                {
                    byte[] v = BitConverter.GetBytes(value);
                    for (int i = 0; i < v.Length; i++) Data[Offset + i] = v[i];
                }
            }
        }

        public class PropertyString32 : Property
        {
            public PropertyString32(string name, string units, byte[] data, int offset) : base(name, units, data, offset)
            {
            }

            public string Value
            {
                get
                {
                    if (Data != null)
                    {
                        Encoding e = Encoding.GetEncoding("Latin1");
                        byte[] d = new byte[32];
                        for (int i = 0; i < 32; i++)
                            d[i] = Data[i + Offset];
                        return e.GetString(d).Trim('\0');
                    }

                    return String.Empty;
                }
                set
                {
                    Encoding e = Encoding.GetEncoding("Latin1");
                    byte[] d = e.GetBytes(value);
                    for (int i = 0; i < 32; i++)
                            Data[Offset + i] = i < d.Length ? d[i] : (byte)0;
                }
            }
        }
    }

    public class FirmwareInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public DateTime DateTime { get; set; }
        public string Url { get; set; }
        public string Tooltip { get; set; }
    }

    public class Logic
    {
        static readonly int delay = 5000;

        const byte CPX_HEADER_PATTERN = 0x7E;
        const ushort crc_poly = 0x1021;
        const int CPX_BLOCK_SIZE = 512;

        enum CPX_CMD : byte
        {
            CPX_CMDMCU_BLOCK = 0x20,
            CPX_CMDMCU_ENTER = 0x30,
            CPX_CMDMCU_ACK = 0x35,
            CPX_CMDMCU_FIRMWARE = 0x40,
            CPX_CMDMCU_LENGTH = 0x41,
        }

        readonly IMainWindow mainWindow;
        BluetoothClient bluetoothClient;
        Stream stream;

        public Logic(IMainWindow mainWindow)
        {
            this.mainWindow = mainWindow;
        }

        public async Task<List<BluetoothDeviceInfo>> Scan()
        {
            List<BluetoothDeviceInfo> devices = new List<BluetoothDeviceInfo>();

            // Update UI
            mainWindow.BusyText = "Scanning for Bluetooth devices";
            mainWindow.BusyProgress = double.NaN;
            mainWindow.IsBusy = true;

            // Ensure the BluetoothClient as been built
            if (bluetoothClient == null) bluetoothClient = new BluetoothClient();

            // Discover Bluetooth devices
            devices.AddRange(await Task.Run(() =>
            {
                return bluetoothClient.DiscoverDevices();
            }));

            // Update UI
            mainWindow.IsBusy = false;

            return devices;
        }

        public async Task Connect(BluetoothDeviceInfo bluetoothDeviceInfo)
        {
            // Update UI
            mainWindow.BusyText = "Connecting to " + bluetoothDeviceInfo.DeviceName;
            mainWindow.BusyProgress = double.NaN;
            mainWindow.IsBusy = true;

            try
            {
                mainWindow.ExtremeInfo = await Task.Run(() =>
                {
                    Open(bluetoothDeviceInfo);

                    // Read computer informations
                    string serialNumber = Encoding.ASCII.GetString(Write(new Packet { command = Packet.CMD_SERIALNUMBER }).payload.ToArray()).Trim('\0');
                    string name = Encoding.ASCII.GetString(Write(new Packet { command = Packet.CMD_DEVICENAME }).payload.ToArray()).Trim('\0');
                    string version = Encoding.ASCII.GetString(Write(new Packet { command = Packet.CMD_VERSION }).payload.ToArray()).Trim('\0');

                    return new ExtremeInfo { SerialNumber = serialNumber, Name = name, SoftwareVersion = version };
                });

                // Update UI
                mainWindow.BusyText = "Connected";
                mainWindow.BusyProgress = 0;
                mainWindow.IsConnected = true;
            }
            catch (Exception ex)
            {
                Close();

                mainWindow.ExtremeInfo = null;

                // Update UI
                mainWindow.BusyText = "Connexion failed \n\n" + ex.Message;
                mainWindow.BusyProgress = 0;
                mainWindow.IsConnected = false;

                await Task.Delay(delay);
            }

            mainWindow.IsBusy = false;
        }

        public void Disconnect()
        {
            Close();

            mainWindow.ExtremeInfo = null;

            mainWindow.IsConnected = false;
        }

        void Open(BluetoothDeviceInfo bluetoothDeviceInfo)
        {
            BluetoothAddress address = bluetoothDeviceInfo.DeviceAddress;
            Guid service = new Guid("00001101-0000-1000-8000-00805f9b34fb");

            // Ensure the BluetoothClient as been built
            if (bluetoothClient == null) bluetoothClient = new BluetoothClient();

            // Pair the bluetooth device
            BluetoothSecurity.PairRequest(address, String.Empty);

            // Connect to the Extreme
            bluetoothClient.Connect(address, service);
            if (!bluetoothClient.Connected)
            {
                bluetoothClient.Close();
                bluetoothClient = null;
                throw new Exception("Cannot open bluetooth connexion");
            }

            // Get the stream used for communication
            stream = bluetoothClient.GetStream();
        }

        void Close()
        {
            if (bluetoothClient != null)
                bluetoothClient.Close();

            bluetoothClient = null;
            stream = null;
        }

        Packet Write(Packet packet)
        {
            if (stream != null)
            {
                // Build the packet
                List<byte> data = new List<byte>();
                uint length = (uint)(packet.payload != null ? packet.payload.Count : 0);
                data.Add(CPX_HEADER_PATTERN);                        // Header-pattern  (1) 
                data.Add(packet.type);                              // type = COMPUTER  (1)
                data.AddRange(BitConverter.GetBytes(length));       // length           (4)
                data.Add(packet.command);                           // command          (1)
                if (length > 0) data.AddRange(packet.payload);      // [payload]        (length)
                                                                    // crc              (2)
                ushort crc = CRC(data.GetRange(1, data.Count - 1));
                ushort padding = 0;
                data.AddRange(BitConverter.GetBytes(crc));
                data.AddRange(BitConverter.GetBytes(padding));      // Ignored          (2)

                // Send the packet
                stream.Write(data.ToArray(), 0, data.Count);
                stream.Flush();
            }

            return Read();
        }

        Packet Read()
        {
            byte type = 0;
            byte cmd = 0;
            byte[] payload = Array.Empty<byte>();

            if (stream != null)
            {
                // Get header until the magic
                byte[] data = new byte[6];
                do { ReadFully(data, 1); } while (data[0] != CPX_HEADER_PATTERN);
                // Get rest of header
                ReadFully(data, 6);

                type = data[0];
                uint length = BitConverter.ToUInt32(data, 1);
                cmd = data[5];

                // Read the payload
                payload = new byte[length];
                ReadFully(payload, (int)length);

                // Read crc
                byte[] crc_data = new byte[4];
                ReadFully(crc_data, 4);
                UInt16 crc = (ushort)((crc_data[0] << 8) + crc_data[1]);
                UInt16 padding = BitConverter.ToUInt16(crc_data, 2);

                // check CRC
                bool check = padding == 0 && crc == CRC(payload, CRC(data));
                if (!check) throw new Exception("Corrupted packet received");
            }

            return new Packet { type = type, command = cmd, payload = new List<byte>(payload) };
        }

        void ReadFully(byte[] buffer, int count)
        {
            // The stream may deliver fewer bytes than asked for, and none once the connexion is closed
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) == 0)
                    throw new EndOfStreamException("Bluetooth connexion closed");
        }

        static ushort CRC(IEnumerable<byte> data, ushort crc = 0)
        {
            foreach (byte b in data)
            {
                crc = (ushort)(crc ^ (b << 8));

                if ((crc & 0x8000) != 0)
                {
                    crc <<= 1;
                    crc ^= crc_poly;
                }
                else
                {
                    crc <<= 1;
                }
            }

            return crc;
        }

        public async Task<List<FirmwareInfo>> Firmwares(string url)
        {
            List<FirmwareInfo> toc = null;

            try
            {
                using (WebClient webClient = new WebClient())
                {
                    String json = await webClient.DownloadStringTaskAsync(url);
                    toc = JsonConvert.DeserializeObject<List<FirmwareInfo>>(json);
                }
            }
            catch (Exception) { }

            return toc;
        }

        public async Task Program(FirmwareInfo firmwareInfo)
        {
            // Open firmware file
            List<byte> firmware = null;
            UInt16 firmware_crc = 0;
            UInt32 firmware_length = 0;
            string firmware_device = null;
            bool firmware_forall = true;
            string firmware_serialnumber = string.Empty;

            // Initialize a reusable packet
            Packet packet = new Packet { };

            // Update UI
            mainWindow.IsBusy = true;

            // Download 
            try
            {
                mainWindow.BusyText = "Downloading " + firmwareInfo.Name;
                mainWindow.BusyProgress = 0;
                using (WebClient webClient = new WebClient())
                {
                    webClient.DownloadProgressChanged += (o, e) => mainWindow.BusyProgress = e.ProgressPercentage / 100.0;
                    firmware = new List<byte>(await webClient.DownloadDataTaskAsync(firmwareInfo.Url));
                }
                const int offset = 512;
                byte[] header = firmware.GetRange(0, offset).ToArray();
                firmware_length = BitConverter.ToUInt32(header, 0);
                firmware_crc = BitConverter.ToUInt16(header, 16);
                firmware_forall = firmware[32] != 0;
                firmware_serialnumber = Encoding.ASCII.GetString(header, 48, 32).Trim('\0');
                firmware_device = Encoding.ASCII.GetString(header, 112, 32).Trim('\0');
                firmware = firmware.GetRange(offset, (int)firmware_length);
            }
            catch(Exception ex)
            {
                // Update UI
                mainWindow.BusyText = "Download failed\n\n" + ex.Message;
                mainWindow.BusyProgress = 0;
                await Task.Delay(delay);
                mainWindow.IsBusy = false;
                return;
            }
#if !DEBUG
            // Check the firmware is for the right device
            if (!string.Equals(firmware_device, mainWindow.ExtremeInfo.Name))
            {
                // Update UI
                mainWindow.BusyText = "Installation failed\n\n" + firmwareInfo.Name + " is for a \"" + firmware_device + "\", you have a \"" + mainWindow.ExtremeInfo.Name + "\"";
                mainWindow.BusyProgress = 0;
                await Task.Delay(delay);
                mainWindow.IsBusy = false;
                return;
            }

            // If not for all check it's for us
            if (!firmware_forall && !string.Equals(firmware_serialnumber, mainWindow.ExtremeInfo.SerialNumber))
            {
                // Update UI
                mainWindow.BusyText = "Installation failed\n\n" + firmwareInfo.Name + " is for a \"" + firmware_serialnumber + "\", you have \"" + mainWindow.ExtremeInfo.SerialNumber + "\"";
                mainWindow.BusyProgress = 0;
                await Task.Delay(delay);
                mainWindow.IsBusy = false;
                return;
            }
#endif
            // Prepare Extreme for loading...
            try
            {
                mainWindow.BusyText = "Preparing for " + firmwareInfo.Name;
                mainWindow.BusyProgress = double.NaN;
                await Task.Run(() =>
                {
                    packet = Write(new Packet { command = (byte)CPX_CMD.CPX_CMDMCU_ENTER });
                    while (packet.command != (byte)CPX_CMD.CPX_CMDMCU_ACK)
                        packet = Read();
                });

                // Update UI
                mainWindow.BusyText = "Installing " + firmwareInfo.Name;
                mainWindow.BusyProgress = 0;
                await Task.Run(() =>
                {
                    // Send total length and crc
                    Write(new Packet
                    {
                        type = 0,
                        command = (byte)CPX_CMD.CPX_CMDMCU_FIRMWARE,    // command          (1)
                        payload = new List<byte>(BitConverter.GetBytes(firmware_crc))  // [payload]        (2)
                    });
                    Write(new Packet
                    {
                        type = 0,
                        command = (byte)CPX_CMD.CPX_CMDMCU_LENGTH,      // command          (1)
                        payload = new List<byte>(BitConverter.GetBytes(firmware_length))  // [payload]        (4)
                    });
                });

                // Send firmware by 512-bytes blocks
                for (int offset = 0; offset < firmware_length; offset += CPX_BLOCK_SIZE)
                {
                    int block = offset / CPX_BLOCK_SIZE;

                    await Task.Run(() =>
                    {
                        int length = Math.Min((int)firmware_length - offset, CPX_BLOCK_SIZE);
                        List<byte> buffer = new List<byte>();
                        buffer.AddRange(BitConverter.GetBytes((UInt16)block));
                        buffer.AddRange(firmware.GetRange(offset, length));
                        Write(new Packet
                        {
                            type = 0,
                            command = (byte)CPX_CMD.CPX_CMDMCU_BLOCK,
                            payload = buffer
                        });
                    });

                    // Update UI
                    mainWindow.BusyProgress = (double)offset / firmware_length;
                }
            }
            catch(Exception ex)
            {
                // Update UI
                mainWindow.BusyText = "Firmware installation failed\n\n" + ex.Message;
                mainWindow.BusyProgress = 0;
                await Task.Delay(delay);
                Disconnect();
                mainWindow.IsBusy = false;
                return;
            }

            // Update UI
            mainWindow.BusyText = firmwareInfo.Name + " Firmware installed";
            await Task.Delay(delay);
            Disconnect();
            mainWindow.IsBusy = false;
        }

        // Extreme API

        public bool IsWet
        {
            get
            {
                Packet response = Write(new Packet { command = Packet.CMD_WET });
                return BitConverter.ToBoolean(response.payload.ToArray(), 0);
            }
            set
            {
                Write(new Packet { command = Packet.CMD_SET_WET, payload = new List<byte>(BitConverter.GetBytes(value)) });
            }
        }

        public UInt16 Pamb
        {
            get
            {
                Packet response = Write(new Packet { command = Packet.CMD_PAMB });
                return BitConverter.ToUInt16(response.payload.ToArray(), 0);
            }
            set
            {
                Write(new Packet { command = Packet.CMD_SET_PAMB, payload = new List<byte>(BitConverter.GetBytes(value)) });
            }
        }

        public void Menu()
        {
            Write(new Packet { command = Packet.CMD_MENU });
        }

        public void Enter()
        {
            Write(new Packet { command = Packet.CMD_ENTER });
        }

        public ExtremeConfig ExtremeConfig
        {
            get
            {
                Packet response = Write(new Packet { command = Packet.CMD_COMPUTER });
                return new ExtremeConfig(response.payload.ToArray());
            }
            set
            {
                Write(new Packet { command = Packet.CMD_SET_COMPUTER, payload = new List<byte>(value.Data) });
            }
        }
    }

    class Packet
    {
        public byte type;
        public byte command;
        public List<byte> payload;

        public static readonly byte CMD_DEVICENAME = 0x92;          //  DeviceName (M)
        public static readonly byte CMD_VERSION = 0x93;             //  Version (M)
        public static readonly byte CMD_SERIALNUMBER = 0x91;        //  SerialNumber (M)
        public static readonly byte CMD_COMPUTER = 0xA0;            //  Get computer (M)
        public static readonly byte CMD_SET_COMPUTER = 0xA1;        //  Set computer (M)
        public static readonly byte CMD_LOGBOOK = 0xA2;             //  Logbook information (M)
        public static readonly byte CMD_DIVE = 0xA3;                //  Dive information (M)
        public static readonly byte CMD_MENU = 0xA4;                //  Send Menu Key (M)
        public static readonly byte CMD_ENTER = 0xA5;               //  Send Enter Key (M)
        public static readonly byte CMD_WET = 0xA6;                 //  Get wet sensor (M)
        public static readonly byte CMD_SET_WET = 0xA7;             //  Set wet sensor (M)
        public static readonly byte CMD_PAMB = 0xA8;                //  Get ambient pressure (M)
        public static readonly byte CMD_SET_PAMB = 0xA9;            //  Set ambient pressure (M)
        public static readonly byte CMD_CLOSE = 0xAA;               //  Close the communication (M)
    }
}
