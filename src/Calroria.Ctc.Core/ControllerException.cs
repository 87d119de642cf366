/*
 * Wraps native controller status codes in an exception whose message pairs the failed operation
 * with a readable cause.
 */
namespace Calroria.Ctc.Core;

public sealed class ControllerException(string operation, int code) : Exception($"{operation}: {Describe(code)}")
{
    public int Code { get; } = code;

    /// <summary>
    /// Any code not listed here, including any positive value, gets a generic message, while Code
    /// keeps the raw number.
    /// </summary>
    public static string Describe(int code) => code switch
    {
        -101 or -103 => "controller not found; check USB connection",
        -105 or -106 => "controller could not be opened; close other utilities using it",
        -405 => "I2C bus is busy",
        -406 => "I2C read failed",
        -407 => "target did not acknowledge",
        -408 => "transfer timed out; check target power and bus connections",
        -402 => "I2C speed has not been configured",
        -3 => "controller handle is invalid; reconnect the USB device",
        _ => "native controller operation failed",
    };
}
