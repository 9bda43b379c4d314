/*
 * Stand-in for kernel32's SetLocalTime. It writes the time it was asked to set to standard error
 * and leaves this machine's clock alone.
 */
#include <stdio.h>

typedef struct {
    unsigned short year, month, day_of_week, day, hour, minute, second, milliseconds;
} SYSTEMTIME;

int SetLocalTime(const SYSTEMTIME *time)
{
    fprintf(stderr, "SetLocalTime %04u-%02u-%02u %02u:%02u:%02u.%03u\n", time->year, time->month, time->day,
            time->hour, time->minute, time->second, time->milliseconds);
    return 1;
}
