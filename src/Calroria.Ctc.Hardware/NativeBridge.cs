/*
 * Binds the MCP2221 native DLL through stdcall P/Invoke behind INativeBridge, so the controller
 * can be given another implementation. Each bridge method forwards to one native function, or to
 * three in Adc, and returns its int status unchanged; the controller treats 0 as success.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Calroria.Ctc.Hardware;

/// <summary>
/// Open returns a handle, where 0 or -1 means failure and LastError gives the code; the other int
/// methods return a status code instead.
/// </summary>
public interface INativeBridge
{
    int Count(out uint count);
    nint Open(uint index);
    int LastError();
    int Close(nint handle);
    int Speed(nint handle, uint hertz);
    string Product(nint handle);
    string Serial(nint handle);
    int Write(nint handle, byte address, byte[] bytes, bool noStop);
    int Read(nint handle, byte address, byte[] bytes, bool restart);
    int Cancel(nint handle);
    int Leds(nint handle, bool first, bool second);
    int Adc(nint handle, uint[] values);
}

public sealed class NativeBridge : INativeBridge
{
    private const string Dll = "mcp2221_dll_um_x64.dll";
    /// <summary>
    /// Count and Open pass both ids, so only devices matching them are counted or opened.
    /// </summary>
    private const uint Vid = 0x04D8; private const uint Pid = 0x00DD;
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)] private static extern int Mcp2221_GetConnectedDevices(uint vid, uint pid, out uint count);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)] private static extern nint Mcp2221_OpenByIndex(uint vid, uint pid, uint index);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)] private static extern int Mcp2221_GetLastError();
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)] private static extern int Mcp2221_Close(nint handle);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)] private static extern int Mcp2221_SetSpeed(nint handle, uint speed);
    /// <summary>
    /// CharSet.Unicode marshals the StringBuilder as UTF-16, and ExactSpelling stops the runtime
    /// from probing for A or W suffixed entry points.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, ExactSpelling = true)] private static extern int Mcp2221_GetProductDescriptor(nint handle, StringBuilder value);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, ExactSpelling = true)] private static extern int Mcp2221_GetSerialNumberDescriptor(nint handle, StringBuilder value);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)] private static extern int Mcp2221_I2cWrite(nint handle, uint count, byte address, byte sevenBit, byte[] data);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)] private static extern int Mcp2221_I2cWriteNoStop(nint handle, uint count, byte address, byte sevenBit, byte[] data);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)] private static extern int Mcp2221_I2cRead(nint handle, uint count, byte address, byte sevenBit, [Out] byte[] data);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)] private static extern int Mcp2221_I2cReadRestart(nint handle, uint count, byte address, byte sevenBit, [Out] byte[] data);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)] private static extern int Mcp2221_I2cCancelCurrentTransfer(nint handle);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)] private static extern int Mcp2221_SetGpioSettings(nint handle, byte runtime, byte[] functions, byte[] directions, byte[] outputs);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)] private static extern int Mcp2221_SetAdcVref(nint handle, byte runtime, byte reference);
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)] private static extern int Mcp2221_GetAdcData(nint handle, [Out] uint[] data);
    public int Count(out uint count) => Mcp2221_GetConnectedDevices(Vid, Pid, out count); public nint Open(uint index) => Mcp2221_OpenByIndex(Vid, Pid, index); public int LastError() => Mcp2221_GetLastError(); public int Close(nint handle) => Mcp2221_Close(handle); public int Speed(nint handle, uint hertz) => Mcp2221_SetSpeed(handle, hertz);
    /// <summary>
    /// The descriptor is written into a 256-character buffer; on a nonzero status a fixed fallback
    /// text is returned instead.
    /// </summary>
    public string Product(nint handle) { StringBuilder value = new(256); return Mcp2221_GetProductDescriptor(handle, value) == 0 ? value.ToString() : "MCP2221 USB bridge"; }
    public string Serial(nint handle) { StringBuilder value = new(256); return Mcp2221_GetSerialNumberDescriptor(handle, value) == 0 ? value.ToString() : "Unavailable"; }
    /// <summary>
    /// noStop selects the variant that ends without a stop condition, ready for a repeated-start
    /// read; the count comes from the array length, and sevenBit is always 1.
    /// </summary>
    public int Write(nint handle, byte address, byte[] bytes, bool noStop) => noStop ? Mcp2221_I2cWriteNoStop(handle, (uint)bytes.Length, address, 1, bytes) : Mcp2221_I2cWrite(handle, (uint)bytes.Length, address, 1, bytes);
    /// <summary>
    /// The native call fills bytes in place, and [Out] marshals the data back to the caller's
    /// array.
    /// </summary>
    public int Read(nint handle, byte address, byte[] bytes, bool restart) => restart ? Mcp2221_I2cReadRestart(handle, (uint)bytes.Length, address, 1, bytes) : Mcp2221_I2cRead(handle, (uint)bytes.Length, address, 1, bytes);
    public int Cancel(nint handle) => Mcp2221_I2cCancelCurrentTransfer(handle);
    /// <summary>
    /// Only the first two entries carry values other than 0xFF, and their outputs are inverted:
    /// true writes 0 and false writes 1.
    /// </summary>
    public int Leds(nint handle, bool first, bool second) => Mcp2221_SetGpioSettings(handle, 1, [0, 0, 0xFF, 0xFF], [0, 0, 0xFF, 0xFF], [(byte)(first ? 0 : 1), (byte)(second ? 0 : 1), 0xFF, 0xFF]);
    /// <summary>
    /// GPIO setup, then the ADC reference, then the data read run in that order; the first nonzero
    /// status is returned and later steps are skipped, so values is written only when both setup
    /// steps succeed.
    /// </summary>
    public int Adc(nint handle, uint[] values) { var code = Mcp2221_SetGpioSettings(handle, 1, [0xFF, 0xFF, 0x02, 0xFF], [0xFF, 0xFF, 0x01, 0xFF], [0xFF, 0xFF, 0xFF, 0xFF]); if (code != 0) return code; code = Mcp2221_SetAdcVref(handle, 1, 0); return code != 0 ? code : Mcp2221_GetAdcData(handle, values); }
}
