/* rb_runtime.c: the C runtime that PlmCore writes ahead of each translated program. */
#define _POSIX_C_SOURCE 200809L
#include <ctype.h>
#include <errno.h>
#include <inttypes.h>
#include <math.h>
#include <regex.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <jansson.h>
#include <openssl/evp.h>
#include <zlib.h>

/* Console: PRINT and READ. */
static int rb_float_parse(const char *text, double *value);

static int rb_console_line_started;

static void rb_console_write_text(const char *text)
{
    if (rb_console_line_started) {
        putchar(' ');
    }
    fputs(text, stdout);
    rb_console_line_started = 1;
}

static void rb_console_write_number(double value)
{
    char text[32];
    snprintf(text, sizeof text, "%.17g", value);
    rb_console_write_text(text);
}

static void rb_console_newline(void)
{
    putchar('\n');
    rb_console_line_started = 0;
}

static int rb_console_read_line(char *buffer, size_t capacity)
{
    size_t length = 0;
    int c = getchar();
    if (c == EOF) {
        return 0;
    }
    for (; c != EOF && c != '\n'; c = getchar()) {
        if (length + 1 < capacity) {
            buffer[length++] = (char)c;
        }
    }
    if (length > 0 && buffer[length - 1] == '\r') {
        length--;
    }
    buffer[length] = 0;
    return 1;
}

static int rb_console_read_number(double *value)
{
    char line[512];
    char *start = line;
    size_t length;
    if (!rb_console_read_line(line, sizeof line)) {
        return 0;
    }
    while (isspace((unsigned char)*start)) {
        start++;
    }
    for (length = strlen(start); length > 0 && isspace((unsigned char)start[length - 1]); length--) {
        start[length - 1] = 0;
    }
    return rb_float_parse(start, value);
}

/* Arguments and time. */
static char **rb_args_list;
static int rb_args_total = -1;

static int rb_args_count(void)
{
    if (rb_args_total < 0) {
        FILE *file = fopen("/proc/self/cmdline", "rb");
        char *argument = NULL;
        size_t capacity = 0;
        rb_args_total = 0;
        while (file != NULL && getdelim(&argument, &capacity, '\0', file) != -1) {
            rb_args_list = realloc(rb_args_list, (size_t)(rb_args_total + 1) * sizeof *rb_args_list);
            rb_args_list[rb_args_total++] = strdup(argument);
        }
        free(argument);
        if (file != NULL) {
            fclose(file);
        }
    }
    return rb_args_total > 0 ? rb_args_total - 1 : 0;
}

static const char *rb_args_get(int index)
{
    return index >= 0 && index < rb_args_count() ? rb_args_list[index + 1] : "";
}

static double rb_datetime_now(void)
{
    struct timespec now;
    clock_gettime(CLOCK_REALTIME, &now);
    return (double)now.tv_sec + (double)now.tv_nsec / 1e9;
}

/* Random numbers: SplitMix64, from a fixed seed until RANDOM_SEED. */
static uint64_t rb_random_state;

static int rb_random_seed(uint64_t seed)
{
    rb_random_state = seed;
    return 1;
}

static uint64_t rb_random_next(void)
{
    uint64_t mixed = rb_random_state += UINT64_C(0x9E3779B97F4A7C15);
    mixed = (mixed ^ (mixed >> 30)) * UINT64_C(0xBF58476D1CE4E5B9);
    mixed = (mixed ^ (mixed >> 27)) * UINT64_C(0x94D049BB133111EB);
    return mixed ^ (mixed >> 31);
}

static uint32_t rb_random_u32(void)
{
    return (uint32_t)(rb_random_next() >> 32);
}

static int32_t rb_random_range(int32_t low, int32_t high)
{
    uint64_t span, rejected, draw;
    if (high <= low) {
        return low;
    }
    span = (uint64_t)((int64_t)high - low) + 1;
    rejected = (UINT64_MAX % span + 1) % span;
    do {
        draw = rb_random_next();
    } while (draw > UINT64_MAX - rejected);
    return (int32_t)((int64_t)low + (int64_t)(draw % span));
}

