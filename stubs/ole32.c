/*
 * Stand-in for the traffic redirector's COM server (not the real redirector, which is a network
 * driver with its own service). Mono reaches it through CoCreateInstance in ole32.dll, so this
 * library is built as libole32.so and found on LD_LIBRARY_PATH.
 *
 * It serves the CLSIDs that PCProxy.cs and RENBEVIAConfiguration/Main.cs name: DataController,
 * WatchDog and WFPController, with vtables in the order of the PCProxyLib interop declarations.
 * GetSeed hands out a seed and Initialize accepts only the answer PCProxy.CalculateAnswer computes
 * from it; other calls fail before a good Initialize. The enable flag and the tables are kept for
 * the whole process, as the redirector's own service keeps them; DataController.Save writes the
 * flag and every committed table to the file that RENBEVIA_REDIRECTOR_FILE names (nothing is
 * written when it is unset). WatchDog Start/Stop succeed and track running; WFPController installs
 * and removes WFP and registers and removes the LSP, keeping those states, and reports whether WFP
 * is installed.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <openssl/evp.h>

typedef int32_t HRESULT;
typedef uint16_t unit;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK 0
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define E_ACCESSDENIED ((HRESULT)0x80070005)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID CLSID_DataController = { 0x6EEBC7FF, 0x67DA, 0x4B90, { 0x92, 0x51, 0xC2, 0xC5, 0x69, 0x6E, 0x4B, 0x48 } };
static const GUID CLSID_WatchDog = { 0x9B7B034B, 0x944A, 0x4261, { 0xB4, 0x87, 0x86, 0x2F, 0x64, 0x2F, 0x76, 0x15 } };
static const GUID CLSID_WFPController = { 0xAE91F9CE, 0x0900, 0x4E2A, { 0xB6, 0x73, 0xF3, 0xF6, 0xE4, 0xFC, 0x54, 0xD9 } };
static const GUID IID_DataController = { 0x6D58C4F4, 0xE643, 0x4E92, { 0xA2, 0x21, 0x10, 0x02, 0xAB, 0x08, 0xEC, 0xDD } };
static const GUID IID_DataTable = { 0xB721C510, 0xCD9C, 0x4E6E, { 0x90, 0xB9, 0x04, 0xB0, 0x51, 0x61, 0x2B, 0xE6 } };
static const GUID IID_WatchDog = { 0x4E993DCC, 0x2AF8, 0x4B5A, { 0xB4, 0x1E, 0x75, 0x38, 0xA1, 0xF9, 0x6A, 0x05 } };
static const GUID IID_WFPController = { 0x4B6723E7, 0xF104, 0x418A, { 0xA5, 0x74, 0xA1, 0xF9, 0xD4, 0xD4, 0xE8, 0x1E } };

/* The salt exactly as PCProxy.cs writes it. */
static const char *ANSWER_SALT = "<PCPROXY_ANSWER_SALT>";

/* The names of PCProxyLib._Tables, in its order. */
static const char *TABLE_NAMES[] = {
    "dtApplication", "dtPort", "dtIP", "dtApplicationInv", "dtPortInv", "dtIPInv",
    "dtSSLApps", "dtFlags", "dtProxy", "dtHardExclude", "dtHardInclude",
    "dtApplicationUDP", "dtPortUDP", "dtIPUDP", "dtApplicationInvUDP", "dtPortInvUDP", "dtIPInvUDP",
    "dtApplicationTCPI", "dtPortTCPI", "dtIPTCPI", "dtApplicationInvTCPI", "dtPortInvTCPI", "dtIPInvTCPI",
    "dtProxyApps", "dtFileDownload", "dtFieldsExclusion", "dtClassification",
    "dtSSLDowngrade", "dtInternalSSLApps", "dtAdInjection"
};
#define TABLE_COUNT ((int)(sizeof(TABLE_NAMES) / sizeof(TABLE_NAMES[0])))

typedef struct { char **items; int count; } list;

typedef struct {
    const void *vtbl;
    list working;   /* what Clear and the Add calls change */
    list committed; /* what Commit copied, and Save writes */
} table;

