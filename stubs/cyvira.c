/* Stand-in for the Cyvira reader and its control library (CyviraRdrControl.dll): the RDR_*
   functions that CyviraRDRControl calls, with its argument types (a bool is a 4-byte int, serial
   numbers are 32 bytes padded with zero bytes, RF parameter blocks are 128 bytes).
   The file .cyvira of the settings folder, read at every call, holds the firmware version
   (MAJOR.MINOR) and then one serial number a line. The reader keeps one state for all its
   serials: RF, polling, antenna, RF parameters and contact speed. A card whose reader file names
   an antenna is reached by PC/SC only while polling is on with that antenna. */
#include <stdint.h>
#include <string.h>
#include "stub.h"

#define RDR_NO_ERROR       0
#define RDR_ERR_NOT_FOUND  1 /* no reader, or none with that serial */
#define RDR_ERR_NOT_OPEN   2 /* no reader is open */
#define RDR_ERR_SIZE       3 /* a buffer of the wrong size */

#define MAX_SERIAL_NUMBER 32
#define MAX_DEVICES       5
#define RF_PARAMS_SIZE    128

static const unsigned char m_switchCommand[7] = { 0xFF, 0x00, 0x00, 0x00, 0x03, 0x13, 0x15 };

static struct
{
    int open;
    unsigned char serial[MAX_SERIAL_NUMBER];
    int rf, polling, antenna;
    unsigned char staticRF[RF_PARAMS_SIZE], dynamicRF[RF_PARAMS_SIZE], speed;
} m_reader = { 0, { 0 }, 1, 1, ANTENNA_FRONT };

/* Reads .cyvira; gives the count of serials. */
static int read_settings(unsigned char serials[MAX_DEVICES][MAX_SERIAL_NUMBER], unsigned *major, unsigned *minor)
{
    char line[MAX_SERIAL_NUMBER + 1];
    int count = 0;
    FILE *f = stub_open(".cyvira");

    if (f == NULL)
        return 0;
    if (fscanf(f, "%u.%u", major, minor) == 2)
        while (count < MAX_DEVICES && fscanf(f, "%32s", line) == 1)
        {
            memset(serials[count], 0, MAX_SERIAL_NUMBER);
            memcpy(serials[count++], line, strlen(line));
        }
    fclose(f);
    return count;
}

int cyvira_reaches(int antenna)
{
    return antenna == ANTENNA_ANY || (m_reader.polling && m_reader.antenna == antenna);
}

/* Opens the reader with serial SN, or the first one when SN is NULL. */
static int32_t open_reader(const unsigned char *sn)
{
    unsigned char serials[MAX_DEVICES][MAX_SERIAL_NUMBER];
    unsigned major, minor;
    int count = read_settings(serials, &major, &minor);

    for (int i = 0; i < count; i++)
        if (sn == NULL || memcmp(serials[i], sn, MAX_SERIAL_NUMBER) == 0)
        {
            memcpy(m_reader.serial, serials[i], MAX_SERIAL_NUMBER);
            m_reader.open = 1;
            return RDR_NO_ERROR;
        }
    return RDR_ERR_NOT_FOUND;
}

int32_t RDR_OpenComm(void)
{
    return open_reader(NULL);
}

int32_t RDR_OpenCommEx(const unsigned char *lpSN)
{
    return open_reader(lpSN);
}

int32_t RDR_CloseComm(void)
{
    int open = m_reader.open;

    m_reader.open = 0;
    return open ? RDR_NO_ERROR : RDR_ERR_NOT_OPEN;
}

int32_t RDR_ListReaders(unsigned char *lpSNList, uint32_t *lpSNListSize)
{
    unsigned char serials[MAX_DEVICES][MAX_SERIAL_NUMBER];
    unsigned major, minor;
    uint32_t count = (uint32_t)read_settings(serials, &major, &minor);

    if (count > *lpSNListSize)
        count = *lpSNListSize;
    memcpy(lpSNList, serials, count * MAX_SERIAL_NUMBER);
    *lpSNListSize = count;
    return RDR_NO_ERROR;
}

int32_t RDR_GetSerialNumber(unsigned char *lpSerialNumber)
{
    if (!m_reader.open)
        return RDR_ERR_NOT_OPEN;
    memcpy(lpSerialNumber, m_reader.serial, MAX_SERIAL_NUMBER);
    return RDR_NO_ERROR;
}

