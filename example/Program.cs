// The device API of the Extreme library, called from another program:
// dotnet run -c Release --project example -- <ambient pressure mbar> <diver name> <GF lo %>
using System;
using System.Linq;
using Extreme;

class Window : IMainWindow
{
    string busyText;
    public bool IsBusy { get; set; }
    public double BusyProgress { get; set; }
    public bool IsConnected { get; set; }
    public ExtremeInfo ExtremeInfo { get; set; }
    public string BusyText
    {
        get => busyText;
        set => Console.WriteLine(busyText = value);
    }
}

static class Program
{
    static async System.Threading.Tasks.Task Main(string[] args)
    {
        Window window = new Window();
        Logic logic = new Logic(window);
        foreach (var device in await logic.Scan())
        {
            await logic.Connect(device);
            if (window.IsConnected) break;
        }
        if (!window.IsConnected) return;
        Console.WriteLine("Serial: " + window.ExtremeInfo.SerialNumber + ", name: " + window.ExtremeInfo.Name + ", version: " + window.ExtremeInfo.SoftwareVersion);

        Console.WriteLine("Wet: " + logic.IsWet);
        logic.IsWet = !logic.IsWet;
        Console.WriteLine("Wet: " + logic.IsWet);
        Console.WriteLine("Pamb: " + logic.Pamb + " mbar");
        logic.Pamb = ushort.Parse(args[0]);
        Console.WriteLine("Pamb: " + logic.Pamb + " mbar");
        logic.Menu();
        logic.Enter();
        Console.WriteLine("Menu and Enter pressed");

        ExtremeConfig config = logic.ExtremeConfig;
        foreach (ExtremeConfig.Property property in config.Properties)
            Console.WriteLine(property.Name + ": " + ((dynamic)property).Value);
        config.Properties.OfType<ExtremeConfig.PropertyString32>().First(p => p.Name == "Diver name").Value = args[1];
        config.Properties.OfType<ExtremeConfig.PropertyUInt8>().First(p => p.Name == "GF lo (%)").Value = byte.Parse(args[2]);
        logic.ExtremeConfig = config;
        config = logic.ExtremeConfig;
        foreach (ExtremeConfig.Property property in config.Properties.Where(p => p.Name == "Diver name" || p.Name == "GF lo (%)"))
            Console.WriteLine(property.Name + ": " + ((dynamic)property).Value);

        logic.Disconnect();
        Console.WriteLine("Disconnected");
    }
}