typedef struct {
    const void *vtbl;
    int refs;
    long seed;
    int initialized;
} object;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int enabled = 0;
static int watchdog_running = 0;
static int wfp_installed = 0;
static int lsp_registered[2] = { 0, 0 };
static table tables[TABLE_COUNT];

static int same_guid(const GUID *a, const GUID *b)
{
    return memcmp(a, b, sizeof(GUID)) == 0;
}

static char *from_bstr(const unit *s)
{
    uint32_t n = s ? ((const uint32_t *)s)[-1] / sizeof(unit) : 0, i;
    char *out = malloc(n + 1);
    if (!out)
        return NULL;
    for (i = 0; i < n; i++)
        out[i] = s[i] < 0x80 ? (char)s[i] : '?';
    out[n] = 0;
    return out;
}

static void list_clear(list *l)
{
    int i;
    for (i = 0; i < l->count; i++)
        free(l->items[i]);
    free(l->items);
    l->items = NULL;
    l->count = 0;
}

/* The entry whose first key_length characters are item's: the same entry, or for an item
 * "index=value" whose key_length covers "index=", the entry with that index. */
static int list_find(const list *l, const char *item, size_t key_length)
{
    int i;
    for (i = 0; i < l->count; i++)
        if (strncmp(l->items[i], item, key_length) == 0 && (item[key_length] != 0 || l->items[i][key_length] == 0))
            return i;
    return -1;
}

/* Tables hold each entry once; an entry "index=value" replaces the one with the same index. */
static HRESULT list_put(list *l, const char *item, size_t key_length)
{
    int i = list_find(l, item, key_length);
    char *copy = strdup(item);
    if (!copy)
        return E_OUTOFMEMORY;
    if (i >= 0)
    {
        free(l->items[i]);
        l->items[i] = copy;
        return S_OK;
    }
    char **items = realloc(l->items, (l->count + 1) * sizeof(char *));
    if (!items)
    {
        free(copy);
        return E_OUTOFMEMORY;
    }
    l->items = items;
    l->items[l->count++] = copy;
    return S_OK;
}

static HRESULT Unknown_QueryInterface(object *self, const GUID *riid, void **out);

static uint32_t Unknown_AddRef(object *self)
{
    return (uint32_t)__sync_add_and_fetch(&self->refs, 1);
}

static uint32_t Unknown_Release(object *self)
{
    int refs = __sync_sub_and_fetch(&self->refs, 1);
    if (refs == 0)
        free(self);
    return (uint32_t)refs;
}

static HRESULT GetSeed(object *self, int32_t *seed)
{
    if (!seed)
        return E_POINTER;
    self->seed = 1000 + rand() % 1000000;
    self->initialized = 0;
    *seed = (int32_t)self->seed;
    return S_OK;
}

static HRESULT Initialize(object *self, const unit *answer)
{
    char text[512] = "", hex[33];
    unsigned char digest[16];
    unsigned int length = 0;
    char *given;
    int i;

    if (!self->seed)
        return E_ACCESSDENIED;
    long result = self->seed % 1000L * (self->seed % 500L);
    for (i = 1; i < 6; i++)
        snprintf(text + strlen(text), sizeof(text) - strlen(text), "%ld%s", result, ANSWER_SALT);
    EVP_Digest(text, strlen(text), digest, &length, EVP_md5(), NULL);
    for (i = 0; i < 16; i++)
        snprintf(hex + 2 * i, 3, "%02x", digest[i]);

    given = from_bstr(answer);
    if (!given)
        return E_OUTOFMEMORY;
    self->initialized = (strcmp(given, hex) == 0);
    free(given);
    return self->initialized ? S_OK : E_ACCESSDENIED;
}

static HRESULT Controller_SetEnable(object *self, int32_t enable)
{
    if (!self->initialized)
        return E_ACCESSDENIED;
    pthread_mutex_lock(&lock);
    enabled = enable ? 1 : 0;
    pthread_mutex_unlock(&lock);
    return S_OK;
}