int32_t RDR_GetFirmwareVersion(unsigned char *byMajor, unsigned char *byMinor)
{
    unsigned char serials[MAX_DEVICES][MAX_SERIAL_NUMBER];
    unsigned major = 0, minor = 0;

    if (!m_reader.open)
        return RDR_ERR_NOT_OPEN;
    read_settings(serials, &major, &minor);
    *byMajor = (unsigned char)major;
    *byMinor = (unsigned char)minor;
    return RDR_NO_ERROR;
}

/* The antenna switch (message 111: FF 00 00 00 03 13 15, then 00 front or 01 back) replies with
   its 8 bytes and 90 00; any other command is echoed followed by 6D 00. */
int32_t RDR_SendCommand(unsigned char byMessageType, unsigned char bySlot, const unsigned char *lpInputBuffer,
                        uint32_t nInBufferSize, unsigned char *lpOutputBuffer, uint32_t *lpBytesReturned)
{
    int isSwitch = byMessageType == 111 && nInBufferSize == 8 && memcmp(lpInputBuffer, m_switchCommand, 7) == 0
        && lpInputBuffer[7] <= ANTENNA_BACK;

    if (!m_reader.open)
        return RDR_ERR_NOT_OPEN;
    if (nInBufferSize + 2 > *lpBytesReturned)
        return RDR_ERR_SIZE;
    memcpy(lpOutputBuffer, lpInputBuffer, nInBufferSize);
    lpOutputBuffer[nInBufferSize] = isSwitch ? 0x90 : 0x6D;
    lpOutputBuffer[nInBufferSize + 1] = 0x00;
    *lpBytesReturned = nInBufferSize + 2;
    if (isSwitch)
        m_reader.antenna = lpInputBuffer[7];
    return RDR_NO_ERROR;
}

static int32_t set_flag(int *flag, int value)
{
    if (!m_reader.open)
        return RDR_ERR_NOT_OPEN;
    *flag = value;
    return RDR_NO_ERROR;
}

int32_t RDR_SetRF(int32_t bActive)
{
    return set_flag(&m_reader.rf, bActive != 0);
}

int32_t RDR_StartPolling(void)
{
    return set_flag(&m_reader.polling, 1);
}

int32_t RDR_StopPolling(void)
{
    return set_flag(&m_reader.polling, 0);
}

static int32_t get_params(const unsigned char *params, unsigned char *lpRFParams, uint32_t *dwRFParamsSize)
{
    if (!m_reader.open)
        return RDR_ERR_NOT_OPEN;
    if (*dwRFParamsSize < RF_PARAMS_SIZE)
        return RDR_ERR_SIZE;
    memcpy(lpRFParams, params, RF_PARAMS_SIZE);
    *dwRFParamsSize = RF_PARAMS_SIZE;
    return RDR_NO_ERROR;
}

static int32_t set_params(unsigned char *params, const unsigned char *lpNewRFParams, uint32_t dwNewRFParamsSize)
{
    if (!m_reader.open)
        return RDR_ERR_NOT_OPEN;
    if (dwNewRFParamsSize != RF_PARAMS_SIZE)
        return RDR_ERR_SIZE;
    memcpy(params, lpNewRFParams, RF_PARAMS_SIZE);
    return RDR_NO_ERROR;
}

int32_t RDR_GetStaticRFParams(unsigned char *lpRFParams, uint32_t *dwRFParamsSize)
{
    return get_params(m_reader.staticRF, lpRFParams, dwRFParamsSize);
}

int32_t RDR_SetStaticRFParams(const unsigned char *lpNewRFParams, uint32_t dwNewRFParamsSize)
{
    return set_params(m_reader.staticRF, lpNewRFParams, dwNewRFParamsSize);
}

int32_t RDR_GetDynamicRFParams(unsigned char *lpRFParams, uint32_t *dwRFParamsSize)
{
    return get_params(m_reader.dynamicRF, lpRFParams, dwRFParamsSize);
}

int32_t RDR_SetDynamicRFParams(const unsigned char *lpNewRFParams, uint32_t dwNewRFParamsSize)
{
    return set_params(m_reader.dynamicRF, lpNewRFParams, dwNewRFParamsSize);
}

int32_t RDR_SetContactNegotiationSpeed(unsigned char byFD)
{
    if (!m_reader.open)
        return RDR_ERR_NOT_OPEN;
    m_reader.speed = byFD;
    return RDR_NO_ERROR;
}
