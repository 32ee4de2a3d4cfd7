/* Stand-in for the native Szafir signing SDK (sdk_wrapper.dll with its JVM), a device-bound kit
 * that is not here; SDKWrapperNET.exe.config maps the DLL and its entry points to this library.
 * initialize/finalize keep state, getVersion names the stand-in, encodeBase64 encodes for real,
 * listCertificates and isCardInReader report no card, the task-list calls answer with the error
 * that no card is present (or, for a file that does not exist, an error naming it), getSignatureInfo
 * reads the XAdES signature it is given (file or buffer) and answers with its signing time and
 * signing certificate, getLastErrorMessage returns the last error. SetStdHandle (kernel32)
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

/* The result of an operation: its body, or the error cKod with the text of cBlad. */
static unsigned short *Wynik(const char *cOperacja, const char *cKod, const char *cTresc)
{
	char cXml[2048];
	if (cKod)
		snprintf(cXml, sizeof cXml, "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Result operation=\"%s\"><Error code=\"%s\">%s</Error></Result>", cOperacja, cKod, cBlad);
	else
		snprintf(cXml, sizeof cXml, "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Result operation=\"%s\">%s</Result>", cOperacja, cTresc);
	return Utf16(cXml);
}

static unsigned short *BrakKarty(const char *cOperacja)
{
	if (!lZainicjowany) { Blad("SDK nie zostało zainicjowane (initialize)."); return NULL; }
	Blad("Brak karty w czytniku.");
	return Wynik(cOperacja, "NO_CARD", NULL);
}

/* The whole file, NUL-terminated (NULL and the error naming it when it can't be read); a Windows
 * path is read as MONO_IOMAP=all reads it, with '/' for '\\' (C:\\X is the folder "C:" here). */
static char *Plik(const char *cPlik)
{
	char cSciezka[1024], *c;
	FILE *f;
	long n;
	snprintf(cSciezka, sizeof cSciezka, "%s", cPlik);
	for (c = cSciezka; *c; c++) if (*c == '\\') *c = '/';
	if (!(f = fopen(cSciezka, "rb"))) { snprintf(cBlad, sizeof cBlad, "Brak pliku: %s", cPlik); return NULL; }
	fseek(f, 0, SEEK_END); n = ftell(f); rewind(f);
	c = malloc(n + 1);
	c[fread(c, 1, n, f)] = 0;
	fclose(f);
	return c;
}

/* A task list named by a file: the file must exist, then the card is needed. */
static unsigned short *ZPliku(const char *cOperacja, const char *cPlik)
{
	char *c;
	if (!lZainicjowany) return BrakKarty(cOperacja);
	if (!(c = Plik(cPlik))) return Wynik(cOperacja, "FILE_NOT_FOUND", NULL);
	free(c);
	return BrakKarty(cOperacja);
}

/* The text of the first element whose local name is cNazwa, whatever its prefix. */
static int Pole(const char *cXml, const char *cNazwa, char *cWynik, size_t n)
{
	size_t l = strlen(cNazwa);
	const char *p, *k, *z;
	for (p = strstr(cXml, cNazwa); p; p = strstr(p + 1, cNazwa)) {
		if (p == cXml || (p[-1] != '<' && p[-1] != ':') || (p[l] != '>' && p[l] != ' ')) continue;
		for (z = p; z > cXml && *z != '<'; z--) ;
		if (z[1] == '/' || !(k = strchr(p, '>')) || !(z = strchr(++k, '<'))) continue;
		snprintf(cWynik, n, "%.*s", (int)(z - k), k);
		return 1;
	}
	return 0;
}

/* Signing time and certificate (issuer, serial number) of a XAdES signature. */
static unsigned short *Podpis(const char *cXml)
{
	char cCzas[64], cWystawca[512], cNumer[128], cTresc[1024];
	if (!lZainicjowany) { Blad("SDK nie zostało zainicjowane (initialize)."); return NULL; }
	if (!strstr(cXml, "http://www.w3.org/2000/09/xmldsig#") || !Pole(cXml, "SignatureValue", cTresc, sizeof cTresc)
		|| !Pole(cXml, "SigningTime", cCzas, sizeof cCzas) || !Pole(cXml, "X509IssuerName", cWystawca, sizeof cWystawca)
		|| !Pole(cXml, "X509SerialNumber", cNumer, sizeof cNumer)) {
		Blad("To nie jest podpis XAdES.");
		return Wynik("getSignatureInfo", "INVALID_SIGNATURE", NULL);
	}
	Blad("");
	snprintf(cTresc, sizeof cTresc, "<SignatureInfo><SigningTime>%s</SigningTime><SigningCertificate><IssuerName>%s</IssuerName>"
		"<SerialNumber>%s</SerialNumber></SigningCertificate></SignatureInfo>", cCzas, cWystawca, cNumer);
	return Wynik("getSignatureInfo", NULL, cTresc);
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
unsigned short *getTaskListFromFile(const char *x) { return ZPliku("getTaskListFromFile", x); }
unsigned short *doTaskListFromFile(const char *x) { return ZPliku("doTaskListFromFile", x); }
unsigned short *doTaskList(const char *x) { return BrakKarty("doTaskList"); }
unsigned short *doTaskListNoWindow1(const char *x) { return BrakKarty("doTaskListNoWindow"); }
unsigned short *doTaskListNoWindow2(const char *x, const char *p) { return BrakKarty("doTaskListNoWindow"); }
unsigned short *doTaskListNoWindow3(const char *x, const char *p, const char *t) { return BrakKarty("doTaskListNoWindow"); }
unsigned short *getSignatureInfoBuf(const unsigned char *b, int n, int e)
{
	char *c = malloc(n + 1);
	unsigned short *w;
	memcpy(c, b, n); c[n] = 0;
	w = Podpis(c);
	free(c);
	return w;
}
unsigned short *getSignatureInfoFile(const char *f, int e)
{
	char *c;
	unsigned short *w;
	if (!lZainicjowany) return Podpis("");
	if (!(c = Plik(f))) return Wynik("getSignatureInfo", "FILE_NOT_FOUND", NULL);
	w = Podpis(c);
	free(c);
	return w;
}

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
