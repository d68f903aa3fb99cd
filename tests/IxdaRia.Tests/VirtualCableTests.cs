/*
 * Checks how VirtualCableManager detects the cable endpoint listed by TestSupport, advises on
 * setup and routes audio. The first test leaves the cable visible, so it is found and routed. The
 * second writes a hidden-devices file holding the cable's id, so the manager sees no cable and
 * routing asks for an install.
 */
using IxdaRia.Audio.Devices;
using IxdaRia.Core.IPC;
using Microsoft.Extensions.Logging.Abstractions;

namespace IxdaRia.Tests;

public class VirtualCableTests
{
    private static VirtualCableManager Manager(AudioDeviceManager devices) => new(devices, NullLogger<VirtualCableManager>.Instance);

    [Fact]
    public void The_installed_cable_is_detected_and_routed_to_the_real_speakers()
    {
        using var devices = new AudioDeviceManager(Path.Combine(Path.GetTempPath(), "none.json"));
        var manager = Manager(devices);

        var status = manager.DetectVirtualCable();
        Assert.True(status.IsInstalled);
        Assert.Equal(TestSupport.CableId, status.DeviceId);
        Assert.Equal("VB-Audio Virtual Cable", status.DetectedDriver);

        var setup = manager.GetSetupInfo();
        Assert.True(setup.SetupRequired); // installed, but not the default device
        Assert.True(setup.CanAutoRoute);

        var routing = manager.ConfigureRouting();
        Assert.True(routing.Success);
        Assert.Equal(status.DeviceName, routing.CaptureDeviceName);
        // Routing sends the cable's audio to the default speakers endpoint.
        Assert.Equal("Speakers (Test Audio)", routing.OutputDeviceName);
    }

    [Fact]
    public async Task Without_a_cable_setup_asks_for_the_driver_and_routing_fails()
    {
        var dir = Directory.CreateTempSubdirectory("ixdaria").FullName;
        // A JSON array holding the cable's id, read by the device manager as its hidden list.
        File.WriteAllText(Path.Combine(dir, IpcTransport.DeviceHiddenFileName), $"[\"{TestSupport.CableId}\"]");
        using var devices = new AudioDeviceManager(Path.Combine(dir, IpcTransport.DeviceHiddenFileName));
        var manager = Manager(devices);

        Assert.False(manager.DetectVirtualCable().IsInstalled);
        Assert.Equal("https://vb-audio.com/Cable/", manager.GetSetupInfo().DownloadUrl);
        var routing = manager.ConfigureRouting();
        Assert.False(routing.Success);
        Assert.True(routing.RequiresInstall);
        Assert.False(await manager.InstallVirtualCableSilentlyAsync()); // no installer ships beside the program
    }
}
