/* Stand-in for the EOS SDK library, EOSSDK-Win64-Shipping.dll (build it under that name with
   -Wl,-soname,EOSSDK-Win64-Shipping.dll). The session, search, product-user-id and account-mapping
   exports V2T resolves with GetProcAddress, plus the few the stand-in game (stubs/EpicSessions.cs)
   needs to create, search and destroy sessions, over a small in-memory session store. Callbacks
   wait for EOS_Platform_Tick, as in the SDK. A product user id handle is the id's C string. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

enum { R_OK = 0, R_INVALID = 10, R_NOT_FOUND = 18, R_LIMIT = 22 };
enum { AT_STRING = 3 };

typedef struct {
    int32_t ApiVersion;
    const char *Key;
    union { int64_t AsInt64; double AsDouble; int32_t AsBool; const char *AsUtf8; } Value;
    int32_t ValueType;
} AttributeData;
typedef struct { int32_t ApiVersion; const AttributeData *SessionAttribute; int32_t AdvertisementType; } AddAttributeOptions;
typedef struct { int32_t ApiVersion; const AttributeData *Data; int32_t AdvertisementType; } DetailsAttribute;
typedef struct {
    int32_t ApiVersion; const char *SessionName; const char *BucketId; uint32_t MaxPlayers;
    const char *LocalUserId; int32_t bPresenceEnabled; const char *SessionId;
} CreateModOptions;
typedef struct { int32_t ApiVersion; const char *Name; } NameOptions;       /* update modification, destroy, by key */
typedef struct { int32_t ApiVersion; void *Handle; } HandleOptions;        /* UpdateSession */
typedef struct { int32_t ApiVersion; uint32_t Number; } NumberOptions;     /* search size, result index */
typedef struct {
    int32_t ApiVersion; const char *SessionId; const char *HostAddress; uint32_t NumOpenPublicConnections;
    const void *Settings; const char *OwnerUserId; const char *OwnerServerClientId;
} DetailsInfo;
typedef struct {
    int32_t ApiVersion; const char *LocalUserId; int32_t AccountIdType;
    const char **ExternalAccountIds; uint32_t ExternalAccountIdCount;
} QueryOptions;
typedef struct { int32_t ApiVersion; const char *LocalUserId; int32_t AccountIdType; const char *TargetExternalUserId; } MappingOptions;
/* Every callback info used here starts ResultCode, ClientData, then up to two pointers. */
typedef struct { int32_t ResultCode; void *ClientData; const char *P1, *P2; } Info;
typedef void (*Callback)(const Info *);

_Static_assert(sizeof(AttributeData) == 32, "AttributeData");
_Static_assert(sizeof(AddAttributeOptions) == 24, "AddAttributeOptions");
_Static_assert(sizeof(DetailsInfo) == 56, "DetailsInfo");
_Static_assert(sizeof(QueryOptions) == 40, "QueryOptions");
_Static_assert(sizeof(CreateModOptions) == 56, "CreateModOptions");

typedef struct { char *key; int32_t type; int64_t num; char *str; int32_t adv; } Attr;
typedef struct { char *name, *id, *owner, *bucket; uint32_t max; Attr *attrs; int n; } Session;
typedef struct { int create; Session s; } Mod;
typedef struct { uint32_t max; Session *items; int n; } Search;
typedef struct { int32_t type; char *ext, *epic; int queried; } Mapping;
typedef struct { Callback fn; Info info; char *owned[2]; } Pending;

static Session *store; static int nstore;
static Mapping *maps; static int nmaps;
static Pending *pending; static int npending;
static unsigned long long next_id = 0x5e551;

static char *dup(const char *s) { return s ? strdup(s) : NULL; }

static void later(Callback fn, int32_t r, void *client, const char *p1, const char *p2)
{
    if (!fn) return;
    pending = realloc(pending, sizeof(Pending) * (npending + 1));
    Pending *p = &pending[npending++];
    p->fn = fn; p->owned[0] = dup(p1); p->owned[1] = dup(p2);
    p->info = (Info){ r, client, p->owned[0], p->owned[1] };
}

/* Runs the callbacks queued so far; those they queue run on the next tick. */
EXPORT void EOS_Platform_Tick(void *platform)
{
    (void)platform;
    Pending *batch = pending; int n = npending;
    pending = NULL; npending = 0;
    for (int i = 0; i < n; i++) { batch[i].fn(&batch[i].info); free(batch[i].owned[0]); free(batch[i].owned[1]); }
    free(batch);
}

static void attr_set(Session *s, const char *key, int32_t type, int64_t num, const char *str, int32_t adv)
{
    int i = 0;
    while (i < s->n && strcmp(s->attrs[i].key, key) != 0) i++;
    if (i == s->n) { s->attrs = realloc(s->attrs, sizeof(Attr) * ++s->n); s->attrs[i].key = dup(key); }
    else free(s->attrs[i].str);
    s->attrs[i].type = type; s->attrs[i].num = num; s->attrs[i].str = dup(str); s->attrs[i].adv = adv;
}

