/*
 * Stand-in for pelnevel_native.dll, the product's own native NWScript compiler, which is not part
 * of these files. It implements the ABI in pelnevel_native.h for real but compiles nothing: it
 * loads every #include "x" through the resource callback, reports an Error for a missing include
 * or unbalanced braces, decides Executable (void main / int StartingConditional) or IncludeOnly,
 * and writes an NCS (and an NDB when asked) derived from the sources it read.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "pelnevel_native.h"

#ifndef PELNEVEL_BUILD_IDENTITY
#define PELNEVEL_BUILD_IDENTITY "0000000000000000000000000000000000000000"
#endif

#define EXPORT __attribute__((visibility("default")))
#define MAX_ITEMS 256

typedef struct session {
    pelnevel_result *outstanding;
} session;

typedef struct unit {
    pelnevel_result result;
    pelnevel_diagnostic diagnostics[MAX_ITEMS];
    char *texts[MAX_ITEMS];
    char *includes[MAX_ITEMS];
    uint8_t *ncs;
    size_t ncs_length;
    char *ndb;
    size_t ndb_length;
    pelnevel_resource_callback callback;
    void *context;
    int callback_failed;
    int entry;
} unit;

static void append(uint8_t **buffer, size_t *length, const void *data, size_t size)
{
    *buffer = realloc(*buffer, *length + size + 1);
    memcpy(*buffer + *length, data, size);
    *length += size;
    (*buffer)[*length] = 0;
}

static void diagnose(unit *u, uint32_t severity, const char *file, int line, const char *text,
    const char *detail)
{
    char message[512];
    if (u->result.diagnostic_count >= MAX_ITEMS) return;
    snprintf(message, sizeof message, "%s.nss(%d): %s: %s%s", file, line,
        severity == 2 ? "Error" : "Warning", text, detail ? detail : "");
    u->texts[u->result.diagnostic_count] = strdup(message);
    u->diagnostics[u->result.diagnostic_count].severity = severity;
    u->diagnostics[u->result.diagnostic_count].text = u->texts[u->result.diagnostic_count];
    u->result.diagnostic_count++;
}

static int is_included(unit *u, const char *name)
{
    for (uint32_t i = 0; i < u->result.include_count; i++)
        if (strcasecmp(u->includes[i], name) == 0) return 1;
    return 0;
}

static int entry_at(const uint8_t *text, size_t length, size_t i);

/* Walks one source: includes, braces and (in the primary source) entry points outside comments
 * and strings, and the line count for the NDB. */
static void scan(unit *u, const char *file, const uint8_t *text, size_t length, int primary)
{
    int depth = 0, line = 1, at_line_start = 1;
    char entry[128];
    for (size_t i = 0; i < length; i++) {
        char c = (char)text[i];
        if (c == '\n') { line++; at_line_start = 1; continue; }
        if (c == '/' && i + 1 < length && text[i + 1] == '/') {
            while (i < length && text[i] != '\n') i++;
            i--; continue;
        }
        if (c == '/' && i + 1 < length && text[i + 1] == '*') {
            for (i += 2; i + 1 < length && !(text[i] == '*' && text[i + 1] == '/'); i++)
                if (text[i] == '\n') line++;
            i++; continue;
        }
        if (c == '"') {
            for (i++; i < length && text[i] != '"' && text[i] != '\n'; i++)
                if (text[i] == '\\') i++;
            continue;
        }
        if (at_line_start && c == '#' && length - i > 8 && strncmp((const char *)text + i, "#include", 8) == 0) {
            size_t j = i + 8, k = 0;
            char name[64];
            while (j < length && (text[j] == ' ' || text[j] == '\t')) j++;
            if (j < length && text[j] == '"') {
                for (j++; j < length && text[j] != '"' && text[j] != '\n' && k < sizeof name - 1; j++)
                    name[k++] = (char)text[j];
                name[k] = 0;
                if (k > 4 && strcasecmp(name + k - 4, ".nss") == 0) name[k - 4] = 0;
                if (!is_included(u, name) && strcasecmp(name, file) != 0 && u->result.include_count < MAX_ITEMS) {
                    const uint8_t *content = NULL;
                    uint32_t content_length = 0;
                    uint32_t status = u->callback(u->context, name, PELNEVEL_RESOURCE_NSS, &content, &content_length);
                    if (status == 0) {
                        u->includes[u->result.include_count++] = strdup(name);
                        append(&u->ncs, &u->ncs_length, content, content_length);
                        scan(u, name, content, content_length, 0);
                    } else if (status == 1) {
                        diagnose(u, 2, file, line, "include file not found: ", name);
                    } else {
                        u->callback_failed = 1;
                    }
                }
            }
            i = j;
            while (i < length && text[i] != '\n') i++;
            i--; continue;
        }
        if (!isspace((unsigned char)c)) at_line_start = 0;
        if (primary && entry_at(text, length, i)) u->entry = 1;
        if (c == '{') depth++;
        if (c == '}' && --depth < 0) { diagnose(u, 2, file, line, "unmatched '}'", NULL); depth = 0; }
    }
    if (depth > 0) diagnose(u, 2, file, line, "unbalanced braces: missing '}'", NULL);
    snprintf(entry, sizeof entry, "%s.nss %d\n", file, line);
    append((uint8_t **)&u->ndb, &u->ndb_length, entry, strlen(entry));
}