static HRESULT Controller_IsEnabled(object *self, int32_t *result)
{
    if (!self->initialized)
        return E_ACCESSDENIED;
    if (!result)
        return E_POINTER;
    *result = enabled;
    return S_OK;
}

static HRESULT Controller_GetTable(object *self, int32_t index, void **result)
{
    if (!self->initialized)
        return E_ACCESSDENIED;
    if (!result)
        return E_POINTER;
    if (index < 0 || index >= TABLE_COUNT)
        return E_INVALIDARG;
    *result = &tables[index];
    return S_OK;
}

static HRESULT Controller_Save(object *self)
{
    const char *path = getenv("RENBEVIA_REDIRECTOR_FILE");
    FILE *f;
    int t, i;

    if (!self->initialized)
        return E_ACCESSDENIED;
    if (!path || !*path)
        return S_OK;
    pthread_mutex_lock(&lock);
    f = fopen(path, "w");
    if (f)
    {
        fprintf(f, "enabled=%d\n", enabled);
        for (t = 0; t < TABLE_COUNT; t++)
        {
            fprintf(f, "[%s]\n", TABLE_NAMES[t]);
            for (i = 0; i < tables[t].committed.count; i++)
                fprintf(f, "%s\n", tables[t].committed.items[i]);
        }
        fclose(f);
    }
    pthread_mutex_unlock(&lock);
    return f ? S_OK : E_FAIL;
}

/* Stopping the redirector's process leaves nothing filtering. */
static HRESULT Controller_StopProcess(object *self)
{
    return Controller_SetEnable(self, 0);
}

static HRESULT Table_QueryInterface(table *self, const GUID *riid, void **out)
{
    if (!out)
        return E_POINTER;
    if (!same_guid(riid, &IID_IUnknown) && !same_guid(riid, &IID_DataTable))
    {
        *out = NULL;
        return E_NOINTERFACE;
    }
    *out = self;
    return S_OK;
}

/* The tables live as long as the process. */
static uint32_t Table_AddRef(table *self)
{
    return 1;
}

static uint32_t Table_Release(table *self)
{
    return 1;
}

static HRESULT Table_Clear(table *self)
{
    pthread_mutex_lock(&lock);
    list_clear(&self->working);
    pthread_mutex_unlock(&lock);
    return S_OK;
}

static HRESULT Table_AddString(table *self, const unit *value)
{
    char *item = from_bstr(value);
    HRESULT hr;
    if (!item)
        return E_OUTOFMEMORY;
    pthread_mutex_lock(&lock);
    hr = list_put(&self->working, item, strlen(item));
    pthread_mutex_unlock(&lock);
    free(item);
    return hr;
}

static HRESULT Table_AddStringIdx(table *self, const unit *index, const unit *value)
{
    char *key = from_bstr(index), *item = from_bstr(value), *entry;
    HRESULT hr = E_OUTOFMEMORY;
    if (key && item && (entry = malloc(strlen(key) + strlen(item) + 2)))
    {
        sprintf(entry, "%s=%s", key, item);
        pthread_mutex_lock(&lock);
        hr = list_put(&self->working, entry, strlen(key) + 1);
        pthread_mutex_unlock(&lock);
        free(entry);
    }
    free(key);
    free(item);
    return hr;
}

static HRESULT Table_BulkAdd(table *self, const unit *values)
{
    char *all = from_bstr(values), *item, *rest;
    HRESULT hr = S_OK;
    if (!all)
        return E_OUTOFMEMORY;
    pthread_mutex_lock(&lock);
    for (item = strtok_r(all, ",", &rest); item && hr == S_OK; item = strtok_r(NULL, ",", &rest))
        hr = list_put(&self->working, item, strlen(item));
    pthread_mutex_unlock(&lock);
    free(all);
    return hr;
}

static HRESULT Table_Commit(table *self)
{
    int i;
    HRESULT hr = S_OK;
    pthread_mutex_lock(&lock);
    list_clear(&self->committed);
    for (i = 0; i < self->working.count && hr == S_OK; i++)
        hr = list_put(&self->committed, self->working.items[i], strlen(self->working.items[i]));
    pthread_mutex_unlock(&lock);
    return hr;
}

