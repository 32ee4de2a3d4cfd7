/* Stand-in for the native Szafir signing SDK (sdk_wrapper.dll with its JVM), a device-bound kit
 * that is not here; SDKWrapperNET.exe.config maps the DLL and its entry points to this library.
 * initialize/finalize keep state, getVersion names the stand-in, encodeBase64 encodes for real,
 * listCertificates and isCardInReader report no card, the task-list calls answer with the error
 * that no card is present, getLastErrorMessage returns the last error. SetStdHandle (kernel32)
 * points the process's stdout or stderr at a descriptor. Strings come in as UTF-8; the results
 * the managed side reads as LPWStr are UTF-16 buffers from malloc, freed by the marshaller. */
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <stdio.h>

static int lZainicjowany = 0;
static int nTryb = 0, nSzer = 0, nWys = 0;
static char cBlad[512] = "";

static void Blad(const char *cTekst) { snprintf(cBlad, sizeof cBlad, "%s", cTekst); }

/* UTF-8 to a malloc'd UTF-16 string. */
static unsigned short *Utf16(const char *s)
{
	size_t n = strlen(s), i = 0, j = 0;
	unsigned short *w = malloc((n + 1) * 2);
	while (i < n) {
		unsigned c = (unsigned char)s[i];
		if (c < 0x80) { w[j++] = c; i++; }
		else if (c < 0xE0 && i + 1 < n) { w[j++] = ((c & 0x1F) << 6) | (s[i + 1] & 0x3F); i += 2; }
		else if (i + 2 < n) { w[j++] = ((c & 0x0F) << 12) | ((s[i + 1] & 0x3F) << 6) | (s[i + 2] & 0x3F); i += 3; }
		else break;
	}
	w[j] = 0;
	return w;
}

static unsigned short *BrakKarty(const char *cOperacja)
{
	char cXml[512];
	if (!lZainicjowany) { Blad("SDK nie zostało zainicjowane (initialize)."); return NULL; }
	Blad("Brak karty w czytniku.");
	snprintf(cXml, sizeof cXml, "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Result operation=\"%s\"><Error code=\"NO_CARD\">%s</Error></Result>", cOperacja, cBlad);
	return Utf16(cXml);
}

const char *getLastErrorMessage(void) { return cBlad; }
const char *getVersion(void) { return "Szafir SDK - zastępnik (stand-in) 1.0"; }

int initialize1(const char *settingsFilePath)
{
	if (access(settingsFilePath, R_OK) != 0) { Blad("Brak pliku ustawień SDK."); return 0; }
	lZainicjowany = 1; Blad(""); return 1;
}
int initialize2(const char *jvm, const char *settingsFilePath) { return initialize1(settingsFilePath); }
int initializeXml1(const char *settingsXml)
{
	if (settingsXml == NULL || strstr(settingsXml, "<") == NULL) { Blad("Niepoprawne ustawienia SDK (XML)."); return 0; }
	lZainicjowany = 1; Blad(""); return 1;
}
int initializeXml2(const char *jvm, const char *settingsXml) { return initializeXml1(settingsXml); }
int finalize(void)
{
	if (!lZainicjowany) { Blad("SDK nie zostało zainicjowane."); return -1; }
	lZainicjowany = 0; return 0;
}

unsigned short *getTaskList(const char *x) { return BrakKarty("getTaskList"); }
unsigned short *getTaskListFromFile(const char *x) { return BrakKarty("getTaskListFromFile"); }
unsigned short *doTaskListFromFile(const char *x) { return BrakKarty("doTaskListFromFile"); }
unsigned short *doTaskList(const char *x) { return BrakKarty("doTaskList"); }
unsigned short *doTaskListNoWindow1(const char *x) { return BrakKarty("doTaskListNoWindow"); }
unsigned short *doTaskListNoWindow2(const char *x, const char *p) { return BrakKarty("doTaskListNoWindow"); }
unsigned short *doTaskListNoWindow3(const char *x, const char *p, const char *t) { return BrakKarty("doTaskListNoWindow"); }
unsigned short *getSignatureInfoBuf(const unsigned char *b, int n, int e) { return BrakKarty("getSignatureInfo"); }
unsigned short *getSignatureInfoFile(const char *f, int e) { return BrakKarty("getSignatureInfo"); }

unsigned short *listCertificates(const char *certType)
{
	return Utf16("<?xml version=\"1.0\" encoding=\"UTF-8\"?><CertificateList></CertificateList>");
}

int setSigningCertificate(const char *certXml) { Blad("Brak karty w czytniku."); return 0; }
int isCardInReader(void) { return 0; }
void setPreviewMode(int mode) { nTryb = mode; }
void setWindowDimension(int w, int h) { nSzer = w; nWys = h; }

unsigned short *encodeBase64(const char *s)
{
	static const char *t = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
	size_t n = strlen(s), i, j = 0;
	char *o = malloc(4 * ((n + 2) / 3) + 1);
	unsigned short *w;
	for (i = 0; i < n; i += 3) {
		unsigned v = (unsigned char)s[i] << 16 | (i + 1 < n ? (unsigned char)s[i + 1] << 8 : 0) | (i + 2 < n ? (unsigned char)s[i + 2] : 0);
		o[j++] = t[v >> 18 & 63]; o[j++] = t[v >> 12 & 63];
		o[j++] = i + 1 < n ? t[v >> 6 & 63] : '=';
		o[j++] = i + 2 < n ? t[v & 63] : '=';
	}
	o[j] = 0;
	w = Utf16(o);
	free(o);
	return w;
}

/* kernel32 SetStdHandle: -11 stdout, -12 stderr; the handle is a descriptor here. */
int SetStdHandle(int nStdHandle, long hHandle)
{
	return dup2((int)hHandle, nStdHandle == -11 ? 1 : 2) >= 0;
}
