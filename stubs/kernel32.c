/* Stand-in for the parts of Windows' kernel32.dll that the plug-in imports, on this process's own
 * memory (Linux). Built by the build into kernel32.dll beside the assemblies, where
 * [DllImport("kernel32.dll")] finds it.
 *   GetCurrentProcess            the pseudo-handle -1
 *   GetModuleHandleW             the base a stand-in registered under that name, else 0
 *   ReadProcessMemory            reads through /proc/self/mem: unmapped memory fails (FALSE), no crash
 *   WriteProcessMemory           the same for writes
 *   VirtualQuery                 the region holding an address, from /proc/self/maps
 *   VirtualAlloc                 fresh pages from mmap, with the protection asked for
 *   VirtualProtect               mprotect over the pages of a range, answering the old protection
 *   FlushInstructionCache        clears the instruction cache over a range (code written as data)
 *   StubRegisterModuleW          not in kernel32: lets a stand-in of the game register a module */
#define _GNU_SOURCE
#include <fcntl.h>
#include <sys/mman.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;
typedef uint16_t WCHAR;

#define MAX_MODULES 16
static struct { WCHAR name[64]; void *base; } modules[MAX_MODULES];
static int module_count;
static pthread_mutex_t module_lock = PTHREAD_MUTEX_INITIALIZER;

static int same_name(const WCHAR *a, const WCHAR *b)
{
    for (;; a++, b++) {
        WCHAR x = *a, y = *b;
        if (x >= 'A' && x <= 'Z') x += 32;
        if (y >= 'A' && y <= 'Z') y += 32;
        if (x != y) return 0;
        if (x == 0) return 1;
    }
}

void *GetCurrentProcess(void) { return (void *)(intptr_t)-1; }

/* A second registration under the same name replaces the first; a null base removes it. */
void StubRegisterModuleW(const WCHAR *name, void *base)
{
    pthread_mutex_lock(&module_lock);
    int i = 0;
    while (i < module_count && !same_name(modules[i].name, name)) i++;
    if (i == module_count && module_count < MAX_MODULES) {
        size_t n = 0;
        while (name[n] && n < 63) { modules[i].name[n] = name[n]; n++; }
        modules[i].name[n] = 0;
        module_count++;
    }
    if (i < module_count) modules[i].base = base;
    pthread_mutex_unlock(&module_lock);
}

void *GetModuleHandleW(const WCHAR *name)
{
    void *base = 0;
    if (!name) return 0;
    pthread_mutex_lock(&module_lock);
    for (int i = 0; i < module_count; i++)
        if (same_name(modules[i].name, name)) base = modules[i].base;
    pthread_mutex_unlock(&module_lock);
    return base;
}

/* /proc/self/mem answers EIO for an unmapped page, so a bad address fails instead of faulting. */
static BOOL transfer(int write_it, void *addr, void *buf, size_t size, size_t *done)
{
    size_t total = 0;
    int fd = open("/proc/self/mem", write_it ? O_RDWR : O_RDONLY);
    if (fd >= 0) {
        while (total < size) {
            ssize_t n = write_it ? pwrite(fd, (char *)buf + total, size - total, (off_t)((uintptr_t)addr + total))
                                 : pread(fd, (char *)buf + total, size - total, (off_t)((uintptr_t)addr + total));
            if (n <= 0) break;
            total += (size_t)n;
        }
        close(fd);
    }
    if (done) *done = total;
    return total == size && size > 0;
}

BOOL ReadProcessMemory(void *process, const void *addr, void *buf, size_t size, size_t *read)
{
    (void)process;
    return transfer(0, (void *)addr, buf, size, read);
}

BOOL WriteProcessMemory(void *process, void *addr, const void *buf, size_t size, size_t *written)
{
    (void)process;
    return transfer(1, addr, (void *)buf, size, written);
}

typedef struct {
    void *BaseAddress, *AllocationBase;
    uint32_t AllocationProtect;
    uint16_t PartitionId;
    size_t RegionSize;
    uint32_t State, Protect, Type;
} MEMORY_BASIC_INFORMATION;

#define MEM_COMMIT 0x1000
#define MEM_FREE 0x10000
#define MEM_PRIVATE 0x20000
#define MEM_MAPPED 0x40000
#define MEM_IMAGE 0x1000000

