/* Stand-in for the parts of Windows' user32.dll (SetWinEventHook, UnhookWinEvent, NotifyWinEvent)
 * and oleacc.dll (AccessibleObjectFromWindow) that the library calls, so that it runs under Mono
 * where Windows is missing. Unlike Windows, NotifyWinEvent calls each hook at once on the calling
 * thread instead of queueing the event to the hooking thread's message loop, and the accessible
 * object is a bare IUnknown that stands for the window. As on Windows, only the thread that set a
 * hook can remove it. */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef void ( *WINEVENTPROC )( void *hook , uint32_t event , void *hwnd , int32_t idObject , int32_t idChild , uint32_t thread , uint32_t time );

#define MAX_HOOKS 64
static struct { void *handle; uint32_t min , max; WINEVENTPROC proc; pthread_t thread; } hooks[MAX_HOOKS];
// Handles count up and are never reused, so a stale handle cannot remove a later hook.
static intptr_t lastHandle;

void *SetWinEventHook( uint32_t eventMin , uint32_t eventMax , void *hmod , WINEVENTPROC proc , uint32_t idProcess , uint32_t idThread , uint32_t flags ) {
    if ( eventMin>eventMax || !proc )
        return NULL;
    for ( int i = 0 ; i<MAX_HOOKS ; i++ )
        if ( !hooks[i].handle ) {
            hooks[i].min=eventMin;
            hooks[i].max=eventMax;
            hooks[i].proc=proc;
            hooks[i].thread=pthread_self();
            return hooks[i].handle=( void * ) ++lastHandle;
        }
    return NULL;
}

int UnhookWinEvent( void *hook ) {
    for ( int i = 0 ; i<MAX_HOOKS ; i++ )
        if ( hook && hooks[i].handle==hook && pthread_equal( hooks[i].thread , pthread_self() ) ) {
            hooks[i].handle=NULL;
            return 1;
        }
    return 0;
}

void NotifyWinEvent( uint32_t event , void *hwnd , int32_t idObject , int32_t idChild ) {
    for ( int i = 0 ; i<MAX_HOOKS ; i++ )
        if ( hooks[i].handle && hooks[i].min<=event && event<=hooks[i].max )
            hooks[i].proc( hooks[i].handle , event , hwnd , idObject , idChild , 0 , 0 );
}

typedef struct Accessible Accessible;
typedef struct {
    int32_t ( *QueryInterface )( Accessible *self , const GUID *riid , void **ppv );
    uint32_t ( *AddRef )( Accessible *self );
    uint32_t ( *Release )( Accessible *self );
} IUnknownVtbl;
struct Accessible { const IUnknownVtbl *vtbl; uint32_t refs; GUID iid; };

static const GUID IID_IUnknown = { 0x00000000 , 0x0000 , 0x0000 , { 0xC0 , 0 , 0 , 0 , 0 , 0 , 0 , 0x46 } };

static uint32_t AddRef( Accessible *self ) {
    return ++self->refs;
}

static uint32_t Release( Accessible *self ) {
    uint32_t refs = --self->refs;
    if ( !refs )
        free( self );
    return refs;
}

static int32_t QueryInterface( Accessible *self , const GUID *riid , void **ppv ) {
    if ( memcmp( riid , &IID_IUnknown , sizeof( GUID ) ) && memcmp( riid , &self->iid , sizeof( GUID ) ) ) {
        *ppv=NULL;
        return ( int32_t ) 0x80004002; // E_NOINTERFACE
    }
    AddRef( self );
    *ppv=self;
    return 0;
}

static const IUnknownVtbl vtbl = { QueryInterface , AddRef , Release };

int32_t AccessibleObjectFromWindow( void *hwnd , uint32_t dwId , const GUID *riid , void **ppvObject ) {
    if ( !hwnd )
        return ( int32_t ) 0x80070057; // E_INVALIDARG
    Accessible *obj = malloc( sizeof( Accessible ) );
    obj->vtbl=&vtbl;
    obj->refs=1;
    obj->iid=*riid;
    *ppvObject=obj;
    return 0;
}
