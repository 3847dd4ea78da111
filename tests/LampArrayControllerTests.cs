/*
 * Runs LampArrayController against an eight-lamp array plugged into the process-wide device set
 * that DeviceWatcher keeps, then reads back the colour each lamp was last given. Each test gets a
 * fresh controller and array. Because the array is plugged in before InitializeAsync, Start
 * reports it at once, and the controller holds it before any test body runs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using SelfCTRL.Services;
using Windows.Devices.Enumeration;
using Windows.Devices.Lights;
using Xunit;

namespace SelfCTRL.Tests
{
    public class LampArrayControllerTests : IDisposable
    {
        private readonly LampArray _lamps = new("lamps-" + Guid.NewGuid(), 8, isAvailable: true);
        private readonly LampArrayController _controller = new();

        public LampArrayControllerTests()
        {
            DeviceWatcher.PlugIn("Test keyboard", _lamps);
            _controller.InitializeAsync().Wait();
        }

        public void Dispose()
        {
            _controller.Dispose();
            // The controller is disposed first, which stops its watcher, so this unplug reaches
            // only watchers still started.
            DeviceWatcher.Unplug(_lamps.DeviceId);
        }

        [Fact]
        public async Task PluggingInAndOutReportsTheDevice()
        {
            // This second controller also hears of the fixture's keyboard on Start, so name starts
            // at a value no event gives, and the strip's name must overwrite it.
            using var controller = new LampArrayController();
            string? name = "none yet";
            bool? connected = null;
            controller.DeviceChanged += (_, n) => name = n;
            controller.ConnectedChanged += (_, c) => connected = c;
            await controller.InitializeAsync();
            var strip = new LampArray("strip-" + Guid.NewGuid(), 3, isAvailable: false);

            DeviceWatcher.PlugIn("Light strip", strip);
            Assert.Equal("Light strip", name);
            // The strip is built with isAvailable false, and OnDeviceAdded passes
            // lampArray.IsAvailable on unchanged.
            Assert.False(connected);

            DeviceWatcher.Unplug(strip.DeviceId);
            // OnDeviceRemoved clears only when the id matches the array it holds, which is the
            // strip, as the last one added.
            Assert.Null(name);
        }

        [Fact]
        public void FixedShowsTheColourOnEveryLampWhileActive()
        {
            // The colour is set before START, as it may be while stopped, and kept for it.
            _controller.SetCurrentColor(10, 20, 30);
            // While inactive, Draw paints Scaled(0), black, whatever colour is set.
            Assert.All(_lamps.Lamps, c => Assert.Equal((0, 0, 0), (c.R, c.G, c.B)));

            _controller.SetActive(true);
            Assert.All(_lamps.Lamps, c => Assert.Equal((10, 20, 30), (c.R, c.G, c.B)));

            _controller.SetActive(false);
            Assert.All(_lamps.Lamps, c => Assert.Equal((0, 0, 0), (c.R, c.G, c.B)));
        }

        [Fact]
        public void WaveGivesLampsOfDifferingBrightnessInTheColour()
        {
            _controller.SetMode(EffectMode.Wave);
            _controller.SetActive(true);
            // Each setter redraws. R and B are truncated separately: brightness 0.854 gives R 170
            // (from 170.7) and B 85 (from 85.4), hence the tolerance of 1 below.
            _controller.SetCurrentColor(200, 0, 100);

            // A copy is taken, since the wave timer keeps redrawing the lamps every 50 ms.
            var lamps = _lamps.Lamps.ToArray();
            // At phase 0 with 8 lamps, lamp 0 has brightness 0.5 (R 100), lamp 2 has brightness 1
            // (R 200) and lamp 6 about 0.
            Assert.True(lamps.Select(c => c.R).Distinct().Count() > 2);
            // Every lamp is the colour at some brightness: green off, blue half of red.
            Assert.All(lamps, c => Assert.True(c.G == 0 && Math.Abs(c.R / 2 - c.B) <= 1));
        }
    }
}
