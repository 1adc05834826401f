/* rb_runtime.c: the C runtime that PlmCore writes ahead of each translated program. */
#define _POSIX_C_SOURCE 200809L
#include <ctype.h>
#include <math.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

/* Console: PRINT and READ. */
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
    char *end;
    double parsed;
    if (!rb_console_read_line(line, sizeof line)) {
        return 0;
    }
    parsed = strtod(line, &end);
    while (isspace((unsigned char)*end)) {
        end++;
    }
    if (end == line || *end != 0 || !isfinite(parsed)) {
        return 0;
    }
    *value = parsed;
    return 1;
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