/* True when an entry point starts at text[i]: void main( or int StartingConditional(. */
static int entry_at(const uint8_t *text, size_t length, size_t i)
{
    static const char *const words[2][2] = { { "void", "main" }, { "int", "StartingConditional" } };
    for (int w = 0; w < 2; w++) {
        size_t a = strlen(words[w][0]), b = strlen(words[w][1]), j = i;
        if ((i > 0 && (isalnum(text[i - 1]) || text[i - 1] == '_')) || length - j < a ||
            strncmp((const char *)text + j, words[w][0], a) != 0) continue;
        j += a;
        if (j >= length || !isspace(text[j])) continue;
        while (j < length && isspace(text[j])) j++;
        if (length - j < b || strncmp((const char *)text + j, words[w][1], b) != 0) continue;
        j += b;
        while (j < length && isspace(text[j])) j++;
        if (j < length && text[j] == '(') return 1;
    }
    return 0;
}

static void free_unit(unit *u)
{
    for (uint32_t i = 0; i < u->result.diagnostic_count; i++) free(u->texts[i]);
    for (uint32_t i = 0; i < u->result.include_count; i++) free(u->includes[i]);
    free(u->ncs);
    free(u->ndb);
    free(u);
}

EXPORT uint32_t pelnevel_abi_version(void) { return PELNEVEL_ABI_VERSION; }

EXPORT const char *pelnevel_build_identity(void) { return PELNEVEL_BUILD_IDENTITY; }

EXPORT uint32_t pelnevel_session_create(void **handle)
{
    if (!handle) return 1;
    *handle = calloc(1, sizeof(session));
    return *handle ? 0 : 6;
}

EXPORT uint32_t pelnevel_compile(void *handle, const char *name, const uint8_t *source,
    uint32_t source_length, uint32_t flags, pelnevel_resource_callback callback, void *context,
    pelnevel_result **result)
{
    session *s = handle;
    static const char header[] = "NCS V1.0";
    if (!s || !name || !*name || (!source && source_length) || !callback || !result) return 1;
    *result = NULL;
    if (s->outstanding) return 8;
    unit *u = calloc(1, sizeof(unit));
    if (!u) return 6;
    u->callback = callback;
    u->context = context;
    append(&u->ncs, &u->ncs_length, header, sizeof header - 1);
    append(&u->ncs, &u->ncs_length, source, source_length);
    scan(u, name, source, source_length, 1);
    if (u->callback_failed) { free_unit(u); return 5; }
    u->result.diagnostics = u->diagnostics;
    u->result.includes = (const char *const *)u->includes;
    if (u->result.diagnostic_count > 0) {
        u->result.disposition = 0;
    } else if (u->entry) {
        u->result.disposition = 1;
        if (flags & PELNEVEL_FLAG_OPTIMIZE) append(&u->ncs, &u->ncs_length, "O", 1);
        u->result.ncs = u->ncs;
        u->result.ncs_length = (uint32_t)u->ncs_length;
        if (flags & PELNEVEL_FLAG_DEBUG) {
            u->result.ndb = (const uint8_t *)u->ndb;
            u->result.ndb_length = (uint32_t)u->ndb_length;
        }
    } else {
        u->result.disposition = 2;
    }
    s->outstanding = &u->result;
    *result = &u->result;
    return 0;
}

EXPORT uint32_t pelnevel_result_release(void *handle, pelnevel_result *result)
{
    session *s = handle;
    if (!s || !result || s->outstanding != result) return 1;
    s->outstanding = NULL;
    free_unit((unit *)result);
    return 0;
}

EXPORT uint32_t pelnevel_session_destroy(void *handle)
{
    session *s = handle;
    if (!s) return 1;
    if (s->outstanding) return 8;
    free(s);
    return 0;
}