static double rb_random_real(void)
{
    return (double)(rb_random_next() >> 11) / 9007199254740992.0;
}

/* Numbers and booleans as text. */
static int rb_integer_parse_i64(const char *text, int64_t *value)
{
    const char *digits = text + (*text == '+' || *text == '-');
    char *end;
    long long parsed;
    if (!isdigit((unsigned char)*digits)) {
        return 0;
    }
    errno = 0;
    parsed = strtoll(text, &end, 10);
    if (*end != 0 || errno == ERANGE) {
        return 0;
    }
    *value = parsed;
    return 1;
}

static int rb_integer_parse_u64(const char *text, uint64_t *value)
{
    char *end;
    unsigned long long parsed;
    if (!isdigit((unsigned char)*text)) {
        return 0;
    }
    errno = 0;
    parsed = strtoull(text, &end, 10);
    if (*end != 0 || errno == ERANGE) {
        return 0;
    }
    *value = parsed;
    return 1;
}

static int rb_float_parse(const char *text, double *value)
{
    char *end;
    double parsed;
    if (isspace((unsigned char)*text) || strpbrk(text, "xX") != NULL) {
        return 0;
    }
    errno = 0;
    parsed = strtod(text, &end);
    if (end == text || *end != 0 || errno == ERANGE || !isfinite(parsed)) {
        return 0;
    }
    *value = parsed;
    return 1;
}

static int rb_boolean_parse(const char *text, int *value)
{
    int truth = strcasecmp(text, "true") == 0;
    if (!truth && strcasecmp(text, "false") != 0) {
        return 0;
    }
    *value = truth;
    return 1;
}

static int rb_integer_format_i64(int64_t value, char *buffer, size_t capacity)
{
    int length = snprintf(buffer, capacity, "%" PRId64, value);
    return length >= 0 && (size_t)length < capacity;
}

static int rb_integer_format_u64(uint64_t value, char *buffer, size_t capacity)
{
    int length = snprintf(buffer, capacity, "%" PRIu64, value);
    return length >= 0 && (size_t)length < capacity;
}

static int rb_float_format(double value, int digits, char *buffer, size_t capacity)
{
    int length = snprintf(buffer, capacity, "%.*f", digits, value);
    return length >= 0 && (size_t)length < capacity;
}

static const char *rb_boolean_format(int value)
{
    return value ? "true" : "false";
}

/* Strings and regular expressions. */

/* Stores what fits of text (length bytes) and a NUL in buffer: 1 when the whole text fits. */
static int rb_text_store(char *buffer, size_t capacity, const char *text, size_t length)
{
    if (capacity == 0) {
        return 0;
    }
    memmove(buffer, text, length < capacity ? length : capacity - 1);
    buffer[length < capacity ? length : capacity - 1] = 0;
    return length < capacity;
}

static size_t rb_string_length(const char *text)
{
    return strlen(text);
}

static int rb_string_concat(char *destination, size_t capacity, const char *first, const char *second)
{
    size_t first_length = strlen(first), second_length = strlen(second);
    char *joined = malloc(first_length + second_length + 1);
    int fits;
    if (joined == NULL) {
        return 0;
    }
    memcpy(joined, first, first_length);
    memcpy(joined + first_length, second, second_length);
    fits = rb_text_store(destination, capacity, joined, first_length + second_length);
    free(joined);
    return fits;
}

static int rb_string_copy(char *destination, size_t capacity, const char *source)
{
    return rb_text_store(destination, capacity, source, strlen(source));
}

static int rb_string_equals(const char *left, const char *right)
{
    return strcmp(left, right) == 0;
}

static int rb_string_utf8_valid(const char *text)
{
    const unsigned char *next = (const unsigned char *)text;
    while (*next != 0) {
        unsigned lead = *next++;
        int following = lead < 0x80 ? 0 : (lead & 0xE0) == 0xC0 ? 1 : (lead & 0xF0) == 0xE0 ? 2 : (lead & 0xF8) == 0xF0 ? 3 : -1;
        uint32_t code = following == 0 ? lead : lead & (0x3Fu >> following);
        static const uint32_t smallest[] = { 0, 0x80, 0x800, 0x10000 };
        if (following < 0) {
            return 0;
        }
        for (int index = 0; index < following; index++, next++) {
            if ((*next & 0xC0) != 0x80) {
                return 0;
            }
            code = (code << 6) | (*next & 0x3Fu);
        }
        if (code < smallest[following] || code > 0x10FFFF || (code >= 0xD800 && code <= 0xDFFF)) {
            return 0;
        }
    }
    return 1;
}

