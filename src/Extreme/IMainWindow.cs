/*
 * Declares the settable busy flag, progress, status text, connection flag and device info of a
 * window.
 */
namespace Extreme {
    public interface IMainWindow {
        bool IsBusy { get; set; }
        double BusyProgress { get; set; }
        string BusyText { get; set; }
        bool IsConnected { get; set; }
        ExtremeInfo ExtremeInfo { get; set; }
    }
}