static void session_free(Session *s)
{
    for (int i = 0; i < s->n; i++) { free(s->attrs[i].key); free(s->attrs[i].str); }
    free(s->attrs); free(s->name); free(s->id); free(s->owner); free(s->bucket);
    memset(s, 0, sizeof *s);
}

static void session_copy(Session *to, const Session *from)
{
    *to = (Session){ dup(from->name), dup(from->id), dup(from->owner), dup(from->bucket), from->max, NULL, 0 };
    for (int i = 0; i < from->n; i++)
        attr_set(to, from->attrs[i].key, from->attrs[i].type, from->attrs[i].num, from->attrs[i].str, from->attrs[i].adv);
}

static int find(const char *name)
{
    for (int i = 0; i < nstore; i++) if (strcmp(store[i].name, name) == 0) return i;
    return -1;
}

EXPORT int32_t EOS_Sessions_CreateSessionModification(void *sessions, const CreateModOptions *o, Mod **out)
{
    if (!sessions || !o || !o->SessionName || !out) return R_INVALID;
    Mod *m = calloc(1, sizeof *m);
    m->create = 1;
    m->s.name = dup(o->SessionName); m->s.bucket = dup(o->BucketId); m->s.owner = dup(o->LocalUserId); m->s.max = o->MaxPlayers;
    m->s.id = dup(o->SessionId);
    *out = m;
    return R_OK;
}

EXPORT int32_t EOS_Sessions_UpdateSessionModification(void *sessions, const NameOptions *o, Mod **out)
{
    if (!sessions || !o || !o->Name || !out) return R_INVALID;
    if (find(o->Name) < 0) return R_NOT_FOUND;
    Mod *m = calloc(1, sizeof *m);
    m->s.name = dup(o->Name);
    *out = m;
    return R_OK;
}

EXPORT int32_t EOS_SessionModification_AddAttribute(Mod *m, const AddAttributeOptions *o)
{
    if (!m || !o || !o->SessionAttribute || !o->SessionAttribute->Key) return R_INVALID;
    const AttributeData *d = o->SessionAttribute;
    int str = d->ValueType == AT_STRING;
    attr_set(&m->s, d->Key, d->ValueType, str ? 0 : d->Value.AsInt64, str ? d->Value.AsUtf8 : NULL, o->AdvertisementType);
    return R_OK;
}

EXPORT void EOS_SessionModification_Release(Mod *m)
{
    if (!m) return;
    session_free(&m->s);
    free(m);
}

/* A create modification makes the session (replacing one of the same name), with its own id
   when it names one; an update one merges its attributes in. The modification stays the caller's. */
EXPORT void EOS_Sessions_UpdateSession(void *sessions, const HandleOptions *o, void *client, Callback cb)
{
    Mod *m = o ? o->Handle : NULL;
    if (!sessions || !m) { later(cb, R_INVALID, client, NULL, NULL); return; }
    int i = find(m->s.name);
    if (m->create)
    {
        char id[40];
        snprintf(id, sizeof id, "%032llx", next_id++);
        if (i < 0) { store = realloc(store, sizeof(Session) * (nstore + 1)); i = nstore++; }
        else session_free(&store[i]);
        session_copy(&store[i], &m->s);
        if (!store[i].id) store[i].id = dup(id);
    }
    else if (i < 0) { later(cb, R_NOT_FOUND, client, m->s.name, NULL); return; }
    else
        for (int a = 0; a < m->s.n; a++)
            attr_set(&store[i], m->s.attrs[a].key, m->s.attrs[a].type, m->s.attrs[a].num, m->s.attrs[a].str, m->s.attrs[a].adv);
    later(cb, R_OK, client, store[i].name, store[i].id);
}

EXPORT void EOS_Sessions_DestroySession(void *sessions, const NameOptions *o, void *client, Callback cb)
{
    int i = sessions && o && o->Name ? find(o->Name) : -1;
    if (i < 0) { later(cb, R_NOT_FOUND, client, NULL, NULL); return; }
    session_free(&store[i]);
    store[i] = store[--nstore];
    later(cb, R_OK, client, NULL, NULL);
}

EXPORT int32_t EOS_Sessions_CreateSessionSearch(void *sessions, const NumberOptions *o, Search **out)
{
    if (!sessions || !o || !out) return R_INVALID;
    *out = calloc(1, sizeof(Search));
    (*out)->max = o->Number;
    return R_OK;
}

static void search_clear(Search *s)
{
    for (int i = 0; i < s->n; i++) session_free(&s->items[i]);
    free(s->items); s->items = NULL; s->n = 0;
}

/* The results are the sessions in the store now. */
EXPORT void EOS_SessionSearch_Find(Search *s, const void *o, void *client, Callback cb)
{
    (void)o;
    if (!s) { later(cb, R_INVALID, client, NULL, NULL); return; }
    search_clear(s);
    s->items = calloc(nstore ? nstore : 1, sizeof(Session));
    for (int i = 0; i < nstore && (uint32_t)s->n < s->max; i++) session_copy(&s->items[s->n++], &store[i]);
    later(cb, R_OK, client, NULL, NULL);
}

