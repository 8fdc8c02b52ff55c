/* Stand-in for BrDeviceServiceComm.dll, the client side of the vSentry device service, as
 * libBrDeviceServiceComm.so. On the first GetCurrentUserService it loads the managed stand-in service
 * (BrDeviceServiceStandIn.dll, lying beside this library) through Mono's embedding API; the stand-in hands
 * its service object back through SetCurrentUserService. The Free* exports release the qualifier and list
 * memory the stand-in handed out (allocated with Marshal.AllocCoTaskMem, which is malloc under Mono). */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <libgen.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#if defined(__i386__)
#define STDCALL __attribute__((stdcall))
#else
#define STDCALL
#endif

#define S_OK 0
#define E_FAIL ((int32_t)0x80004005)
#define E_POINTER ((int32_t)0x80004003)

typedef struct IUnknown IUnknown;
typedef struct {
    int32_t (STDCALL *QueryInterface)(IUnknown *self, const void *iid, void **out);
    uint32_t (STDCALL *AddRef)(IUnknown *self);
    uint32_t (STDCALL *Release)(IUnknown *self);
} IUnknownVtbl;
struct IUnknown { const IUnknownVtbl *vtbl; };

static IUnknown *service;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

int32_t STDCALL SetCurrentUserService(IUnknown *s)
{
    if (s != NULL)
        s->vtbl->AddRef(s);
    IUnknown *old = service;
    service = s;
    if (old != NULL)
        old->vtbl->Release(old);
    return S_OK;
}

/* Runs BrDeviceServiceStandIn.StandInService.Register() in the calling Mono domain. */
static void load_stand_in(void)
{
    void *(*domain_get)(void) = dlsym(RTLD_DEFAULT, "mono_domain_get");
    void *(*assembly_open)(void *, const char *) = dlsym(RTLD_DEFAULT, "mono_domain_assembly_open");
    void *(*get_image)(void *) = dlsym(RTLD_DEFAULT, "mono_assembly_get_image");
    void *(*class_from_name)(void *, const char *, const char *) = dlsym(RTLD_DEFAULT, "mono_class_from_name");
    void *(*method_from_name)(void *, const char *, int) = dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
    void *(*runtime_invoke)(void *, void *, void **, void **) = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
    Dl_info self;
    char path[4096];

    if (!domain_get || !assembly_open || !get_image || !class_from_name || !method_from_name || !runtime_invoke) {
        fprintf(stderr, "BrDeviceServiceComm stand-in: not running under Mono\n");
        return;
    }
    if (!dladdr((void *)load_stand_in, &self) || strlen(self.dli_fname) >= sizeof(path))
        return;
    strcpy(path, self.dli_fname);
    size_t folder = strlen(dirname(path));
    snprintf(path + folder, sizeof(path) - folder, "/BrDeviceServiceStandIn.dll");

    void *assembly = assembly_open(domain_get(), path);
    void *klass = assembly ? class_from_name(get_image(assembly), "BrDeviceServiceStandIn", "StandInService") : NULL;
    void *method = klass ? method_from_name(klass, "Register", 0) : NULL;
    void *exc = NULL;
    if (method == NULL) {
        fprintf(stderr, "BrDeviceServiceComm stand-in: cannot load %s\n", path);
        return;
    }
    runtime_invoke(method, NULL, NULL, &exc);
    if (exc != NULL)
        fprintf(stderr, "BrDeviceServiceComm stand-in: StandInService.Register threw\n");
}

int32_t STDCALL GetCurrentUserService(IUnknown **out)
{
    if (out == NULL)
        return E_POINTER;
    pthread_mutex_lock(&lock);
    if (service == NULL)
        load_stand_in();
    *out = service;
    if (service != NULL)
        service->vtbl->AddRef(service);
    pthread_mutex_unlock(&lock);
    return *out != NULL ? S_OK : E_FAIL;
}

/* UserState: state (int), ProtectedState (4 ints), then the qualifier's twelve pointers. */
typedef struct {
    int32_t state;
    int32_t protectedState[4];
    void *qualifier[12];
} UserState;

int32_t STDCALL FreeUserState(UserState *s)
{
    if (s == NULL)
        return E_POINTER;
    for (int i = 0; i < 12; i++) {
        free(s->qualifier[i]);
        s->qualifier[i] = NULL;
    }
    return S_OK;
}

/* ApplicationStats: three counters, then the application and micro-VM lists. */
typedef struct {
    int64_t vmsCreated, documentsOpened, pagesOpened;
    int32_t appInfoListLength;
    void *appInfoList;
    int32_t vmInfoListLength;
    void *vmInfoList;
} ApplicationStats;

int32_t STDCALL FreeApplicationStats(ApplicationStats *s)
{
    if (s == NULL)
        return E_POINTER;
    free(s->appInfoList);
    free(s->vmInfoList);
    s->appInfoList = s->vmInfoList = NULL;
    s->appInfoListLength = s->vmInfoListLength = 0;
    return S_OK;
}

typedef struct {
    int32_t length;
    void *actions;
} ManagementAgentActionsList;

int32_t STDCALL FreeManagementActionsList(ManagementAgentActionsList *s)
{
    if (s == NULL)
        return E_POINTER;
    free(s->actions);
    s->actions = NULL;
    s->length = 0;
    return S_OK;
}

/* LicenseInformation: two ints, then the licence key (a string the stand-in never hands out), then four ints. */
typedef struct {
    int32_t baseFeaturesLicensed, developerKeyLicensed;
    void *mainLicenseKey;
    int32_t mainLicenseSku, perpetual, expired, daysLeft;
} LicenseInformation;

int32_t STDCALL FreeLicenseInformation(LicenseInformation *s)
{
    if (s == NULL)
        return E_POINTER;
    s->mainLicenseKey = NULL;
    return S_OK;
}
