/* Stand-in for the Windows user32.dll and bcrypt.dll entry points that Parking Business calls
 * (Host's window calls, CloudCrypto.Verifier's PBKDF2), which can't be had off Windows. Mapped in by
 * the dllmap in ParkingBusiness.exe.config. Window calls answer within this one process: registered
 * message names and window properties are kept here, and a window is known once it has a property.
 * PBKDF2 is computed by libcrypto. */
#include <openssl/evp.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint16_t wchar16;
typedef int (*WindowVisitor)(void *window, void *state);
struct entry { void *window; wchar16 *name; void *value; struct entry *next; };
static struct entry *props, *messages;
static int message_count;
static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;

static int same(const wchar16 *a, const wchar16 *b) { while (*a && *a == *b) a++, b++; return *a == *b; }
static wchar16 *copy(const wchar16 *s) { size_t n = 0; while (s[n]) n++; wchar16 *c = malloc((n + 1) * 2); memcpy(c, s, (n + 1) * 2); return c; }
static struct entry **find(void *window, const wchar16 *name)
{
    struct entry **e = &props;
    while (*e && !((*e)->window == window && (!name || same((*e)->name, name)))) e = &(*e)->next;
    return e;
}

int RegisterWindowMessage(const wchar16 *name)
{
    pthread_mutex_lock(&gate);
    struct entry *e = messages;
    while (e && !same(e->name, name)) e = e->next;
    if (!e) { e = calloc(1, sizeof *e); e->name = copy(name); e->value = (void *)(intptr_t)(0xC000 + message_count++); e->next = messages; messages = e; }
    pthread_mutex_unlock(&gate);
    return (int)(intptr_t)e->value;
}

int SetProp(void *window, const wchar16 *name, void *value)
{
    pthread_mutex_lock(&gate);
    struct entry **e = find(window, name);
    if (!*e) { *e = calloc(1, sizeof **e); (*e)->window = window; (*e)->name = copy(name); }
    (*e)->value = value;
    pthread_mutex_unlock(&gate);
    return 1;
}

void *GetProp(void *window, const wchar16 *name)
{
    pthread_mutex_lock(&gate);
    struct entry *e = *find(window, name);
    void *value = e ? e->value : NULL;
    pthread_mutex_unlock(&gate);
    return value;
}

void *RemoveProp(void *window, const wchar16 *name)
{
    pthread_mutex_lock(&gate);
    struct entry **e = find(window, name), *gone = *e;
    void *value = NULL;
    if (gone) { value = gone->value; *e = gone->next; free(gone->name); free(gone); }
    pthread_mutex_unlock(&gate);
    return value;
}

int EnumWindows(WindowVisitor visitor, void *state)
{
    /* Each known window once; the list is copied so the visitor may call back in. */
    pthread_mutex_lock(&gate);
    size_t n = 0, count = 0;
    for (struct entry *e = props; e; e = e->next) n++;
    void **windows = malloc((n + 1) * sizeof *windows);
    for (struct entry *e = props; e; e = e->next)
        if (*find(e->window, NULL) == e) windows[count++] = e->window;
    pthread_mutex_unlock(&gate);
    for (size_t i = 0; i < count && visitor(windows[i], state); i++) ;
    free(windows);
    return 1;
}

static int known(void *window) { pthread_mutex_lock(&gate); int k = *find(window, NULL) != NULL; pthread_mutex_unlock(&gate); return k; }

unsigned GetWindowThreadProcessId(void *window, unsigned *process)
{
    unsigned id = known(window) ? (unsigned)getpid() : 0;
    if (process) *process = id;
    return id;
}

int AllowSetForegroundWindow(unsigned process) { return process == (unsigned)getpid(); }
int PostMessage(void *window, int message, void *w, void *l) { return known(window); }
int IsIconic(void *window) { return 0; }
int ShowWindow(void *window, int command) { return known(window); }
int SetForegroundWindow(void *window) { return known(window); }

/* NTSTATUS values: 0 is success. */
#define STATUS_UNSUCCESSFUL 0xC0000001
#define STATUS_NOT_SUPPORTED 0xC00000BB

int BCryptOpenAlgorithmProvider(void **handle, const wchar16 *algorithm, const wchar16 *implementation, unsigned flags)
{
    static const wchar16 sha256[] = { 'S', 'H', 'A', '2', '5', '6', 0 };
    /* Only SHA256 in HMAC mode (flag 8), the provider PBKDF2 needs. */
    if (!same(algorithm, sha256) || flags != 8) return STATUS_NOT_SUPPORTED;
    *handle = (void *)EVP_sha256();
    return 0;
}

int BCryptDeriveKeyPBKDF2(void *handle, const unsigned char *password, int passwordLength, const unsigned char *salt, int saltLength,
                          unsigned long long iterations, unsigned char *key, int keyLength, unsigned flags)
{
    return PKCS5_PBKDF2_HMAC((const char *)password, passwordLength, salt, saltLength, (int)iterations, handle, keyLength, key) ? 0 : STATUS_UNSUCCESSFUL;
}

int BCryptCloseAlgorithmProvider(void *handle, unsigned flags) { return 0; }