EXPORT uint32_t EOS_SessionSearch_GetSearchResultCount(Search *s, const void *o)
{
    (void)o;
    return s ? (uint32_t)s->n : 0;
}

EXPORT int32_t EOS_SessionSearch_CopySearchResultByIndex(Search *s, const NumberOptions *o, Session **out)
{
    if (!s || !o || !out || o->Number >= (uint32_t)s->n) return R_INVALID;
    *out = malloc(sizeof(Session));
    session_copy(*out, &s->items[o->Number]);
    return R_OK;
}

EXPORT void EOS_SessionSearch_Release(Search *s)
{
    if (!s) return;
    search_clear(s);
    free(s);
}

EXPORT void EOS_SessionDetails_Release(Session *d)
{
    if (!d) return;
    session_free(d);
    free(d);
}

/* One block: the info, then the id and owner strings it points at. */
EXPORT int32_t EOS_SessionDetails_CopyInfo(Session *d, const void *o, DetailsInfo **out)
{
    if (!d || !o || !out) return R_INVALID;
    size_t a = strlen(d->id) + 1, b = d->owner ? strlen(d->owner) + 1 : 0;
    DetailsInfo *info = calloc(1, sizeof *info + a + b);
    char *p = (char *)(info + 1);
    info->ApiVersion = 2;
    info->SessionId = memcpy(p, d->id, a);
    if (b) info->OwnerUserId = memcpy(p + a, d->owner, b);
    *out = info;
    return R_OK;
}

EXPORT void EOS_SessionDetails_Info_Release(DetailsInfo *info) { free(info); }

EXPORT int32_t EOS_SessionDetails_CopySessionAttributeByKey(Session *d, const NameOptions *o, DetailsAttribute **out)
{
    if (!d || !o || !o->Name || !out) return R_INVALID;
    for (int i = 0; i < d->n; i++)
    {
        Attr *at = &d->attrs[i];
        if (strcmp(at->key, o->Name) != 0) continue;
        size_t k = strlen(at->key) + 1, v = at->str ? strlen(at->str) + 1 : 0;
        DetailsAttribute *r = calloc(1, sizeof *r + sizeof(AttributeData) + k + v);
        AttributeData *data = (AttributeData *)(r + 1);
        char *p = (char *)(data + 1);
        r->ApiVersion = 1; r->Data = data; r->AdvertisementType = at->adv;
        data->ApiVersion = 1; data->Key = memcpy(p, at->key, k); data->ValueType = at->type;
        if (at->type == AT_STRING) data->Value.AsUtf8 = at->str ? memcpy(p + k, at->str, v) : NULL;
        else data->Value.AsInt64 = at->num;
        *out = r;
        return R_OK;
    }
    return R_NOT_FOUND;
}

EXPORT void EOS_SessionDetails_Attribute_Release(DetailsAttribute *a) { free(a); }

/* Length in and out counts the terminating zero. */
EXPORT int32_t EOS_ProductUserId_ToString(const char *puid, char *buffer, int32_t *length)
{
    if (!puid || !buffer || !length) return R_INVALID;
    int32_t need = (int32_t)strlen(puid) + 1;
    if (*length < need) { *length = need; return R_LIMIT; }
    memcpy(buffer, puid, need);
    *length = need;
    return R_OK;
}

static Mapping *mapping(int32_t type, const char *ext)
{
    for (int i = 0; i < nmaps; i++) if (maps[i].type == type && strcmp(maps[i].ext, ext) == 0) return &maps[i];
    return NULL;
}

/* Host: an external account (type 1 = Steam) belongs to this product user id. */
EXPORT void standin_map_account(int32_t type, const char *ext, const char *epic)
{
    Mapping *m = mapping(type, ext);
    if (!m) { maps = realloc(maps, sizeof(Mapping) * (nmaps + 1)); m = &maps[nmaps++]; *m = (Mapping){ type, dup(ext), NULL, 0 }; }
    free(m->epic);
    m->epic = dup(epic);
}

EXPORT void EOS_Connect_QueryExternalAccountMappings(void *connect, const QueryOptions *o, void *client, Callback cb)
{
    if (!connect || !o || !o->LocalUserId || !o->ExternalAccountIds || o->ExternalAccountIdCount == 0)
    {
        later(cb, R_INVALID, client, o ? o->LocalUserId : NULL, NULL);
        return;
    }
    for (uint32_t i = 0; i < o->ExternalAccountIdCount; i++)
    {
        Mapping *m = o->ExternalAccountIds[i] ? mapping(o->AccountIdType, o->ExternalAccountIds[i]) : NULL;
        if (m) m->queried = 1;
    }
    later(cb, R_OK, client, o->LocalUserId, NULL);
}

/* Only accounts a query asked about are known. */
EXPORT const char *EOS_Connect_GetExternalAccountMapping(void *connect, const MappingOptions *o)
{
    if (!connect || !o || !o->TargetExternalUserId) return NULL;
    Mapping *m = mapping(o->AccountIdType, o->TargetExternalUserId);
    return m && m->queried ? m->epic : NULL;
}
