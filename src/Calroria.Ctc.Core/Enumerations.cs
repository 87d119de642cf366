/*
 * Shared enumerations: bus capability flags that combine with bitwise OR, board profiles, JEDEC ID
 * check outcomes and temperature alert levels.
 */
namespace Calroria.Ctc.Core;
[Flags]
public enum BusCapabilities { None = 0, I2c = 1, RepeatedStart = 2, Gpio = 4, Adc = 8, I3c = 16, All = I2c | RepeatedStart | Gpio | Adc | I3c }
public enum BoardProfile { Ctc2, Ctc3 }
public enum JedecIdStatus { Known, Unknown, InvalidParity, Reserved }
public enum TemperatureAlert { Normal, High, Critical }
