/*
 * End-to-end device tests through Mcp2221Controller and NativeBridge. Each test connects
 * controller 0 and then checks raw bytes or decoded readouts from the HUB, SPD, PMIC and RCD
 * targets and the board. Tests share one bridged device whose register writes persist, so the
 * assembly attribute runs them one at a time. Each test disposes its controller with await using.
 */
using Calroria.Ctc.Core;
using Calroria.Ctc.Hardware;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calroria.Ctc.Tests;

/// <summary>Each device job through Mcp2221Controller and NativeBridge, against the MCP2221 stand-in in stubs/.</summary>
public class DeviceJobTests
{
    /// <summary>
    /// Connects index 0. The caller owns the controller and must dispose it.
    /// </summary>
    static async Task<Mcp2221Controller> Connected()
    {
        var controller = new Mcp2221Controller(new NativeBridge());
        await controller.ConnectAsync(0);
        return controller;
    }

    /// <summary>
    /// Writes one register index, then reads one byte after a repeated start and returns it.
    /// </summary>
    static async Task<byte> Register(II2cController controller, byte address, byte register) =>
        (await controller.TransferAsync(new I2cTransaction(address, [register], 1, true)))[0];

    [Fact]
    public async Task DetectsAndConnectsTheController()
    {
        await using var controller = new Mcp2221Controller(new NativeBridge());
        Assert.Equal(1u, await controller.CountAsync());
        // Before ConnectAsync, transfers fail with this exact message.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => controller.TransferAsync(new I2cTransaction(0x50, [0], 1)));
        Assert.Equal("Connect a controller first.", missing.Message);
        // Only one controller is counted, so index 1 is rejected.
        var notFound = await Assert.ThrowsAsync<ControllerException>(() => controller.ConnectAsync(1));
        Assert.Contains("controller not found", notFound.Message);
        var info = await controller.ConnectAsync(0);
        Assert.Equal(new ControllerInfo(0, "MCP2221 stand-in", "STANDIN-0001", BusCapabilities.All), info);
        // Connected returns the same ControllerInfo instance that ConnectAsync returned.
        Assert.Same(info, controller.Connected);
    }

    [Fact]
    public async Task ScanFindsTheModuleTargets()
    {
        await using var controller = await Connected();
        var found = await controller.ScanAsync(null);
        // The shared address 0x50 is reported as both HUB and SPD.
        Assert.Equal(["0x48 PMIC", "0x50 HUB / SPD", "0x58 RCD"], found.Select(d => $"{d.AddressText} {d.Category}"));
    }

    [Fact]
    public async Task RawTransferWritesAndReadsBackWithRepeatedStart()
    {
        await using var controller = await Connected();
        // A write with no read count returns an empty array. Here it stores 0x21 at register 0x0C.
        Assert.Empty(await controller.TransferAsync(new I2cTransaction(0x48, [0x0C, 0x21])));
        // Reading two bytes from 0x0C returns the value just written, then 10 from the following
        // register.
        Assert.Equal(new byte[] { 0x21, 10 }, await controller.TransferAsync(new I2cTransaction(0x48, [0x0C], 2, true)));
    }

    [Fact]
    public async Task HubSnapshotNamesTheVendorAndSamplesTemperature()
    {
        await using var controller = await Connected();
        var hub = await new DeviceReader(controller).ReadAsync("HUB", 0x50, CancellationToken.None);
        Assert.Contains(new ReadoutField("Manufacturer", "IDT", "03–04"), hub.Fields);
        Assert.Equal((30.5, 85.0, 95.0), (hub.TemperatureSample!.Temperature, hub.TemperatureSample.High, hub.TemperatureSample.Critical));
    }

    [Fact]
    public async Task SpdSnapshotDecodesTheModuleHeader()
    {
        await using var controller = await Connected();
        var spd = await new DeviceReader(controller).ReadAsync("SPD", 0x50, CancellationToken.None);
        Assert.Contains(new ReadoutField("Protocol", "DDR5 SDRAM", "02"), spd.Fields);
        Assert.Contains(new ReadoutField("Module type", "RDIMM", "03"), spd.Fields);
    }

