/*
 * The C ABI of pelnevel_native.dll, the native NWScript compiler that the Toolset plugin loads
 * (NativeCompilerSessionFactory.cs binds exactly these exports). Status values are the plugin's
 * NativeCompilerStatus, dispositions NativeCompilerDisposition, severities NativeDiagnosticSeverity
 * and callback answers NativeResourceLoadStatus.
 */
#ifndef PELNEVEL_NATIVE_H
#define PELNEVEL_NATIVE_H

#include <stdint.h>

#define PELNEVEL_ABI_VERSION 1u

#define PELNEVEL_FLAG_DEBUG 1u      /* write an NDB beside the NCS */
#define PELNEVEL_FLAG_OPTIMIZE 2u   /* Legends optimizations */

#define PELNEVEL_RESOURCE_NSS 2009u

/* Asks the host for a resource by name (no extension) and type. On 0 (found) *content and *length
 * describe bytes that stay valid until pelnevel_compile returns; 1 is not found, 2 is an error. */
typedef uint32_t (*pelnevel_resource_callback)(void *context, const char *name,
    uint32_t resource_type, const uint8_t **content, uint32_t *length);

typedef struct pelnevel_diagnostic {
    uint32_t severity;
    const char *text;               /* UTF-8 */
} pelnevel_diagnostic;

/* Owned by the session until pelnevel_result_release; ncs and ndb are NULL when not written. */
typedef struct pelnevel_result {
    uint32_t disposition;
    const uint8_t *ncs;
    uint32_t ncs_length;
    const uint8_t *ndb;
    uint32_t ndb_length;
    uint32_t diagnostic_count;
    const pelnevel_diagnostic *diagnostics;
    uint32_t include_count;
    const char *const *includes;    /* names of the includes that were loaded */
} pelnevel_result;

uint32_t pelnevel_abi_version(void);
/* 40 lower-case hexadecimal characters naming this build. */
const char *pelnevel_build_identity(void);
uint32_t pelnevel_session_create(void **session);
/* One result at a time: a second compile before the first result is released answers 8
 * (results outstanding). */
uint32_t pelnevel_compile(void *session, const char *name, const uint8_t *source,
    uint32_t source_length, uint32_t flags, pelnevel_resource_callback callback, void *context,
    pelnevel_result **result);
uint32_t pelnevel_result_release(void *session, pelnevel_result *result);
/* Answers 8 and keeps the session while a result is outstanding. */
uint32_t pelnevel_session_destroy(void *session);

#endif
