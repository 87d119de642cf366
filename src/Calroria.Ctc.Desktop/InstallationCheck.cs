/*
 * Checks that the installed package can run, without sending any device command. It requires a
 * 64-bit process, confirms that the bundled files exist, loads both native libraries and resolves
 * the exports it expects without calling them, and checks where the default script helper is
 * found. The first failure ends the checks and its message is recorded. A JSON report goes to the
 * given path, and the method returns 0 on a pass, 1 on a failed check and 2 when the report cannot
 * be written.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Calroria.Ctc.Hardware;

namespace Calroria.Ctc.Desktop;

public static class InstallationCheck
{
    public static int Write(string reportPath)
    {
        var results = new Dictionary<string, string>();
        // Handles of the loaded libraries, so that finally can release whatever loaded before a
        // failure.
        var libraries = new List<nint>();
        bool passed = false;
        try
        {
            if (!Environment.Is64BitProcess)
            {
                throw new PlatformNotSupportedException("The package requires x64.");
            }
            string baseDirectory = AppContext.BaseDirectory;
            foreach (string relative in new[]
            {
                "Help/index.html", "native/DDR5Cntrl.exe",
                "native/mcp2221_dll_um_x64.dll",
                "ThirdPartyNotices/microchip/MCP2221 DLL License Agreement.pdf"
            })
            {
                // The DLL loaded below is not in this list; if it is missing, its load failure
                // becomes the recorded error.
                if (!File.Exists(Path.Combine(baseDirectory, relative)))
                {
                    throw new FileNotFoundException("Missing package file: " + relative);
                }
                results[relative] = "present";
            }
            nint mcp = NativeLibrary.Load(Path.Combine(
                baseDirectory, "native", "mcp2221_dll_um_x64.dll"));
            libraries.Add(mcp);
            foreach (string export in new[]
            {
                "Mcp2221_OpenByIndex", "Mcp2221_I2cReadRestart",
                "Mcp2221_I2cWriteNoStop", "Mcp2221_Close"
            })
            {
                // GetExport throws when a name is absent; resolving the exports without calling
                // them tests only that they are present.
                NativeLibrary.GetExport(mcp, export);
            }
            results["MCP2221"] = "loaded; expected exports present; no functions called";
            nint ddr = NativeLibrary.Load(Path.Combine(
                baseDirectory, "native", "DDR5Cntrl.dll"));
            libraries.Add(ddr);
            NativeLibrary.GetExport(ddr, "OpenByIndex");
            results["DDR5Cntrl.dll"] =
                "loaded; OpenByIndex export present; no functions called";
            // The empty and null arguments ask for the default lookup, which must resolve to the
            // installed native folder.
            string defaultHelper = ScriptProcess.ResolveHelperDirectory("", null);
            if (defaultHelper != Path.Combine(baseDirectory, "native"))
            {
                throw new IOException("Default script helper lookup failed.");
            }
            results["defaultScriptHelper"] =
                "installed native directory; no PATH setup needed";
            passed = true;
        }
        catch (Exception ex)
        {
            results["error"] = ex.Message;
        }
        finally
        {
            // Releases the libraries in reverse order of loading.
            foreach (nint library in libraries.AsEnumerable().Reverse())
            {
                NativeLibrary.Free(library);
            }
        }
        // Any recorded error forces a failure even if passed had been set.
        passed = passed && !results.ContainsKey("error");
        try
        {
            File.WriteAllText(reportPath, JsonSerializer.Serialize(new
            {
                passed,
                runtime = RuntimeInformation.FrameworkDescription,
                process = RuntimeInformation.ProcessArchitecture.ToString(),
                deviceCommandSent = false,
                results
            }, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            // Exit code 2 separates an unwritable report from a failed check, which returns 1.
            return 2;
        }
        return passed ? 0 : 1;
    }
}
