using Xamarin.Forms;

namespace FirmwareManager
{
    public class App : Application
    {
        public App()
        {
            MainPage = new MainPage();
        }
    }
}
