/*
 * Stand-in for RF IDeas' pcProxAPI (the pcProx Plus badge reader), a native library that no
 * package registry serves. Built with gcc as libpcProxAPI.dll.so beside the program, where .NET
 * finds DllImport("pcProxAPI.dll"). A badge lies on the reader while the file pcProxAPI.badge
 * exists in the working directory; it holds the badge's ID bytes as hex, lowest byte first
 * (01000400). getActiveID answers their bit count then, and 0 without a badge, after a short
 * pause like the reader's own; getActiveID_byte(i) answers byte i.
 */
#include <stdio.h>
#include <unistd.h>

static unsigned char id[32];
static int idLength;

unsigned short usbConnect(void) { return 1; }

unsigned short USBDisconnect(void) { return 1; }

unsigned short BeepNow(unsigned char count, unsigned short longBeep) { return 1; }

short getActiveID(short bufferMaxSize)
{
    unsigned int value;
    FILE *badge;

    usleep(50 * 1000);
    idLength = 0;
    badge = fopen("pcProxAPI.badge", "r");
    if (badge == NULL)
    {
        return 0;
    }
    while (idLength < (int)sizeof(id) && idLength < bufferMaxSize && fscanf(badge, "%2x", &value) == 1)
    {
        id[idLength++] = (unsigned char)value;
    }
    fclose(badge);
    return (short)(idLength * 8);
}

unsigned char getActiveID_byte(short index)
{
    return index >= 0 && index < idLength ? id[index] : 0;
}
