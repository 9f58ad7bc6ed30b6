/* Stand-in for DalladexEngine.dll, the native Dalladex engine, which is not rebuilt here. Built with
   gcc as DalladexEngine.dll, it exports the entry points that RalsaTro imports and answers each from
   its arguments. It stands in for a licence server too, so it is never licensed. Strings are UTF-16;
   returned strings live in static buffers. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef uint16_t wchar;
typedef int ( *ProgressFn ) ( int64_t userData, int toolId, double percent );
typedef int ( *MessageFn ) ( int64_t userData, int toolId, int status, const wchar *message );

/* The values of RalsaTro.E_CallbackStatus. */
enum { STATUS_Info = 1, STATUS_Error = 3, STATUS_Complete = 4, STATUS_OutputFieldNames = 40, STATUS_OutputRecord = 41 };

#define VERSION "1.0"

static int runsInProgress;
static wchar message[4096], version[16], licenseInfo[64], settingsPath[4096];

/* Writes a with b after it into out, which holds size units, and returns out. */
static wchar *put ( wchar *out, int size, const char *a, const wchar *b )
{
	int n = 0;
	while ( a && *a && n < size - 1 )
		out[n++] = ( unsigned char ) *a++;
	while ( b && *b && n < size - 1 )
		out[n++] = *b++;
	out[n] = 0;
	return out;
}

static const wchar *say ( const char *format, int number, const wchar *tail )
{
	char text[64];
	snprintf ( text, sizeof text, format, number );
	return put ( message, sizeof message / sizeof *message, text, tail );
}

/* Returns the text after the next pattern in s, or NULL. */
static const wchar *after ( const wchar *s, const char *pattern )
{
	for ( ; s && *s; s++ )
	{
		int i = 0;
		while ( pattern[i] && s[i] == ( unsigned char ) pattern[i] )
			i++;
		if ( !pattern[i] )
			return s + i;
	}
	return NULL;
}

static int run ( const wchar *module, const wchar *wizard, const wchar *path, ProgressFn progress, MessageFn callback, int64_t userData, int pipe )
{
	const wchar *p = module;
	int tools = 0, result = 0;
	runsInProgress++;
	if ( wizard )
		callback ( userData, 0, STATUS_Info, wizard );
	if ( pipe )
		callback ( userData, 0, STATUS_OutputFieldNames, say ( "ToolID", 0, NULL ) );
	while ( ( p = after ( p, "ToolID=\"" ) ) != NULL )
	{
		int toolId = 0;
		for ( ; *p >= '0' && *p <= '9'; p++ )
			toolId = toolId * 10 + *p - '0';
		tools++;
		progress ( userData, toolId, 100.0 );
		callback ( userData, toolId, STATUS_Info, say ( "Tool %d ran", toolId, NULL ) );
		if ( pipe )
			callback ( userData, toolId, STATUS_OutputRecord, say ( "%d", toolId, NULL ) );
	}
	if ( tools == 0 )
		callback ( userData, 0, STATUS_Error, say ( "The module has no tools", 0, NULL ) );
	else
	{
		callback ( userData, 0, STATUS_Complete, say ( "Ran %d tools in ", tools, path ) );
		result = 1;
	}
	runsInProgress--;
	return result;
}

int DalladexRunModule2 ( const wchar *module, const wchar *path, ProgressFn progress, MessageFn callback, int64_t userData )
{
	return run ( module, NULL, path, progress, callback, userData, 0 );
}

int DalladexRunModule_Pipe2 ( const wchar *module, const wchar *path, ProgressFn progress, MessageFn callback, int64_t userData )
{
	return run ( module, NULL, path, progress, callback, userData, 1 );
}

int DalladexRunWizard ( const wchar *module, const wchar *wizard, const wchar *path, ProgressFn progress, MessageFn callback, int64_t userData )
{
	return run ( module, wizard, path, progress, callback, userData, 0 );
}

int DalladexRunWizard_Pipe ( const wchar *module, const wchar *wizard, const wchar *path, ProgressFn progress, MessageFn callback, int64_t userData )
{
	return run ( module, wizard, path, progress, callback, userData, 1 );
}

const wchar *DalladexGetVersion ( void )
{
	return put ( version, 16, VERSION, NULL );
}

int DalladexWriteLicense ( const wchar *path, const wchar *user, const wchar *password, const wchar *licenseText, const wchar *serialNum, int numSeats, wchar *error )
{
	put ( error, 256, "No licence can be written: this engine is never licensed", NULL );
	return 0;
}

int DalladexInstallLicense ( const wchar *license, wchar *error )
{
	put ( error, 256, license && *license ? "The licence was refused: this engine is never licensed" : NULL, NULL );
	return 0;
}

int DalladexDeleteLicense ( const wchar *license )
{
	return 0;
}

int DalladexIsLicensed ( const wchar *dll, const wchar *entryPoint )
{
	return 0;
}

const wchar *DalladexGetLicenseInfo ( void )
{
	return put ( licenseInfo, 64, "No licence is installed", NULL );
}

int DalladexLicenseStatus ( void )
{
	return 0;
}

void DalladexAllowDesktopInteraction ( int allow )
{
}

int DalladexSetGlobalOption ( const wchar *option, const wchar *value )
{
	return option && *option;
}

const wchar *DalladexGetUserSettingsPath ( void )
{
	char path[4096];
	snprintf ( path, sizeof path, "%s/Dalladex", getenv ( "HOME" ) ? getenv ( "HOME" ) : "" );
	return put ( settingsPath, 4096, path, NULL );
}

int DalladexEncryptPassword ( int mode, const wchar *input, wchar *output, int size )
{
	char head[16], hex[5];
	int units = 0, length, n, i;
	if ( !input || !*input )
	{
		put ( output, size, "There is no password to encrypt", NULL );
		return 0;
	}
	while ( input[units] )
		units++;
	n = snprintf ( head, sizeof head, "%d:", mode );
	length = n + 4 * units;
	if ( size < length + 1 )
		return -( length + 1 );
	put ( output, size, head, NULL );
	for ( i = 0; i < units; i++ )
	{
		snprintf ( hex, sizeof hex, "%04x", input[i] );
		put ( output + n + 4 * i, 5, hex, NULL );
	}
	return length;
}

int DalladexGetNumSimultaneous ( void )
{
	return runsInProgress;
}