/* Runs the POSIX extended pattern on text: 1 when it matches somewhere, or the whole text when whole. */
static int rb_regex_find(const char *text, const char *pattern, int whole)
{
    regex_t regex;
    regmatch_t match;
    int found;
    if (regcomp(&regex, pattern, REG_EXTENDED) != 0) {
        return 0;
    }
    found = regexec(&regex, text, 1, &match, 0) == 0;
    regfree(&regex);
    return found && (!whole || (match.rm_so == 0 && (size_t)match.rm_eo == strlen(text)));
}

static int rb_regex_match(const char *text, const char *pattern)
{
    return rb_regex_find(text, pattern, 1);
}

static int rb_regex_search(const char *text, const char *pattern)
{
    return rb_regex_find(text, pattern, 0);
}

/* JSON, through Jansson. */
static int rb_json_read_file(const char *path, char *buffer, size_t capacity)
{
    FILE *file = fopen(path, "rb");
    size_t length;
    int read;
    if (file == NULL) {
        return 0;
    }
    length = fread(buffer, 1, capacity, file);
    read = !ferror(file);
    fclose(file);
    return rb_text_store(buffer, capacity, buffer, length) && read;
}

static int rb_json_write_file(const char *path, const char *json)
{
    FILE *file = fopen(path, "wb");
    int written;
    if (file == NULL) {
        return 0;
    }
    written = fputs(json, file) >= 0;
    return fclose(file) == 0 && written;
}

static int rb_json_write_string_file(const char *path, const char *key, const char *value)
{
    json_t *object = json_pack("{ss}", key, value);
    int written = object != NULL && json_dump_file(object, path, 0) == 0;
    json_decref(object);
    return written;
}

/* The member key of the top-level object in json, or NULL; the caller frees *root. */
static json_t *rb_json_member(const char *json, const char *key, json_t **root)
{
    *root = json_loads(json, 0, NULL);
    return json_is_object(*root) ? json_object_get(*root, key) : NULL;
}

static int rb_json_get_string(const char *json, const char *key, char *buffer, size_t capacity)
{
    json_t *root;
    json_t *member = rb_json_member(json, key, &root);
    int found = json_is_string(member)
        && rb_text_store(buffer, capacity, json_string_value(member), json_string_length(member));
    json_decref(root);
    return found;
}

static int rb_json_get_number(const char *json, const char *key, double *value)
{
    json_t *root;
    json_t *member = rb_json_member(json, key, &root);
    int found = json_is_number(member);
    if (found) {
        *value = json_number_value(member);
    }
    json_decref(root);
    return found;
}

static int rb_json_get_boolean(const char *json, const char *key, int *value)
{
    json_t *root;
    json_t *member = rb_json_member(json, key, &root);
    int found = json_is_boolean(member);
    if (found) {
        *value = json_is_true(member);
    }
    json_decref(root);
    return found;
}

static int rb_json_encode_string(const char *text, char *buffer, size_t capacity)
{
    json_t *string = json_string(text);
    char *encoded = string != NULL ? json_dumps(string, JSON_ENCODE_ANY) : NULL;
    int fits = encoded != NULL && rb_text_store(buffer, capacity, encoded, strlen(encoded));
    free(encoded);
    json_decref(string);
    return fits;
}

/* Crypto and encodings: digests and Base64 through libcrypto, CRC-32 through zlib, hex by hand. */
static int rb_crypto_hex_encode(const unsigned char *input, size_t length, char *buffer, size_t capacity)
{
    static const char digits[] = "0123456789abcdef";
    char *text = malloc(length * 2 + 1);
    int fits;
    if (text == NULL) {
        return 0;
    }
    for (size_t index = 0; index < length; index++) {
        text[index * 2] = digits[input[index] >> 4];
        text[index * 2 + 1] = digits[input[index] & 15];
    }
    fits = rb_text_store(buffer, capacity, text, length * 2);
    free(text);
    return fits;
}

