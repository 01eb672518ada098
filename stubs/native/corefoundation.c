/* Stand-in for the macOS CoreFoundation and CFNetwork functions the program P/Invokes, installed
 * by stubs/install at their macOS paths. CF objects are reference counted (CFRetain/CFRelease);
 * CFHost answers from this machine's hosts database (/etc/hosts), so no lookup leaves the machine.
 * Socket addresses use the BSD layout: length byte, family byte (2 or 30), port, address. */
#include <arpa/inet.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef long CFIndex;
typedef unsigned char Boolean;
typedef uint16_t UniChar;
typedef struct { CFIndex location, length; } CFRange;
typedef struct { CFIndex domain; int32_t error; } CFStreamError;

enum { DATA = 1, ARRAY, STRING, HOST };
enum { ADDRESSES = 0, NAMES = 1 };
enum { DOMAIN_NETDB = 12, EAI_NONAME_MAC = 8, EAI_FAMILY_MAC = 5 };

typedef struct { int type; long refs; } Obj;
typedef struct { Obj base; CFIndex length; unsigned char *bytes; } Data;
typedef struct { Obj base; CFIndex count; void **values; } Array;
typedef struct { Obj base; CFIndex length; UniChar *chars; } String;
typedef struct { Obj base; String *name; Data *address; Array *names; Array *addresses; } Host;

static void *make(int type, size_t size) { Obj *o = calloc(1, size); o->type = type; o->refs = 1; return o; }

void *CFRetain(void *cf) { __atomic_add_fetch(&((Obj *)cf)->refs, 1, __ATOMIC_SEQ_CST); return cf; }

CFIndex CFGetRetainCount(void *cf) { return __atomic_load_n(&((Obj *)cf)->refs, __ATOMIC_SEQ_CST); }

void CFRelease(void *cf)
{
    Obj *o = cf;
    if (__atomic_sub_fetch(&o->refs, 1, __ATOMIC_SEQ_CST) > 0) return;
    if (o->type == DATA) free(((Data *)o)->bytes);
    if (o->type == STRING) free(((String *)o)->chars);
    if (o->type == ARRAY) { Array *a = cf; for (CFIndex i = 0; i < a->count; i++) CFRelease(a->values[i]); free(a->values); }
    if (o->type == HOST) { Host *h = cf; void *parts[] = { h->name, h->address, h->names, h->addresses }; for (int i = 0; i < 4; i++) if (parts[i]) CFRelease(parts[i]); }
    free(o);
}

void *CFDataCreate(void *allocator, const unsigned char *bytes, CFIndex length)
{
    Data *d = make(DATA, sizeof(Data));
    d->length = length;
    d->bytes = malloc(length ? length : 1);
    memcpy(d->bytes, bytes, length);
    return d;
}

CFIndex CFDataGetLength(Data *d) { return d->length; }
const unsigned char *CFDataGetBytePtr(Data *d) { return d->bytes; }

CFIndex CFArrayGetTypeID(void) { return ARRAY; }
CFIndex CFArrayGetCount(Array *a) { return a->count; }
void *CFArrayGetValueAtIndex(Array *a, CFIndex index) { return a->values[index]; }

/* Takes over the caller's reference of each value. */
static void append(Array *a, void *value)
{
    a->values = realloc(a->values, sizeof(void *) * (a->count + 1));
    a->values[a->count++] = value;
}

void *CFStringCreateWithCharacters(void *allocator, const UniChar *chars, CFIndex length)
{
    String *s = make(STRING, sizeof(String));
    s->length = length;
    s->chars = malloc(sizeof(UniChar) * (length ? length : 1));
    memcpy(s->chars, chars, sizeof(UniChar) * length);
    return s;
}

CFIndex CFStringGetLength(String *s) { return s->length; }
void CFStringGetCharacters(String *s, CFRange range, UniChar *buffer) { memcpy(buffer, s->chars + range.location, sizeof(UniChar) * range.length); }

