/* Stand-in of the CAD host's native module AcDxNotify.arx. Each entry point the plug-in imports forwards
   to the host stand-in, which hands over its callbacks through acdxStubSetHost when
   SystemObjects.DynamicLinker.LoadModule("AcDxNotify.arx", ...) is called. */
typedef int (*attach_func)(void *doc, void *ids, void *func);
typedef int (*detach_func)(void *doc, void *func);
typedef int (*ids_func)(void *doc, void *ids);
typedef int (*timer_func)(void *doc, void *func, int interval, int attach);

static attach_func s_attach;
static detach_func s_detach;
static ids_func s_tableIds;
static ids_func s_tableBlockRecordIds;
static timer_func s_timer;

void acdxStubSetHost(attach_func attach, detach_func detach, ids_func tableIds, ids_func tableBlockRecordIds,
    timer_func timer)
{
    s_attach = attach;
    s_detach = detach;
    s_tableIds = tableIds;
    s_tableBlockRecordIds = tableBlockRecordIds;
    s_timer = timer;
}

int acdxBlockReferenceMonitorAttach(void *doc, void *ids, void *func) { return s_attach(doc, ids, func); }
int acdxBlockReferenceMonitorDetach(void *doc, void *func) { return s_detach(doc, func); }
int acdxGetAcDbTableIds(void *doc, void *ids) { return s_tableIds(doc, ids); }
int acdxGetBlockRecordIdsOfAcDbTables(void *doc, void *ids) { return s_tableBlockRecordIds(doc, ids); }
int acdxDocTimerAttach(void *doc, void *func, int interval, int attach) { return s_timer(doc, func, interval, attach); }