static int rb_crypto_digest(const EVP_MD *type, const unsigned char *input, size_t length, char *buffer, size_t capacity)
{
    unsigned char digest[EVP_MAX_MD_SIZE];
    unsigned int digest_length;
    return EVP_Digest(input, length, digest, &digest_length, type, NULL)
        && rb_crypto_hex_encode(digest, digest_length, buffer, capacity);
}

static int rb_crypto_sha1(const unsigned char *input, size_t length, char *buffer, size_t capacity)
{
    return rb_crypto_digest(EVP_sha1(), input, length, buffer, capacity);
}

static int rb_crypto_sha224(const unsigned char *input, size_t length, char *buffer, size_t capacity)
{
    return rb_crypto_digest(EVP_sha224(), input, length, buffer, capacity);
}

static int rb_crypto_sha256(const unsigned char *input, size_t length, char *buffer, size_t capacity)
{
    return rb_crypto_digest(EVP_sha256(), input, length, buffer, capacity);
}

static int rb_crypto_base64_encode(const unsigned char *input, size_t length, char *buffer, size_t capacity)
{
    unsigned char *text = malloc((length + 2) / 3 * 4 + 1);
    int fits;
    if (text == NULL) {
        return 0;
    }
    fits = rb_text_store(buffer, capacity, (const char *)text, (size_t)EVP_EncodeBlock(text, input, (int)length));
    free(text);
    return fits;
}

/* Puts the decoded bytes in buffer, with a NUL after them where there is room. */
static int rb_crypto_decoded(const unsigned char *bytes, size_t count, unsigned char *buffer, size_t capacity, size_t *length)
{
    if (count > capacity) {
        return 0;
    }
    memcpy(buffer, bytes, count);
    if (count < capacity) {
        buffer[count] = 0;
    }
    *length = count;
    return 1;
}

static int rb_crypto_base64_decode(const char *text, unsigned char *buffer, size_t capacity, size_t *length)
{
    size_t text_length = strlen(text), padding = 0;
    unsigned char *bytes;
    int decoded;
    while (padding < 2 && padding < text_length && text[text_length - 1 - padding] == '=') {
        padding++;
    }
    if (text_length % 4 != 0 || strspn(text, "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/") != text_length - padding) {
        return 0;
    }
    bytes = malloc(text_length / 4 * 3 + 1);
    decoded = bytes != NULL && EVP_DecodeBlock(bytes, (const unsigned char *)text, (int)text_length) >= 0
        && rb_crypto_decoded(bytes, text_length / 4 * 3 - padding, buffer, capacity, length);
    free(bytes);
    return decoded;
}

static int rb_crypto_hex_decode(const char *text, unsigned char *buffer, size_t capacity, size_t *length)
{
    size_t text_length = strlen(text);
    unsigned char *bytes;
    int decoded;
    if (text_length % 2 != 0 || strspn(text, "0123456789abcdefABCDEF") != text_length) {
        return 0;
    }
    bytes = malloc(text_length / 2 + 1);
    if (bytes == NULL) {
        return 0;
    }
    for (size_t index = 0; index < text_length / 2; index++) {
        char pair[3] = { text[index * 2], text[index * 2 + 1], 0 };
        bytes[index] = (unsigned char)strtoul(pair, NULL, 16);
    }
    decoded = rb_crypto_decoded(bytes, text_length / 2, buffer, capacity, length);
    free(bytes);
    return decoded;
}

static uint32_t rb_crypto_crc32(const unsigned char *input, size_t length)
{
    return (uint32_t)crc32_z(0, input, length);
}

/* Handles: each live handle of kind 4 (HANDLE_INTEGER_INTEGER) is a map of keys kept sorted. */
typedef struct {
    int live;
    int64_t *keys;
    int64_t *values;
    size_t count;
} rb_handle_map;

