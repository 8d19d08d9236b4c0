/* Stand-in for Windows' user32.dll and gdi32.dll under Mono (see README): each export keeps the
   Windows signature and forwards to the static method of the same name in WindowsStandIn.Win32
   (WindowsStandIn.exe beside this library) through Mono's embedding API, which the running mono
   binary exports. Every managed method takes IntPtr or int arguments and returns an IntPtr. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

typedef void *P;
static P (*root_domain)(void); static P (*thread_attach)(P); static P (*assembly_open)(P, const char *);
static P (*assembly_image)(P); static P (*class_from_name)(P, const char *, const char *);
static P (*method_from_name)(P, const char *, int); static P (*runtime_invoke)(P, P, P *, P *);
static P (*object_unbox)(P); static void (*print_exception)(P);
static P (*enter_unsafe)(P *); static void (*exit_unsafe)(P, P *);
static P win32;

/* The embedding API is looked up once, when mono loads this library. */
__attribute__((constructor)) static void bind(void) {
    root_domain = dlsym(RTLD_DEFAULT, "mono_get_root_domain"); thread_attach = dlsym(RTLD_DEFAULT, "mono_thread_attach");
    assembly_open = dlsym(RTLD_DEFAULT, "mono_domain_assembly_open"); assembly_image = dlsym(RTLD_DEFAULT, "mono_assembly_get_image");
    class_from_name = dlsym(RTLD_DEFAULT, "mono_class_from_name"); method_from_name = dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
    runtime_invoke = dlsym(RTLD_DEFAULT, "mono_runtime_invoke"); object_unbox = dlsym(RTLD_DEFAULT, "mono_object_unbox");
    print_exception = dlsym(RTLD_DEFAULT, "mono_print_unhandled_exception");
    enter_unsafe = dlsym(RTLD_DEFAULT, "mono_threads_enter_gc_unsafe_region"); exit_unsafe = dlsym(RTLD_DEFAULT, "mono_threads_exit_gc_unsafe_region");
}

static P method(const char *name, int count) {
    if (!win32) {
        Dl_info self; char path[4096];
        if (!root_domain || !dladdr((void *)method, &self)) { fprintf(stderr, "win32 stand-in: not running under mono\n"); return 0; }
        snprintf(path, sizeof path, "%s", self.dli_fname); char *slash = strrchr(path, '/');
        snprintf(slash ? slash + 1 : path, sizeof path - (slash ? slash + 1 - path : 0), "WindowsStandIn.exe");
        P assembly = assembly_open(root_domain(), path);
        if (!assembly) { fprintf(stderr, "win32 stand-in: cannot load %s\n", path); return 0; }
        win32 = class_from_name(assembly_image(assembly), "WindowsStandIn", "Win32");
    }
    return win32 ? method_from_name(win32, name, count) : 0;
}

static intptr_t invoke(P *cache, const char *name, int count, P *args) {
    if (!*cache) *cache = method(name, count);
    if (!*cache) { fprintf(stderr, "win32 stand-in: no method %s\n", name); return 0; }
    thread_attach(root_domain());
    P error = 0, result = runtime_invoke(*cache, 0, args, &error);
    if (error) { print_exception(error); return 0; }
    return result ? *(intptr_t *)object_unbox(result) : 0;
}

/* A P/Invoke leaves the calling thread in Mono's GC-safe state, in which the runtime must not be
   entered: the embedding calls run inside a GC-unsafe region, as Mono's own icalls do. */
static intptr_t forward(P *cache, const char *name, int count, P *args) {
    if (!enter_unsafe || !exit_unsafe) return invoke(cache, name, count, args);
    P stack, cookie = enter_unsafe(&stack); intptr_t result = invoke(cache, name, count, args);
    exit_unsafe(cookie, &stack); return result;
}

#define EXPORT(type, name, count, params, ...) \
    type name params { static P cache; P args[] = { __VA_ARGS__ }; return (type)forward(&cache, #name, count, args); }

EXPORT(int, UpdateLayeredWindow, 9, (P window, P dest, P position, P size, P source, P origin, int key, P blend, int flags), &window, &dest, &position, &size, &source, &origin, &key, &blend, &flags)
EXPORT(P, GetDC, 1, (P window), &window)
EXPORT(int, ReleaseDC, 2, (P window, P dc), &window, &dc)
EXPORT(P, CreateCompatibleDC, 1, (P dc), &dc)
EXPORT(int, DeleteDC, 1, (P dc), &dc)
EXPORT(P, SelectObject, 2, (P dc, P object), &dc, &object)
EXPORT(int, DeleteObject, 1, (P object), &object)
EXPORT(int, GetWindowLong, 2, (P window, int index), &window, &index)
EXPORT(int, SetWindowLong, 3, (P window, int index, int value), &window, &index, &value)
EXPORT(int, EnumWindows, 2, (P callback, P parameter), &callback, &parameter)
EXPORT(int, GetClassNameW, 3, (P window, P name, int count), &window, &name, &count)
EXPORT(P, FindWindowExW, 4, (P parent, P after, P className, P title), &parent, &after, &className, &title)
EXPORT(P, SetParent, 2, (P window, P parent), &window, &parent)
EXPORT(P, GetParent, 1, (P window), &window)
EXPORT(int, GetWindowRect, 2, (P window, P rectangle), &window, &rectangle)
EXPORT(int, ScreenToClient, 2, (P window, P position), &window, &position)
EXPORT(int, SetWindowPos, 7, (P window, P after, int x, int y, int width, int height, int flags), &window, &after, &x, &y, &width, &height, &flags)
EXPORT(P, BeginDeferWindowPos, 1, (int count), &count)
EXPORT(P, DeferWindowPos, 8, (P batch, P window, P after, int x, int y, int width, int height, int flags), &batch, &window, &after, &x, &y, &width, &height, &flags)
EXPORT(int, EndDeferWindowPos, 1, (P batch), &batch)
EXPORT(int, IsWindow, 1, (P window), &window)
EXPORT(int, RegisterHotKey, 4, (P window, int id, int modifiers, int key), &window, &id, &modifiers, &key)
EXPORT(int, UnregisterHotKey, 2, (P window, int id), &window, &id)
EXPORT(unsigned, GetGuiResources, 2, (P process, unsigned flags), &process, &flags)
EXPORT(int, DestroyIcon, 1, (P icon), &icon)
EXPORT(int, PostMessage, 4, (P window, int msg, P a, P b), &window, &msg, &a, &b)
EXPORT(P, FindWindowW, 2, (P className, P title), &className, &title)
EXPORT(int, RegisterWindowMessageW, 1, (P name), &name)
EXPORT(int, SystemParametersInfoW, 4, (unsigned action, unsigned length, P path, unsigned flags), &action, &length, &path, &flags)
