/* Stand-in for the programmers' native libraries CardBase.dll and ChipTerminal.dll, built off
 * Windows into libCardBase.so and libChipTerminal.so, with a device behind them: its flash is the
 * file COM<port>.bin in the working directory. The exports are named and shaped as IDevice's
 * methods. A failure returns non-zero and writes its message, zero-terminated within the given
 * length, in Windows-1251, as the real libraries do. */
#include <iconv.h>
#include <stdio.h>
#include <string.h>

#define SIZE_SECTOR 256
#define QUANTITY_SECTORS 256

static int port = -1;          /* открытый порт, -1 пока ничего не открыто */
static int programm_mode = 0;
/* что передано WriteSector после EnterInProgrammMode, и до какого байта */
static unsigned char given[SIZE_SECTOR * QUANTITY_SECTORS];
static int given_length = 0;

/* переводит сообщение из UTF-8 в Windows-1251 и возвращает код ret */
static int message(int ret, const char *text, char *ermsg, int length)
{
    iconv_t cd = iconv_open("CP1251", "UTF-8");
    char *in = (char *)text, *out = ermsg;
    size_t in_left = strlen(text), out_left = length - 1;
    iconv(cd, &in, &in_left, &out, &out_left);
    iconv_close(cd);
    *out = '\0';
    return ret;
}

static FILE *open_flash(const char *mode)
{
    char name[32];
    sprintf(name, "COM%d.bin", port);
    return fopen(name, mode);
}

int CreateDevice(int nport, char *ermsg, int length)
{
    port = nport;
    programm_mode = 0;
    return 0;
}

int CloseDevice(char *ermsg, int length)
{
    if (port < 0) return message(1, "Устройство не открыто", ermsg, length);
    port = -1;
    programm_mode = 0;
    return 0;
}

int IsCreateDevice(void) { return port; }

int EnterInProgrammMode(char *ermsg, int length)
{
    if (port < 0) return message(1, "Устройство не открыто", ermsg, length);
    programm_mode = 1;
    memset(given, 0, sizeof given);
    given_length = 0;
    return 0;
}

int GetSizeSector(void) { return SIZE_SECTOR; }

int GetQuantitySectors(void) { return QUANTITY_SECTORS; }

int WriteSector(int sector, const unsigned char *data, char *ermsg, int length)
{
    char text[128];
    if (!programm_mode) return message(2, "Устройство не в режиме программирования", ermsg, length);
    if (sector < 0 || sector >= QUANTITY_SECTORS)
    {
        sprintf(text, "Сектор %d за пределами памяти устройства", sector);
        return message(3, text, ermsg, length);
    }
    FILE *flash = open_flash("r+b");
    if (flash == NULL) flash = open_flash("w+b");
    if (flash == NULL) return message(4, "Память устройства недоступна", ermsg, length);
    fseek(flash, (long)sector * SIZE_SECTOR, SEEK_SET);
    fwrite(data, 1, SIZE_SECTOR, flash);
    fclose(flash);
    memcpy(given + sector * SIZE_SECTOR, data, SIZE_SECTOR);
    if (given_length < (sector + 1) * SIZE_SECTOR) given_length = (sector + 1) * SIZE_SECTOR;
    return 0;
}

int Verification(int length_file, char *ermsg, int length)
{
    static unsigned char read[SIZE_SECTOR * QUANTITY_SECTORS];
    FILE *flash = port < 0 || length_file > given_length ? NULL : open_flash("rb");
    size_t count = flash == NULL ? 0 : fread(read, 1, length_file, flash);
    if (flash != NULL) fclose(flash);
    if (flash == NULL || count < (size_t)length_file || memcmp(read, given, length_file) != 0)
        return message(5, "Память устройства не совпадает с записанным", ermsg, length);
    return message(0, "Проверка пройдена", ermsg, length);
}

int StartProgramm(char *ermsg, int length)
{
    if (!programm_mode) return message(2, "Устройство не в режиме программирования", ermsg, length);
    programm_mode = 0;
    return 0;
}
