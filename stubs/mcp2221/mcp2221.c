/* Stand-in for Microchip's mcp2221_dll_um_x64.dll and the CTC board behind it.
 * Not the vendor library: it exports the functions that NativeBridge imports and
 * simulates one MCP2221 controller wired to one DDR5 module (HUB/SPD at 0x50,
 * PMIC at 0x48, RCD at 0x58), so that the project's own NativeBridge and
 * Mcp2221Controller run unchanged in the tests. Built as a shared library named
 * mcp2221_dll_um_x64.dll by the test project. */
#include <stdint.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))
#define NOT_FOUND -101
#define BAD_HANDLE -3
#define NO_ACK -407

static intptr_t opened;
static int last_error;
static uint8_t hub[256], hub_pointer;
static uint8_t pmic[256], pmic_pointer;
static uint8_t rcd[16][256][256 + 3];
static uint8_t rcd_channel, rcd_page, rcd_register;

/* ADC samples of R31 for each R30 selection: SWA-SWD, -, VIN_BULK, VIN_MGMT, VBIAS, VOUT_1.8, VOUT_1.0. */
static const uint8_t pmic_samples[16] = {73, 74, 75, 76, 0, 171, 220, 72, 120, 67};

static void reset_module(void)
{
    static const uint8_t hub_registers[] = {0x51, 0x18, 0x12, 0x80, 0xB3, 0x03};
    static const uint8_t spd_header[] = {0x30, 0x10, 0x12, 0x01, 0x04, 0x00, 0x00, 0x62};
    memset(hub, 0, sizeof hub);
    memcpy(hub, hub_registers, sizeof hub_registers);
    hub[28] = 0x50; hub[29] = 0x05; /* high limit 85 °C */
    hub[32] = 0xF0; hub[33] = 0x05; /* critical high 95 °C */
    hub[49] = 0xE8; hub[50] = 0x01; /* current temperature 30.5 °C */
    memcpy(hub + 0x80, spd_header, sizeof spd_header);
    memset(pmic, 0, sizeof pmic);
    pmic[0x0C] = 8; pmic[0x0D] = 10; pmic[0x0E] = 12; pmic[0x0F] = 14;
    pmic[0x3B] = 0x12;
    pmic[0x3C] = 0x86; pmic[0x3D] = 0x32;
    memset(rcd, 0, sizeof rcd);
    hub_pointer = pmic_pointer = 0;
    rcd_channel = rcd_page = rcd_register = 0;
}

static void write_string(uint16_t *target, const char *text)
{
    while (*text) *target++ = (uint16_t)*text++;
    *target = 0;
}

EXPORT int Mcp2221_GetConnectedDevices(uint32_t vid, uint32_t pid, uint32_t *count) { *count = 1; return 0; }

EXPORT intptr_t Mcp2221_OpenByIndex(uint32_t vid, uint32_t pid, uint32_t index)
{
    if (index != 0) { last_error = NOT_FOUND; return 0; }
    reset_module();
    last_error = 0;
    return opened = 1;
}

EXPORT int Mcp2221_GetLastError(void) { return last_error; }
EXPORT int Mcp2221_Close(intptr_t handle) { if (handle != opened || !opened) return BAD_HANDLE; opened = 0; return 0; }
EXPORT int Mcp2221_SetSpeed(intptr_t handle, uint32_t speed) { return handle == opened && opened ? 0 : BAD_HANDLE; }
EXPORT int Mcp2221_GetProductDescriptor(intptr_t handle, uint16_t *value) { write_string(value, "MCP2221 stand-in"); return 0; }
EXPORT int Mcp2221_GetSerialNumberDescriptor(intptr_t handle, uint16_t *value) { write_string(value, "STANDIN-0001"); return 0; }

static int write_target(intptr_t handle, uint32_t count, uint8_t address, const uint8_t *data)
{
    if (handle != opened || !opened) return BAD_HANDLE;
    if (address == 0x50 || address == 0x48)
    {
        uint8_t *registers = address == 0x50 ? hub : pmic, *pointer = address == 0x50 ? &hub_pointer : &pmic_pointer;
        if (count == 0) return 0;
        *pointer = data[0];
        for (uint32_t i = 1; i < count; i++)
        {
            uint8_t target = (*pointer)++;
            registers[target] = data[i];
            if (address == 0x48 && target == 0x30)
                pmic[0x31] = (data[i] & 0x80) ? pmic_samples[(data[i] >> 3) & 0x0F] : 0;
        }
        return 0;
    }
    if (address == 0x58)
    {
        if (count < 6) return 0;
        rcd_channel = data[3] & 0x0F; rcd_page = data[4]; rcd_register = data[5];
        uint32_t width = data[0] == 0xC6 ? 1 : data[0] == 0xCA ? 2 : data[0] == 0xCE ? 4 : 0;
        for (uint32_t i = 0; i < width && 6 + i < count; i++) rcd[rcd_channel][rcd_page][rcd_register + i] = data[6 + i];
        return 0;
    }
    return NO_ACK;
}

static int read_target(intptr_t handle, uint32_t count, uint8_t address, uint8_t *data)
{
    if (handle != opened || !opened) return BAD_HANDLE;
    if (address == 0x50 || address == 0x48)
    {
        uint8_t *registers = address == 0x50 ? hub : pmic, *pointer = address == 0x50 ? &hub_pointer : &pmic_pointer;
        for (uint32_t i = 0; i < count; i++) data[i] = registers[(*pointer)++];
        return 0;
    }
    if (address == 0x58)
    {
        uint8_t block[6] = {5, 0};
        memcpy(block + 2, rcd[rcd_channel][rcd_page] + rcd_register, 4);
        for (uint32_t i = 0; i < count; i++) data[i] = i < sizeof block ? block[i] : 0xFF;
        return 0;
    }
    return NO_ACK;
}

EXPORT int Mcp2221_I2cWrite(intptr_t handle, uint32_t count, uint8_t address, uint8_t seven_bit, uint8_t *data) { return write_target(handle, count, address, data); }
EXPORT int Mcp2221_I2cWriteNoStop(intptr_t handle, uint32_t count, uint8_t address, uint8_t seven_bit, uint8_t *data) { return write_target(handle, count, address, data); }
EXPORT int Mcp2221_I2cRead(intptr_t handle, uint32_t count, uint8_t address, uint8_t seven_bit, uint8_t *data) { return read_target(handle, count, address, data); }
EXPORT int Mcp2221_I2cReadRestart(intptr_t handle, uint32_t count, uint8_t address, uint8_t seven_bit, uint8_t *data) { return read_target(handle, count, address, data); }
EXPORT int Mcp2221_I2cCancelCurrentTransfer(intptr_t handle) { return 0; }
EXPORT int Mcp2221_SetGpioSettings(intptr_t handle, uint8_t runtime, uint8_t *functions, uint8_t *directions, uint8_t *outputs) { return 0; }
EXPORT int Mcp2221_SetAdcVref(intptr_t handle, uint8_t runtime, uint8_t reference) { return 0; }

/* Channel 1 is VIN_BULK through the CTC3 divider: 621 of 1024 reads as 12.01 V. */
EXPORT int Mcp2221_GetAdcData(intptr_t handle, uint32_t *data) { data[0] = 0; data[1] = 621; data[2] = 0; return 0; }
