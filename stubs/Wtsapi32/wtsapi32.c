/* Stand-in for wtsapi32.dll, the Remote Desktop service of Windows (a host that is not here); ZaldaRex.Exe.config
 * maps it to this library. A virtual channel is a Unix socket: WTSVirtualChannelOpen connects to
 * $TMPDIR/rdp-<channel name> (default /tmp), where the stand-in of the RDP client's end (stubs/RdpKlient) listens,
 * and answers NULL when nothing listens there; WTSVirtualChannelQuery hands out the channel's file handle
 * (WTSVirtualFileHandle), WTSFreeMemory frees it, WTSVirtualChannelClose closes the channel. Mono's FileStream takes
 * only descriptors its own I/O layer opened, so the handle is one Mono opens (File.Open of /dev/null, through the
 * runtime's embedding API), with the socket put in its place (dup2). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <dlfcn.h>
#include <fcntl.h>
#include <stdint.h>

typedef struct { int nGniazdo, nUchwyt; unsigned int nStrumien; } Kanal;

/* The descriptor of a FileStream that Mono opens on /dev/null, kept alive by a GC handle in *pTrzymany. */
static int UchwytMono(unsigned int *pTrzymany)
{
	void *(*fKorlib)(void) = dlsym(RTLD_DEFAULT, "mono_get_corlib");
	void *(*fKlasa)(void *, const char *, const char *) = dlsym(RTLD_DEFAULT, "mono_class_from_name");
	void *(*fMetoda)(void *, const char *, int) = dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
	void *(*fWywolaj)(void *, void *, void **, void **) = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
	void *(*fDomena)(void) = dlsym(RTLD_DEFAULT, "mono_domain_get");
	void *(*fTekst)(void *, const char *) = dlsym(RTLD_DEFAULT, "mono_string_new");
	unsigned int (*fTrzymaj)(void *, int) = dlsym(RTLD_DEFAULT, "mono_gchandle_new");
	void *(*fWartosc)(void *) = dlsym(RTLD_DEFAULT, "mono_object_unbox");
	if (!fKorlib || !fKlasa || !fMetoda || !fWywolaj || !fDomena || !fTekst || !fTrzymaj || !fWartosc)
		return -1;
	int nTryb = 3, nDostep = 3; /* FileMode.Open, FileAccess.ReadWrite */
	void *aArg[] = { fTekst(fDomena(), "/dev/null"), &nTryb, &nDostep }, *pWyjatek = NULL;
	void *pStrumien = fWywolaj(fMetoda(fKlasa(fKorlib(), "System.IO", "File"), "Open", 3), NULL, aArg, &pWyjatek);
	if (pStrumien == NULL || pWyjatek != NULL)
		return -1;
	*pTrzymany = fTrzymaj(pStrumien, 0);
	void *pUchwyt = fWywolaj(fMetoda(fKlasa(fKorlib(), "System.IO", "FileStream"), "get_Handle", 0), pStrumien, NULL, &pWyjatek);
	return pWyjatek != NULL ? -1 : (int)*(intptr_t *)fWartosc(pUchwyt);
}

void *WTSVirtualChannelOpen(void *pSerwer, int nSesja, const char *cNazwa)
{
	struct sockaddr_un oAdres;
	const char *cKatalog = getenv("TMPDIR");
	memset(&oAdres, 0, sizeof oAdres);
	oAdres.sun_family = AF_UNIX;
	snprintf(oAdres.sun_path, sizeof oAdres.sun_path, "%s/rdp-%s", cKatalog && *cKatalog ? cKatalog : "/tmp", cNazwa);
	int nGniazdo = socket(AF_UNIX, SOCK_STREAM, 0);
	if (nGniazdo < 0 || connect(nGniazdo, (struct sockaddr *)&oAdres, sizeof oAdres) != 0)
	{
		if (nGniazdo >= 0) close(nGniazdo);
		return NULL;
	}
	Kanal *pKanal = malloc(sizeof(Kanal));
	pKanal->nGniazdo = nGniazdo;
	pKanal->nUchwyt = UchwytMono(&pKanal->nStrumien);
	if (pKanal->nUchwyt >= 0)
		dup2(nGniazdo, pKanal->nUchwyt);
	return pKanal;
}

int WTSVirtualChannelQuery(void *pUchwyt, int nKlasa, void **ppBufor, unsigned int *pBajty)
{
	if (pUchwyt == NULL || nKlasa != 1)
		return 0;
	*ppBufor = malloc(sizeof(void *));
	*(intptr_t *)*ppBufor = ((Kanal *)pUchwyt)->nUchwyt >= 0 ? ((Kanal *)pUchwyt)->nUchwyt : ((Kanal *)pUchwyt)->nGniazdo;
	*pBajty = sizeof(void *);
	return 1;
}

void WTSFreeMemory(void *pPamiec)
{
	free(pPamiec);
}

int WTSVirtualChannelClose(void *pUchwyt)
{
	if (pUchwyt == NULL)
		return 0;
	Kanal *pKanal = pUchwyt;
	close(pKanal->nGniazdo);
	if (pKanal->nUchwyt >= 0)
	{
		/* the kept FileStream's descriptor goes back to /dev/null; the stream itself is released */
		int nPusty = open("/dev/null", O_RDWR);
		dup2(nPusty, pKanal->nUchwyt);
		close(nPusty);
		void (*fZwolnij)(unsigned int) = dlsym(RTLD_DEFAULT, "mono_gchandle_free");
		fZwolnij(pKanal->nStrumien);
	}
	free(pKanal);
	return 1;
}