    [Fact]
    public async Task PmicSweepReadsNineRailsAndRestoresR30()
    {
        await using var controller = await Connected();
        await controller.TransferAsync(new I2cTransaction(0x48, [0x30, 0x03]));
        var pmic = await new DeviceReader(controller).ReadAsync("PMIC", 0x48, CancellationToken.None);
        Assert.Equal(9, pmic.Measurements.Count);
        // The expected strings use the same N0 formatting as the readout, so the group separator
        // follows the current culture.
        Assert.Equal($"{1095:N0} mV", pmic.Measurements[0].Voltage);
        Assert.Equal($"{11970:N0} mV", pmic.Measurements.Single(m => m.Rail == "VIN_BULK").Voltage);
        Assert.Equal($"{1000:N0} mA", pmic.Measurements[0].Current);
        Assert.Contains(new ReadoutField("Manufacturer", "Montage Technology Group", "3C–3D"), pmic.Fields);
        Assert.Equal(0x03, await Register(controller, 0x48, 0x30));
    }

    [Fact]
    public async Task PmicControlsApplyTheAdcAndLatchTheOutputs()
    {
        await using var controller = await Connected();
        var controls = new PmicControls(controller);
        Assert.False((await controls.ReadStateAsync(0x48, CancellationToken.None)).OutputsEnabled);
        var update = await controls.ApplyAdcAsync(0x48, true, 7, CancellationToken.None);
        // Selection 7 gives 0x80 | (7 << 3) = 0xB8, with a sample of 72.
        Assert.Equal(((byte)0xB8, (byte?)72), (update.AdcControl, update.AdcSample));
        Assert.Equal(new byte[] { 8, 10, 12, 14 }, update.Currents);
        // Selection 4 is refused.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => controls.ApplyAdcAsync(0x48, true, 4, CancellationToken.None));
        var state = await controls.EnableOutputsAsync(0x48, CancellationToken.None);
        Assert.True(state.OutputsEnabled);
        // After enabling, register 0x32 reads 0xA0.
        Assert.Equal(0xA0, await Register(controller, 0x48, 0x32));
    }

    [Fact]
    public async Task HubTemperatureReadsChecksIdentityAndSetsLimits()
    {
        await using var controller = await Connected();
        var hub = new HubTemperature(controller);
        Assert.Equal(85, (await hub.ReadAsync(0x50, true, CancellationToken.None)).High);
        // Address 0x48 fails the identity check, so the temperature read is refused there.
        await Assert.ThrowsAsync<NotSupportedException>(() => hub.ReadAsync(0x48, true, CancellationToken.None));
        var applied = await hub.SetLimitsAsync(0x50, 70.25, 90, CancellationToken.None);
        Assert.Equal((70.25, 90.0), (applied.High, applied.Critical));
        // The new high limit of 91 is above the critical limit of 90.
        await Assert.ThrowsAsync<ArgumentException>(() => hub.SetLimitsAsync(0x50, 91, 90, CancellationToken.None));
        var read = await hub.ReadAsync(0x50, false, CancellationToken.None);
        Assert.Equal((70.25, 90.0, TemperatureAlert.Normal), (read.High, read.Critical, read.Alert));
    }

    [Fact]
    public async Task RcdWritesAndReadsBackARegister()
    {
        await using var controller = await Connected();
        var rcd = new RcdAccess(controller);
        // A 4-byte write of 0xCAFEBABE followed by a 1-byte write of 0x12 changes only the low
        // byte, giving 0xCAFEBA12.
        await rcd.WriteAsync(0x58, 1, 2, 0x10, 4, 0xCAFEBABE, CancellationToken.None);
        await rcd.WriteAsync(0x58, 1, 2, 0x10, 1, 0x12, CancellationToken.None);
        Assert.Equal("0xCAFEBA12", (await rcd.ReadAsync(0x58, 1, 2, 0x10, CancellationToken.None)).ValueHex);
        // Changing the second argument from 1 to 0 reads a location that still holds 0.
        Assert.Equal(0u, (await rcd.ReadAsync(0x58, 0, 2, 0x10, CancellationToken.None)).Value);
    }

    [Fact]
    public async Task BoardSetsLedsAndReadsVinBulkOnCtc3Only()
    {
        await using var controller = await Connected();
        await controller.SetLedsAsync(true, false);
        // Only the Ctc3 profile supports VIN_BULK, which reads 12.01 here.
        Assert.Equal(12.01, await controller.ReadBulkVoltageAsync(BoardProfile.Ctc3));
        await Assert.ThrowsAsync<NotSupportedException>(() => controller.ReadBulkVoltageAsync(BoardProfile.Ctc2));
    }
}