static rb_handle_map *rb_handles;
static int64_t rb_handle_total;

static rb_handle_map *rb_handle_find(int64_t handle)
{
    return handle > 0 && handle <= rb_handle_total && rb_handles[handle - 1].live ? &rb_handles[handle - 1] : NULL;
}

/* Where key stands in the map's sorted keys, or where it would go. */
static size_t rb_handle_slot(const rb_handle_map *map, int64_t key)
{
    size_t low = 0, high = map->count;
    while (low < high) {
        size_t middle = low + (high - low) / 2;
        if (map->keys[middle] < key) {
            low = middle + 1;
        } else {
            high = middle;
        }
    }
    return low;
}

static int64_t rb_handle_create(int64_t kind)
{
    rb_handle_map *grown;
    if (kind != 4 || (grown = realloc(rb_handles, (size_t)(rb_handle_total + 1) * sizeof *rb_handles)) == NULL) {
        return 0;
    }
    rb_handles = grown;
    rb_handles[rb_handle_total] = (rb_handle_map){ 1, NULL, NULL, 0 };
    return ++rb_handle_total;
}

static int rb_handle_set_ii(int64_t handle, int64_t key, int64_t value)
{
    rb_handle_map *map = rb_handle_find(handle);
    size_t slot;
    int64_t *keys, *values;
    if (map == NULL) {
        return 0;
    }
    slot = rb_handle_slot(map, key);
    if (slot < map->count && map->keys[slot] == key) {
        map->values[slot] = value;
        return 1;
    }
    keys = realloc(map->keys, (map->count + 1) * sizeof *keys);
    if (keys != NULL) {
        map->keys = keys;
    }
    values = keys != NULL ? realloc(map->values, (map->count + 1) * sizeof *values) : NULL;
    if (values == NULL) {
        return 0;
    }
    map->values = values;
    memmove(keys + slot + 1, keys + slot, (map->count - slot) * sizeof *keys);
    memmove(values + slot + 1, values + slot, (map->count - slot) * sizeof *values);
    keys[slot] = key;
    values[slot] = value;
    map->count++;
    return 1;
}

/* The live map of handle that holds key, with the key's place in *slot; NULL when there is none. */
static rb_handle_map *rb_handle_holding(int64_t handle, int64_t key, size_t *slot)
{
    rb_handle_map *map = rb_handle_find(handle);
    if (map == NULL) {
        return NULL;
    }
    *slot = rb_handle_slot(map, key);
    return *slot < map->count && map->keys[*slot] == key ? map : NULL;
}

static int rb_handle_has_integer(int64_t handle, int64_t key)
{
    size_t slot;
    return rb_handle_holding(handle, key, &slot) != NULL;
}

static int64_t rb_handle_get_ii(int64_t handle, int64_t key)
{
    size_t slot;
    rb_handle_map *map = rb_handle_holding(handle, key, &slot);
    return map != NULL ? map->values[slot] : 0;
}

static int rb_handle_delete_integer(int64_t handle, int64_t key)
{
    size_t slot;
    rb_handle_map *map = rb_handle_holding(handle, key, &slot);
    if (map == NULL) {
        return 0;
    }
    map->count--;
    memmove(map->keys + slot, map->keys + slot + 1, (map->count - slot) * sizeof *map->keys);
    memmove(map->values + slot, map->values + slot + 1, (map->count - slot) * sizeof *map->values);
    return 1;
}

static int rb_handle_count(int64_t handle)
{
    rb_handle_map *map = rb_handle_find(handle);
    return map != NULL ? (int)map->count : 0;
}

static int rb_handle_clear(int64_t handle)
{
    rb_handle_map *map = rb_handle_find(handle);
    if (map == NULL) {
        return 0;
    }
    map->count = 0;
    return 1;
}

static int rb_handle_destroy(int64_t handle)
{
    rb_handle_map *map = rb_handle_find(handle);
    if (map == NULL) {
        return 0;
    }
    free(map->keys);
    free(map->values);
    *map = (rb_handle_map){ 0, NULL, NULL, 0 };
    return 1;
}
