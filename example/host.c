/*
 * A short native host: starts the .NET runtime from the runtime folder it is given, loads
 * CSharpImpl, runs its empty Main, and walks one .NET assembly through DriverAdapter's static
 * methods. It prints, one item a line, the assembly's name, its referenced assemblies, and each
 * class with its parent and its declared instance and static methods (name, number of
 * parameters, bytecode length).
 *
 * Usage: host RUNTIME_FOLDER CSharpImpl.dll ASSEMBLY.dll
 */
#include <dirent.h>
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int (*coreclr_initialize_fn)(const char *, const char *, int, const char **, const char **, void **, unsigned int *);
typedef int (*coreclr_execute_assembly_fn)(void *, unsigned int, int, const char **, const char *, unsigned int *);
typedef int (*coreclr_create_delegate_fn)(void *, unsigned int, const char *, const char *, const char *, void **);

/* The shapes of DriverAdapter's methods as the runtime hands them out; strings are UTF-8 and a
 * returned one belongs to the caller. */
typedef int (*path_to_int)(const char *);
typedef int (*int_to_int)(int);
typedef char *(*int_to_string)(int);
typedef int (*copy_ints)(int, int, int *);
typedef int (*copy_strings)(int, int, char **);

static void *host;
static unsigned int domain;
static coreclr_create_delegate_fn create_delegate;

static void *adapter(const char *method) {
    void *fn = NULL;
    if (create_delegate(host, domain, "CSharpImpl", "CSharpImpl.DriverAdapter", method, &fn) < 0) {
        fprintf(stderr, "cannot bind DriverAdapter.%s\n", method);
        exit(2);
    }
    return fn;
}

/* Reads a list of handles the way DriverAdapter sets out: the count first, then the copy. */
static int read_ints(int handle, int_to_int count, copy_ints copy, int **result) {
    int n = count(handle);
    *result = calloc(n > 0 ? n : 1, sizeof(int));
    return copy(handle, n, *result);
}

static int_to_string method_name;
static int_to_int method_parameters, method_length;

static void print_methods(const char *kind, int cls, int_to_int count, copy_ints copy) {
    int *methods;
    int n = read_ints(cls, count, copy, &methods);
    for (int i = 0; i < n; i++) {
        char *method = method_name(methods[i]);
        printf("  %s method %s parameters %d bytecode %d\n", kind, method, method_parameters(methods[i]), method_length(methods[i]));
        free(method);
    }
    free(methods);
}

int main(int argc, char **argv) {
    if (argc != 4) {
        fprintf(stderr, "usage: %s RUNTIME_FOLDER CSharpImpl.dll ASSEMBLY.dll\n", argv[0]);
        return 2;
    }
    char path[4096];
    snprintf(path, sizeof path, "%s/libcoreclr.so", argv[1]);
    void *coreclr = dlopen(path, RTLD_NOW | RTLD_LOCAL);
    if (coreclr == NULL) {
        fprintf(stderr, "%s\n", dlerror());
        return 2;
    }
    coreclr_initialize_fn initialize = (coreclr_initialize_fn)dlsym(coreclr, "coreclr_initialize");
    coreclr_execute_assembly_fn execute = (coreclr_execute_assembly_fn)dlsym(coreclr, "coreclr_execute_assembly");
    create_delegate = (coreclr_create_delegate_fn)dlsym(coreclr, "coreclr_create_delegate");

    /* The trusted assemblies: every .dll of the runtime folder, then CSharpImpl.dll. */
    size_t size = strlen(argv[2]) + 1, used = 0;
    char *tpa = malloc(size);
    DIR *dir = opendir(argv[1]);
    struct dirent *entry;
    while (dir != NULL && (entry = readdir(dir)) != NULL) {
        size_t n = strlen(entry->d_name);
        if (n > 4 && strcmp(entry->d_name + n - 4, ".dll") == 0) {
            size += strlen(argv[1]) + n + 2;
            tpa = realloc(tpa, size);
            used += sprintf(tpa + used, "%s/%s:", argv[1], entry->d_name);
        }
    }
    if (dir != NULL) {
        closedir(dir);
    }
    strcpy(tpa + used, argv[2]);
    const char *keys[] = { "TRUSTED_PLATFORM_ASSEMBLIES" };
    const char *values[] = { tpa };
    unsigned int exit_code;
    if (initialize(argv[0], "host", 1, keys, values, &host, &domain) < 0
            || execute(host, domain, 0, NULL, argv[2], &exit_code) < 0) {
        fprintf(stderr, "cannot start the runtime from %s\n", argv[1]);
        return 2;
    }

    int image = ((path_to_int)adapter("FindImage"))(argv[3]);
    if (image < 0) {
        fprintf(stderr, "cannot load %s\n", argv[3]);
        return 1;
    }
    char *name = ((int_to_string)adapter("ImageGetAssemblyName"))(image);
    printf("image %s\n", name);
    free(name);

    int_to_int count = adapter("ImageGetRefrencedAssambliesNumber");
    int n = count(image);
    char **references = calloc(n > 0 ? n : 1, sizeof(char *));
    n = ((copy_strings)adapter("ImageGetRefrencedAssamblies"))(image, n, references);
    for (int i = 0; i < n; i++) {
        printf("reference %s\n", references[i]);
        free(references[i]);
    }
    free(references);

    int_to_string class_name = adapter("ClassGetName");
    int_to_int parent = adapter("ClassGetParent");
    int_to_int instance_count = adapter("ClassGetDeclaredInstanceMethodsNumber");
    copy_ints instance_copy = adapter("ClassGetDeclaredInstanceMethods");
    int_to_int static_count = adapter("ClassGetDeclaredStaticMethodsNumber");
    copy_ints static_copy = adapter("ClassGetDeclaredStaticMethods");
    method_name = adapter("MethodGetName");
    method_parameters = adapter("MethodGetNumberOfParameters");
    method_length = adapter("MethodGetBytecodeLength");
    int *classes;
    n = read_ints(image, adapter("ImageGetNumberOfClasses"), adapter("ImageAllClasses"), &classes);
    for (int i = 0; i < n; i++) {
        char *cls = class_name(classes[i]);
        int p = parent(classes[i]);
        char *parent_name = p < 0 ? NULL : class_name(p);
        printf("class %s parent %s\n", cls, parent_name != NULL ? parent_name : "none");
        free(cls);
        free(parent_name);
        print_methods("instance", classes[i], instance_count, instance_copy);
        print_methods("static", classes[i], static_count, static_copy);
    }
    free(classes);
    free(tpa);
    return 0;
}