static uint32_t protect_of(const char *perms)
{
    int r = perms[0] == 'r', w = perms[1] == 'w', x = perms[2] == 'x';
    if (x) return w ? 0x40 : r ? 0x20 : 0x10;   /* PAGE_EXECUTE_READWRITE / _READ / PAGE_EXECUTE */
    if (w) return 0x04;                          /* PAGE_READWRITE */
    return r ? 0x02 : 0x01;                      /* PAGE_READONLY / PAGE_NOACCESS */
}

/* Answers the mapping that holds addr, or the free gap up to the next mapping; 0 past the last one. */
size_t VirtualQuery(const void *addr, MEMORY_BASIC_INFORMATION *info, size_t len)
{
    if (!info || len < sizeof *info) return 0;
    FILE *f = fopen("/proc/self/maps", "r");
    if (!f) return 0;
    uintptr_t a = (uintptr_t)addr, gap = 0;
    char line[512];
    size_t answer = 0;
    while (fgets(line, sizeof line, f)) {
        unsigned long lo, hi, off;
        char perms[8] = "", path[256] = "";
        if (sscanf(line, "%lx-%lx %7s %lx %*s %*s %255[^\n]", &lo, &hi, perms, &off, path) < 4) continue;
        memset(info, 0, sizeof *info);
        if (a < lo) {
            info->BaseAddress = info->AllocationBase = (void *)gap;
            info->RegionSize = lo - gap;
            info->State = MEM_FREE;
            info->Protect = 0x01;
            answer = sizeof *info;
            break;
        }
        if (a < hi) {
            info->BaseAddress = info->AllocationBase = (void *)lo;
            info->RegionSize = hi - lo;
            info->State = MEM_COMMIT;
            info->Protect = info->AllocationProtect = protect_of(perms);
            info->Type = path[0] == '/' ? (perms[2] == 'x' || off ? MEM_IMAGE : MEM_MAPPED) : MEM_PRIVATE;
            answer = sizeof *info;
            break;
        }
        gap = hi;
    }
    fclose(f);
    return answer;
}

/* PAGE_* of Windows to PROT_*: write-copy is plain write here. */
static int prot_of(uint32_t p)
{
    switch (p & 0xFF) {
    case 0x02: return PROT_READ;
    case 0x04: case 0x08: return PROT_READ | PROT_WRITE;
    case 0x10: return PROT_EXEC;
    case 0x20: return PROT_READ | PROT_EXEC;
    case 0x40: case 0x80: return PROT_READ | PROT_WRITE | PROT_EXEC;
    case 0x01: return PROT_NONE;
    default: return -1;
    }
}

#define MEM_RESERVE 0x2000

/* Reserve alone gives inaccessible pages; at a given address only free pages are taken. */
void *VirtualAlloc(void *addr, size_t size, uint32_t type, uint32_t protect)
{
    int prot = prot_of(protect);
    if (!size || prot < 0 || !(type & (MEM_COMMIT | MEM_RESERVE))) return 0;
    if (!(type & MEM_COMMIT)) prot = PROT_NONE;
    void *p = mmap(addr, size, prot, MAP_PRIVATE | MAP_ANONYMOUS | (addr ? MAP_FIXED_NOREPLACE : 0), -1, 0);
    return p == MAP_FAILED ? 0 : p;
}

/* Every page the range touches takes the new protection; the old one is the first page's. */
BOOL VirtualProtect(void *addr, size_t size, uint32_t protect, uint32_t *old)
{
    MEMORY_BASIC_INFORMATION info;
    int prot = prot_of(protect);
    if (!size || prot < 0 || !old || !VirtualQuery(addr, &info, sizeof info) || info.State != MEM_COMMIT) return 0;
    uintptr_t page = (uintptr_t)sysconf(_SC_PAGESIZE), lo = (uintptr_t)addr & ~(page - 1);
    uintptr_t hi = ((uintptr_t)addr + size + page - 1) & ~(page - 1);
    if (mprotect((void *)lo, hi - lo, prot) != 0) return 0;
    *old = info.Protect;
    return 1;
}

BOOL FlushInstructionCache(void *process, const void *addr, size_t size)
{
    (void)process;
    if (addr) __builtin___clear_cache((char *)addr, (char *)addr + size);
    return 1;
}
