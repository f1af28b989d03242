/* Stand-in for the native Stamin32 library (Stamin32.DLL): the two entries that ScanEngine
   declares, DxCRC16CStr and DxHexStr. */
#include <stdio.h>
#include <stdlib.h>

/* CRC-16 (polynomial 0xA001, reflected, initial value 0) of the text's bytes. */
long DxCRC16CStr(const char *text)
{
    unsigned int crc = 0;
    for (; *text; text++) {
        crc ^= (unsigned char)*text;
        for (int bit = 0; bit < 8; bit++)
            crc = (crc & 1) ? (crc >> 1) ^ 0xA001 : crc >> 1;
    }
    return crc;
}

/* The value as upper-case hex text; the caller's marshaller frees the malloc'd string. */
char *DxHexStr(long value, long flags)
{
    char *text = malloc(17);
    (void)flags;
    snprintf(text, 17, "%lX", value);
    return text;
}
