/*
 * STAND-IN for advapi32.dll's CryptoAPI over the "Wave TCG Enabled CSP" (a TPM-backed provider).
 * Only the functions InternalCryptoServiceProvider calls. Built into libadvapi32.so, which Mono
 * loads for [DllImport("advapi32.dll")].
 *
 * Key containers are folders under $HOME/.wavecsp. Each holds one plain-text record per key
 * number, "<keyNumber>.key", with the parameters GenKey was given, one "name=value" a line; the
 * MigrationManager stand-in reads and writes the same records. The key pairs themselves stay in
 * Mono's own key store. A failing call returns FALSE with its NTE code in errno.
 */
#include <dirent.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define CRYPT_EXPORTABLE	0x1
#define CRYPT_NEWKEYSET		0x8
#define CRYPT_DELETEKEYSET	0x10
#define KEY_FLAGS_MIGRATORY	0x10
#define NTE_NO_KEY			((int)0x8009000D)
#define NTE_EXISTS			((int)0x8009000F)
#define NTE_BAD_KEYSET		((int)0x80090016)

/* The layout that InterfaceGuids.cs declares. */
typedef struct {
	int secretMode;
	int ulSecretLength;
	unsigned char rgbSecret[20];
} KEY_AUTH_POLICY;

typedef struct {
	int ulVersion;
	void *pszParentKey;
	int keyUsage;
	int keyFlags;
	int encScheme;
	int sigScheme;
	int keyLength;
	int storageType;
	unsigned char rgbParentKeyUuid[16];
	unsigned char rgbKeyUuid[16];
	unsigned char rgbDigestAtCreation[20];
	unsigned char rgbDigestAtRelease[20];
	KEY_AUTH_POLICY keyUsageAuth;
	KEY_AUTH_POLICY keyMigrationAuth;
	KEY_AUTH_POLICY parentKeyUsageAuth;
	int ulPcrCount;
	int pPcrSelection;
	int ulKeyParmsLen;
	int rgbKeyParms;
} KEY_PARAMS;

typedef struct {
	KEY_PARAMS keyParams;
	int hKey;
	unsigned int hParentKey;
} RSA_KEY_PARAMS;

typedef struct {
	char dir[4096];
	RSA_KEY_PARAMS pending;
} PROV;

static int fail(int code)
{
	errno = code;
	return 0;
}

static void record_path(char *path, const PROV *prov, int keyNumber)
{
	snprintf(path, 4200, "%s/%d.key", prov->dir, keyNumber);
}

/* The Guid text .NET gives for these 16 bytes. */
static void uuid_text(char *text, const unsigned char *b)
{
	sprintf(text, "%02x%02x%02x%02x-%02x%02x-%02x%02x-%02x%02x-%02x%02x%02x%02x%02x%02x",
		b[3], b[2], b[1], b[0], b[5], b[4], b[7], b[6], b[8], b[9], b[10], b[11], b[12], b[13], b[14], b[15]);
}

static void uuid_bytes(unsigned char *b, const char *text)
{
	static const int order[16] = { 3, 2, 1, 0, 5, 4, 7, 6, 8, 9, 10, 11, 12, 13, 14, 15 };
	int i;
	unsigned int v;
	for (i = 0; i < 16 && *text; i++) {
		if (*text == '-')
			text++;
		sscanf(text, "%2x", &v);
		b[order[i]] = (unsigned char)v;
		text += 2;
	}
}

int CryptAcquireContextA(PROV **phProv, const char *container, const char *provider, int provType, int flags)
{
	char dir[4096];
	const char *home = getenv("HOME");
	struct stat st;
	*phProv = NULL;
	snprintf(dir, sizeof dir, "%s/.wavecsp", home ? home : ".");
	mkdir(dir, 0700);
	snprintf(dir + strlen(dir), sizeof dir - strlen(dir), "/%s", container ? container : "");
	if (flags & CRYPT_DELETEKEYSET) {
		DIR *d = opendir(dir);
		struct dirent *e;
		char path[8400];
		if (!d)
			return fail(NTE_BAD_KEYSET);
		while ((e = readdir(d)) != NULL) {
			snprintf(path, sizeof path, "%s/%s", dir, e->d_name);
			if (e->d_name[0] != '.')
				unlink(path);
		}
		closedir(d);
		rmdir(dir);
		return 1;
	}
	if (flags & CRYPT_NEWKEYSET) {
		if (mkdir(dir, 0700) != 0)
			return fail(errno == EEXIST ? NTE_EXISTS : NTE_BAD_KEYSET);
	}
	else if (stat(dir, &st) != 0)
		return fail(NTE_BAD_KEYSET);
	*phProv = calloc(1, sizeof(PROV));
	strcpy((*phProv)->dir, dir);
	return 1;
}

int CryptReleaseContext(PROV *hProv, int flags)
{
	free(hProv);
	return 1;
}

int CryptSetProvParam(PROV *hProv, int param, const RSA_KEY_PARAMS *data, int keyNumber)
{
	hProv->pending = *data;
	return 1;
}

int CryptGenKey(PROV *hProv, int keyNumber, int flags, int **phKey)
{
	KEY_PARAMS *p = &hProv->pending.keyParams;
	unsigned char uuid[16];
	char path[4200], text[40];
	FILE *f = fopen("/dev/urandom", "rb");
	if (!f || fread(uuid, 1, 16, f) != 16)
		return fail(NTE_BAD_KEYSET);
	fclose(f);
	uuid_text(text, uuid);
	record_path(path, hProv, keyNumber);
	if (!(f = fopen(path, "w")))
		return fail(NTE_BAD_KEYSET);
	fprintf(f, "keyNumber=%d\nusage=%d\nflags=%d\nencScheme=%d\nsigScheme=%d\nlength=%d\nstorage=%d\nuuid=%s\n",
		keyNumber, p->keyUsage, p->keyFlags | ((flags & CRYPT_EXPORTABLE) ? KEY_FLAGS_MIGRATORY : 0),
		p->encScheme, p->sigScheme, flags >> 16, p->storageType, text);
	fclose(f);
	*phKey = malloc(sizeof(int));
	**phKey = keyNumber;
	return 1;
}

int CryptDestroyKey(int *hKey)
{
	free(hKey);
	return 1;
}

int CryptGetProvParam(PROV *hProv, int param, RSA_KEY_PARAMS *data, unsigned int *len, int keyNumber)
{
	KEY_PARAMS *p = &data->keyParams;
	char path[4200], line[256], name[32], value[64];
	int n;
	FILE *f;
	record_path(path, hProv, keyNumber);
	if (!(f = fopen(path, "r")))
		return fail(NTE_NO_KEY);
	memset(data, 0, sizeof *data);
	while (fgets(line, sizeof line, f)) {
		if (sscanf(line, "%31[^=]=%63s", name, value) != 2)
			continue;
		n = atoi(value);
		if (!strcmp(name, "usage")) p->keyUsage = n;
		else if (!strcmp(name, "flags")) p->keyFlags = n;
		else if (!strcmp(name, "encScheme")) p->encScheme = n;
		else if (!strcmp(name, "sigScheme")) p->sigScheme = n;
		else if (!strcmp(name, "length")) p->keyLength = n;
		else if (!strcmp(name, "storage")) p->storageType = n;
		else if (!strcmp(name, "uuid")) uuid_bytes(p->rgbKeyUuid, value);
	}
	fclose(f);
	*len = sizeof *data;
	return 1;
}