static String *ascii_string(const char *text)
{
    UniChar chars[256];
    CFIndex n = 0;
    for (; text[n] && n < 256; n++) chars[n] = (unsigned char)text[n];
    return CFStringCreateWithCharacters(NULL, chars, n);
}

void *CFHostCreateWithName(void *allocator, String *name) { Host *h = make(HOST, sizeof(Host)); h->name = CFRetain(name); return h; }

void *CFHostCreateWithAddress(void *allocator, Data *address)
{
    Host *h = make(HOST, sizeof(Host));
    h->address = CFDataCreate(NULL, address->bytes, address->length);
    return h;
}

/* Reads the hosts database; each line's address is parsed into family and bytes. */
static int next_entry(FILE *file, int *family, unsigned char *address, char **names)
{
    static __thread char line[1024];
    while (fgets(line, sizeof line, file))
    {
        char *hash = strchr(line, '#');
        if (hash) *hash = 0;
        char *text = strtok_r(line, " \t\r\n", names);
        if (!text) continue;
        if (inet_pton(AF_INET, text, address) == 1) *family = 2;
        else if (inet_pton(AF_INET6, text, address) == 1) *family = 30;
        else continue;
        return 1;
    }
    return 0;
}

static Data *bsd_sockaddr(int family, const unsigned char *address)
{
    unsigned char bytes[28] = { 0 };
    bytes[0] = family == 2 ? 16 : 28;
    bytes[1] = family;
    memcpy(bytes + (family == 2 ? 4 : 8), address, family == 2 ? 4 : 16);
    return CFDataCreate(NULL, bytes, bytes[0]);
}

static Array *lookup(Host *h, int info)
{
    int family, wanted = 0;
    unsigned char address[16], key[16];
    char *names, *name, text[1024] = { 0 };
    if (info == ADDRESSES && h->name)
        for (CFIndex i = 0; i < h->name->length && i < 1023; i++) text[i] = (char)h->name->chars[i];
    if (info == NAMES && h->address)
    {
        unsigned char *b = h->address->bytes;
        if (h->address->length < 16 || !((b[1] == 2 && b[0] == 16) || (b[1] == 30 && b[0] == 28 && h->address->length >= 28))) return NULL;
        wanted = b[1];
        memcpy(key, b + (wanted == 2 ? 4 : 8), wanted == 2 ? 4 : 16);
    }
    Array *found = make(ARRAY, sizeof(Array));
    FILE *file = fopen("/etc/hosts", "r");
    while (file && next_entry(file, &family, address, &names))
    {
        while ((name = strtok_r(NULL, " \t\r\n", &names)))
        {
            if (info == ADDRESSES && strcasecmp(name, text) == 0) append(found, bsd_sockaddr(family, address));
            if (info == NAMES && family == wanted && memcmp(address, key, family == 2 ? 4 : 16) == 0) append(found, ascii_string(name));
        }
    }
    if (file) fclose(file);
    if (found->count == 0) { CFRelease(found); return NULL; }
    return found;
}

Boolean CFHostStartInfoResolution(Host *h, int info, CFStreamError *error)
{
    Array *result = info == ADDRESSES || info == NAMES ? lookup(h, info) : NULL;
    if (!result)
    {
        error->domain = DOMAIN_NETDB;
        error->error = info == NAMES && h->address && h->address->bytes[1] != 2 && h->address->bytes[1] != 30 ? EAI_FAMILY_MAC : EAI_NONAME_MAC;
        return 0;
    }
    Array **slot = info == ADDRESSES ? &h->addresses : &h->names;
    if (*slot) CFRelease(*slot);
    *slot = result;
    return 1;
}

/* Resolution here is synchronous, so by the time a cancel comes there is nothing left to stop. */
Boolean CFHostCancelInfoResolution(Host *h, int info) { return 1; }

Array *CFHostGetAddressing(Host *h, Boolean *resolved) { if (resolved) *resolved = h->addresses != NULL; return h->addresses; }
Array *CFHostGetNames(Host *h, Boolean *resolved) { if (resolved) *resolved = h->names != NULL; return h->names; }
