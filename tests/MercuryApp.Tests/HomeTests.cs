using System.Linq;
using Xunit;

namespace MercuryApp.Tests
{
    [Collection("App")]
    public class HomeTests
    {
        [Fact]
        public void StartListsTheDiscoveredDevice()
        {
            Ui.GoHome();
            Ui.WaitFor(() =>
            {
                var row = Ui.DeviceRow("Main House");
                return row != null && Ui.Texts(row).SequenceEqual(new[] { "Main House", "(4 Audio Zones)", "(2 Lighting Zones, 3 Circuits)", "127.0.0.1" });
            }, "the discovered device is listed with its counts and address");
        }
    }
}
