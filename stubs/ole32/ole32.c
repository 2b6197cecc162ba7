/*
 * Stand-in for the COM runtime (ole32.dll): the class-object table that a COM local server fills
 * with CoRegisterClassObject and that a client reads with CoGetClassObject. It works in process:
 * the service and its client share one table. Built with gcc into libole32.so, where Mono looks
 * for ole32.dll.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { unsigned char bytes[16]; } GUID;
typedef struct IUnknown IUnknown;
typedef struct {
    HRESULT (*QueryInterface)(IUnknown *self, const GUID *riid, void **ppv);
    uint32_t (*AddRef)(IUnknown *self);
    uint32_t (*Release)(IUnknown *self);
} IUnknownVtbl;
struct IUnknown { const IUnknownVtbl *vtbl; };

#define S_OK 0
#define E_INVALIDARG ((HRESULT)0x80070057)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define REGCLS_SUSPENDED 4

/* One registered class object. */
typedef struct Entry {
    GUID clsid;
    IUnknown *unk;
    uint32_t context, cookie;
    int suspended;
    struct Entry *next;
} Entry;

static Entry *table;
static uint32_t lastCookie;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* Holds pUnk (AddRef) under rclsid; a REGCLS_SUSPENDED registration stays hidden until CoResumeClassObjects. */
HRESULT CoRegisterClassObject(const GUID *rclsid, IUnknown *pUnk, uint32_t dwClsContext, uint32_t flags, uint32_t *lpdwRegister)
{
    if (!rclsid || !pUnk || !lpdwRegister)
        return E_INVALIDARG;
    Entry *e = malloc(sizeof *e);
    if (!e)
        return E_OUTOFMEMORY;
    pUnk->vtbl->AddRef(pUnk);
    e->clsid = *rclsid;
    e->unk = pUnk;
    e->context = dwClsContext;
    e->suspended = (flags & REGCLS_SUSPENDED) != 0;
    pthread_mutex_lock(&lock);
    e->cookie = *lpdwRegister = ++lastCookie;
    e->next = table;
    table = e;
    pthread_mutex_unlock(&lock);
    return S_OK;
}

/* Makes every suspended registration visible to clients. */
HRESULT CoResumeClassObjects(void)
{
    pthread_mutex_lock(&lock);
    for (Entry *e = table; e; e = e->next)
        e->suspended = 0;
    pthread_mutex_unlock(&lock);
    return S_OK;
}

/* Removes the registration with this cookie and releases its class object. */
HRESULT CoRevokeClassObject(uint32_t dwRegister)
{
    Entry *found = NULL;
    pthread_mutex_lock(&lock);
    for (Entry **p = &table; *p; p = &(*p)->next)
        if ((*p)->cookie == dwRegister) {
            found = *p;
            *p = found->next;
            break;
        }
    pthread_mutex_unlock(&lock);
    if (!found)
        return E_INVALIDARG;
    found->unk->vtbl->Release(found->unk);
    free(found);
    return S_OK;
}

/* What a client calls: the class object registered for rclsid in one of the asked contexts, as interface riid. */
HRESULT CoGetClassObject(const GUID *rclsid, uint32_t dwClsContext, void *pServerInfo, const GUID *riid, void **ppv)
{
    IUnknown *unk = NULL;
    if (!rclsid || !riid || !ppv)
        return E_INVALIDARG;
    *ppv = NULL;
    pthread_mutex_lock(&lock);
    for (Entry *e = table; e; e = e->next)
        if (!e->suspended && (e->context & dwClsContext) && !memcmp(&e->clsid, rclsid, sizeof(GUID))) {
            unk = e->unk;
            unk->vtbl->AddRef(unk);
            break;
        }
    pthread_mutex_unlock(&lock);
    if (!unk)
        return REGDB_E_CLASSNOTREG;
    HRESULT hr = unk->vtbl->QueryInterface(unk, riid, ppv);
    unk->vtbl->Release(unk);
    return hr;
}