static HRESULT WatchDog_Start(object *self, int32_t *result)
{
    if (!self->initialized)
        return E_ACCESSDENIED;
    if (!result)
        return E_POINTER;
    watchdog_running = 1;
    *result = 1;
    return S_OK;
}

static HRESULT WatchDog_Stop(object *self, int32_t *result)
{
    if (!self->initialized)
        return E_ACCESSDENIED;
    if (!result)
        return E_POINTER;
    watchdog_running = 0;
    *result = 1;
    return S_OK;
}

static HRESULT WFP_IsWFPInstalled(object *self, int32_t *result)
{
    if (!result)
        return E_POINTER;
    *result = wfp_installed;
    return S_OK;
}

static HRESULT WFP_InstallWFP(object *self)
{
    wfp_installed = 1;
    return S_OK;
}

static HRESULT WFP_UninstallWFP(object *self)
{
    wfp_installed = 0;
    return S_OK;
}

static HRESULT WFP_RegisterLSP(object *self, int32_t x64)
{
    lsp_registered[x64 ? 1 : 0] = 1;
    return S_OK;
}

static HRESULT WFP_RemoveLSP(object *self, int32_t x64)
{
    lsp_registered[x64 ? 1 : 0] = 0;
    return S_OK;
}

static const void *controller_vtbl[] = {
    Unknown_QueryInterface, Unknown_AddRef, Unknown_Release,
    GetSeed, Initialize, Controller_SetEnable, Controller_IsEnabled, Controller_GetTable,
    Controller_Save, Controller_StopProcess
};
static const void *table_vtbl[] = {
    Table_QueryInterface, Table_AddRef, Table_Release,
    Table_Clear, Table_AddString, Table_AddStringIdx, Table_BulkAdd, Table_Commit
};
static const void *watchdog_vtbl[] = {
    Unknown_QueryInterface, Unknown_AddRef, Unknown_Release,
    GetSeed, Initialize, WatchDog_Start, WatchDog_Stop
};
static const void *wfp_vtbl[] = {
    Unknown_QueryInterface, Unknown_AddRef, Unknown_Release,
    WFP_IsWFPInstalled, WFP_InstallWFP, WFP_UninstallWFP, WFP_RegisterLSP, WFP_RemoveLSP
};

static HRESULT Unknown_QueryInterface(object *self, const GUID *riid, void **out)
{
    const GUID *iid = self->vtbl == controller_vtbl ? &IID_DataController
        : self->vtbl == watchdog_vtbl ? &IID_WatchDog : &IID_WFPController;
    if (!out)
        return E_POINTER;
    if (!same_guid(riid, &IID_IUnknown) && !same_guid(riid, iid))
    {
        *out = NULL;
        return E_NOINTERFACE;
    }
    Unknown_AddRef(self);
    *out = self;
    return S_OK;
}

static void init_tables(void)
{
    int t;
    srand((unsigned)time(NULL) ^ (unsigned)getpid());
    for (t = 0; t < TABLE_COUNT; t++)
        tables[t].vtbl = table_vtbl;
}

HRESULT CoCreateInstance(const GUID *rclsid, void *outer, uint32_t context, const GUID *riid, void **out)
{
    static pthread_once_t once = PTHREAD_ONCE_INIT;
    object *created;
    HRESULT hr;

    if (!out)
        return E_POINTER;
    *out = NULL;
    pthread_once(&once, init_tables);

    created = calloc(1, sizeof(object));
    if (!created)
        return E_OUTOFMEMORY;
    if (same_guid(rclsid, &CLSID_DataController))
        created->vtbl = controller_vtbl;
    else if (same_guid(rclsid, &CLSID_WatchDog))
        created->vtbl = watchdog_vtbl;
    else if (same_guid(rclsid, &CLSID_WFPController))
        created->vtbl = wfp_vtbl;
    else
    {
        free(created);
        return REGDB_E_CLASSNOTREG;
    }
    created->refs = 1;
    hr = Unknown_QueryInterface(created, riid, out);
    Unknown_Release(created);
    return hr;
}
