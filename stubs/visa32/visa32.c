/*
 * Stand-in for the VISA C library (visa32 / libvisa32.so), for the tests on a machine without
 * NI-VISA or Keysight IO Libraries. It exports the functions that VisaInterface.VisaConnection
 * calls, with VISA's signatures, and behind them one simulated Keysight E5071C network analyzer
 * at GPIB0::17::INSTR that answers the SCPI that E5071C.cs sends. Its phase follows one fixed
 * rule of its own: a through path of a delay that depends on the S-parameter.
 */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint32_t ViUInt32;
typedef int32_t ViStatus;
typedef ViUInt32 ViSession;
typedef ViUInt32 ViFindList;
typedef uintptr_t ViAttrState;

#define VI_SUCCESS 0
#define VI_SUCCESS_TERM_CHAR ((ViStatus)0x3FFF0005)
#define VI_ERROR_RSRC_NFOUND ((ViStatus)0xBFFF0011)
#define VI_ERROR_TMO ((ViStatus)0xBFFF0015)

#define RESOURCE_MANAGER 1
#define INSTRUMENT 2
#define RESOURCE "GPIB0::17::INSTR"
#define MAX_POINTS 1601

static double startFrequency = 300e3;
static double stopFrequency = 8.5e9;
static int points = 201;
static char sParameter[8] = "S11";
static double markerFrequency = 300e3;
static char response[MAX_POINTS * 2 * 20 + 2];
static size_t responseLength = 0;
static const char *error = "+0,\"No error\"";

/* phase in degrees of the simulated path at a frequency: delay 1 ns per first digit of Snm */
static double Phase(double frequency)
{
    double delay = (sParameter[1] - '0') * 1e-9;
    double phase = fmod(-360.0 * frequency * delay, 360.0);
    if (phase <= -180.0) phase += 360.0;
    return phase;
}

static double Frequency(int point)
{
    return points > 1 ? startFrequency + point * (stopFrequency - startFrequency) / (points - 1) : startFrequency;
}

static void Append(const char *format, double value)
{
    responseLength += snprintf(response + responseLength, sizeof(response) - responseLength, format, value);
}

/* takes one SCPI command; a query leaves its answer for viRead */
static void Execute(char *command)
{
    char *argument = strchr(command, ' ');
    if (argument) *argument++ = '\0';
    responseLength = 0;

    if (!strcasecmp(command, "SENS1:FREQ:STAR") && argument) startFrequency = atof(argument);
    else if (!strcasecmp(command, "SENS1:FREQ:STOP") && argument) stopFrequency = atof(argument);
    else if (!strcasecmp(command, "SENS1:SWE:POIN") && argument)
    {
        if (atoi(argument) >= 2 && atoi(argument) <= MAX_POINTS) points = atoi(argument);
        else error = "-222,\"Data out of range\"";
    }
    else if ((!strcasecmp(command, "CALC1:PAR:DEF") || !strcasecmp(command, "calc:par1:def")) && argument && strlen(argument) == 3)
        strcpy(sParameter, argument);
    else if (!strcasecmp(command, "calc:mark1:x") && argument) markerFrequency = atof(argument);
    else if (!strcasecmp(command, "SENS1:FREQ:DATA?"))
    {
        for (int i = 0; i < points; i++) Append(i ? ",%+.11E" : "%+.11E", Frequency(i));
    }
    else if (!strcasecmp(command, "calc:mark1:y?"))
    {
        Append("%+.11E", Phase(markerFrequency));
        Append(",%+.11E", 0.0);
    }
    else if (!strcasecmp(command, "CALCulate1:DATA:FDATa?"))
    {
        for (int i = 0; i < points; i++)
        {
            Append(i ? ",%+.11E" : "%+.11E", Phase(Frequency(i)));
            Append(",%+.11E", 0.0);
        }
    }
    else if (!strcasecmp(command, "SYST:ERR?"))
    {
        responseLength = sprintf(response, "%s", error);
        error = "+0,\"No error\"";
    }
    else if (!strcasecmp(command, "*OPC?")) responseLength = sprintf(response, "1");
    else return;

    if (command[strlen(command) - 1] == '?') response[responseLength++] = '\n';
}

ViStatus viOpenDefaultRM(ViSession *sesn)
{
    *sesn = RESOURCE_MANAGER;
    return VI_SUCCESS;
}

ViStatus viFindRsrc(ViSession sesn, const char *expr, ViFindList *findList, ViUInt32 *retCnt, char desc[])
{
    *findList = RESOURCE_MANAGER;
    *retCnt = 1;
    strcpy(desc, RESOURCE);
    return VI_SUCCESS;
}

ViStatus viFindNext(ViFindList findList, char desc[])
{
    return VI_ERROR_RSRC_NFOUND;
}

ViStatus viOpen(ViSession sesn, const char *name, ViUInt32 mode, ViUInt32 timeout, ViSession *vi)
{
    if (strcmp(name, RESOURCE)) return VI_ERROR_RSRC_NFOUND;
    *vi = INSTRUMENT;
    return VI_SUCCESS;
}

ViStatus viSetAttribute(ViSession vi, ViUInt32 attrName, ViAttrState attrValue)
{
    return VI_SUCCESS;
}

ViStatus viWrite(ViSession vi, const unsigned char *buf, ViUInt32 cnt, ViUInt32 *retCnt)
{
    char command[256];
    size_t length = cnt < sizeof(command) - 1 ? cnt : sizeof(command) - 1;
    memcpy(command, buf, length);
    command[length] = '\0';
    command[strcspn(command, "\r\n")] = '\0';
    if (command[0]) Execute(command);
    *retCnt = cnt;
    return VI_SUCCESS;
}

ViStatus viRead(ViSession vi, unsigned char *buf, ViUInt32 cnt, ViUInt32 *retCnt)
{
    *retCnt = 0;
    if (responseLength == 0) return VI_ERROR_TMO;
    *retCnt = responseLength < cnt ? (ViUInt32)responseLength : cnt;
    memcpy(buf, response, *retCnt);
    responseLength = 0;
    return VI_SUCCESS_TERM_CHAR;
}

ViStatus viClose(ViSession vi)
{
    return VI_SUCCESS;
}
