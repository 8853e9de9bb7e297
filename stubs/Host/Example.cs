// A short example of SelneZa's public calls that the app doesn't make, on the phone stand-in:
// dotnet run --project stubs/Host -- example
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using cc.alnero.utils;
using SelneZa.cc.alnero.utils;

namespace Stubs
{
    static class Example
    {
        public static void Run()
        {
            var license = new License();
            Console.WriteLine("License.GetManufacturer: " + license.GetManufacturer());
            Console.WriteLine("License.CheckNokia: " + license.CheckNokia());
            Console.WriteLine("License.GetDeviceUniqueID: " + Convert.ToHexString(license.GetDeviceUniqueID()));
            foreach (var hexa in new[] { "#FF1E5A96", "blue" })
            {
                var c = ADRotator.GetColorFromHexa(hexa, Colors.White).Color;
                Console.WriteLine($"ADRotator.GetColorFromHexa({hexa}): A={c.A} R={c.R} G={c.G} B={c.B}");
            }

            var ui = Deployment.Current.Dispatcher;
            Toast toast = null;
            using var done = new ManualResetEventSlim();
            ui.Invoke(() =>
            {
                toast = new Toast();
                toast.showPopUp("first message");
                toast.showPopUp("second message");
                UIHelper.SetTimeout(500, () => { Console.WriteLine("UIHelper.SetTimeout: ran after 500 ms"); done.Set(); });
            });
            done.Wait();
            ui.Invoke(() => Console.WriteLine("Toast.showPopUp shows: " + ((TextBlock)toast.FindName("toastTextBlock")).Text));
            Thread.Sleep(3500);
            ui.Invoke(() => Console.WriteLine("Toast.showPopUp 3.5 s later shows: " + ((TextBlock)toast.FindName("toastTextBlock")).Text));
        }
    }
}
