/* Stand-in for the native runtime that src/Module1.cs imports (KERNEL32.dll and the C/C++ runtime,
 * mapped to this library by src/Program.dll.config): pointer encoding, operator new/delete, the
 * exception slots, and the stream primitives that the library calls.
 * Memory comes from below 2 GB, because the library keeps native pointers in 4-byte ints. */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <unistd.h>

#define COOKIE ((uintptr_t)0x2b992ddfa232u)

void *EncodePointer(void *p) { return (void *)((uintptr_t)p ^ COOKIE); }
void *DecodePointer(void *p) { return (void *)((uintptr_t)p ^ COOKIE); }

/* Each block is mapped on its own, with its length in the 16 bytes before the caller's part. */
void *new(unsigned int size)
{
    size_t total = (size_t)size + 16;
#if defined(__x86_64__)
    char *raw = mmap(NULL, total, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_32BIT, -1, 0);
#else
    /* No MAP_32BIT here: a rover walks the pages from 256 MB up to 2 GB, from the bottom again once
     * at the top, and the block goes at the first place that is free (freed blocks come round again). */
    static uintptr_t rover = 0x10000000;
    size_t page = sysconf(_SC_PAGESIZE), span = (total + page - 1) / page * page;
    char *raw = MAP_FAILED;
    for (size_t tried = 0; raw == MAP_FAILED && tried < 0x70000000 / page; tried++) {
        uintptr_t at = rover + span > 0x7fffffffu ? 0x10000000 : rover;
        raw = mmap((void *)at, total, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
        if (raw != MAP_FAILED && raw != (char *)at) {
            munmap(raw, total);
            raw = MAP_FAILED;
        }
        rover = at + (raw == MAP_FAILED ? page : span);
    }
#endif
    if (raw == MAP_FAILED || (uintptr_t)raw + total > 0x7fffffffu)
        return NULL;
    *(size_t *)raw = total;
    return raw + 16;
}
void *NewArray(unsigned int size) { return new(size); }
void delete(void *p)
{
    if (p)
        munmap((char *)p - 16, *(size_t *)((char *)p - 16));
}
void DeleteArray(void *p) { delete(p); }

void _invalid_parameter_noinfo_noreturn(void) { abort(); }
void terminate(void) { abort(); }
void _cexit(void) { fflush(NULL); }
static __thread void *exception_slot, *exception_context_slot;
void **__current_exception(void) { return &exception_slot; }
void **__current_exception_context(void) { return &exception_context_slot; }

/* Streams. A stream buffer holds its get area (eback, gptr, egptr) and put area (pbase, pptr,
 * epptr); a string buffer adds its mode at 60. A string stream is its output part (a pointer to
 * its ios part), the string buffer at 8, and the ios part (the buffer it reads and writes) at 80. */
typedef struct { char *eback, *gptr, *egptr, *pbase, *pptr, *epptr; } streambuf;
typedef struct { streambuf *rdbuf; int state; } ios;
typedef struct { ios *base; } ostream;

streambuf *streambuf_construct(streambuf *b) { memset(b, 0, sizeof *b); return b; }
void streambuf_destroy(streambuf *b) { memset(b, 0, sizeof *b); }
char *streambuf_eback(streambuf *b) { return b->eback; }
char *streambuf_gptr(streambuf *b) { return b->gptr; }
char *streambuf_pptr(streambuf *b) { return b->pptr; }
void streambuf_gbump(streambuf *b, int n) { b->gptr += n; }
ios *ios_construct(ios *s) { s->rdbuf = NULL; s->state = 0; return s; }
void ios_destroy(ios *s) { s->rdbuf = NULL; }
ostream *ostream_construct(ostream *o, streambuf *b, unsigned char isstd, int vbase)
{
    o->base = (ios *)((char *)o + 80);
    if (vbase)
        ios_construct(o->base);
    o->base->rdbuf = b;
    return o;
}
void ostream_destroy(ostream *o) { o->base = NULL; }

/* Writes n characters at the put position; the buffer doubles when full, and the get area
 * always ends where the writing does. */
ostream *ostream_write(ostream *o, const char *s, long long n)
{
    streambuf *b = o->base->rdbuf;
    if (b->pptr + n > b->epptr) {
        long long used = b->pptr - b->pbase, size = (b->epptr - b->pbase) * 2;
        if (size < used + n)
            size = used + n + 64;
        char *buf = NewArray((unsigned int)size);
        if (!buf) {
            o->base->state |= 4;
            return o;
        }
        if (used)
            memcpy(buf, b->pbase, used);
        b->gptr = buf + (b->gptr - b->eback);
        DeleteArray(b->pbase);
        b->eback = b->pbase = buf;
        b->pptr = buf + used;
        b->epptr = buf + size;
    }
    memcpy(b->pptr, s, n);
    b->pptr += n;
    b->egptr = b->pptr;
    return o;
}
