/*
 * Stand-in for user32.dll's GetLastInputInfo, for Motor.InactividadLocal under Mono.
 * Build: gcc -shared -fPIC -o stubs/libuser32.so stubs/user32.c
 * and put stubs/ in LD_LIBRARY_PATH. The last input it reports is the moment the library was
 * loaded, on the clock that Mono's Environment.TickCount counts (milliseconds since boot), so the
 * seconds without input grow from the program's start.
 */
#include <stdint.h>
#include <time.h>

typedef struct {
    uint32_t cbSize;
    uint32_t dwTime;
} LASTINPUTINFO;

static uint32_t cargada;

static uint32_t ahora(void) {
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (uint32_t)(t.tv_sec * 1000 + t.tv_nsec / 1000000);
}

__attribute__((constructor)) static void al_cargar(void) { cargada = ahora(); }

int GetLastInputInfo(LASTINPUTINFO *info) {
    info->dwTime = cargada;
    return 1;
}
