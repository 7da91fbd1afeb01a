/* Stand-in for Windows' kernel32 INI functions, which Linux does not have.
   IniFile (src/FrmTokenExport.cs) calls WritePrivateProfileString and GetPrivateProfileString
   from "kernel32"; Mono loads this file built as libkernel32.so beside the exe and binds the
   W exports. Strings arrive as UTF-16; the INI file is UTF-8 text. */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *to_utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) { *o++ = c; continue; }
        static const unsigned char lead[] = {0, 0xC0, 0xE0, 0xF0};
        int more = c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
        *o++ = lead[more] | c >> (6 * more);
        while (more--) *o++ = 0x80 | ((c >> (6 * more)) & 0x3F);
    }
    *o = 0;
    return out;
}

static int to_utf16(const unsigned char *s, const unsigned char *end, uint16_t *out, int size)
{
    int n = 0;
    while (s < end && n < size - 1) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && s < end) c = c << 6 | (*s++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 2 > size - 1) break;
            out[n++] = 0xD800 + ((c - 0x10000) >> 10);
            c = 0xDC00 + (c & 0x3FF);
        }
        out[n++] = c;
    }
    out[n] = 0;
    return n;
}

static char *slurp(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    rewind(f);
    char *text = malloc(n + 1);
    text[fread(text, 1, n, f)] = 0;
    fclose(f);
    return text;
}

static char *skip(char *s, char *end) { while (s < end && isspace((unsigned char)*s)) s++; return s; }
static char *trim_end(char *s, char *end) { while (end > s && isspace((unsigned char)end[-1])) end--; return end; }

static int same(char *s, char *end, const char *name)
{
    s = skip(s, end);
    end = trim_end(s, end);
    return (size_t)(end - s) == strlen(name) && strncasecmp(s, name, end - s) == 0;
}

/* Finds key in [section]: *at and *after bound its line; without the key both point where a new
   line goes. Returns -1 without the section, 0 without the key, 1 with it. */
static int find(char *text, const char *section, const char *key, char **at, char **after)
{
    int found = -1, in = 0;
    *at = *after = text + strlen(text);
    for (char *line = text; *line;) {
        char *end = strchr(line, '\n'), *next = end ? end + 1 : line + strlen(line);
        if (!end) end = next;
        char *s = skip(line, end), *eq = memchr(line, '=', end - line);
        if (*s == '[') {
            if (in) { *at = *after = line; return 0; }
            char *close = memchr(s, ']', end - s);
            in = close && same(s + 1, close, section);
            if (in) found = 0;
        } else if (in && eq && same(line, eq, key)) {
            *at = line;
            *after = next;
            return 1;
        }
        line = next;
    }
    return found;
}

int64_t WritePrivateProfileStringW(const uint16_t *wsection, const uint16_t *wkey, const uint16_t *wvalue, const uint16_t *wfile)
{
    char *section = to_utf8(wsection), *key = to_utf8(wkey), *value = to_utf8(wvalue), *file = to_utf8(wfile);
    char *text = slurp(file), *at, *after;
    if (!text) text = calloc(1, 1);
    int found = find(text, section, key, &at, &after);
    FILE *f = fopen(file, "wb");
    if (f) {
        fwrite(text, 1, at - text, f);
        if (at > text && at[-1] != '\n') fputc('\n', f);
        if (found < 0) fprintf(f, "[%s]\n", section);
        fprintf(f, "%s=%s\n", key, value);
        fputs(after, f);
    }
    int ok = f && fclose(f) == 0;
    free(section); free(key); free(value); free(file); free(text);
    return ok;
}

int GetPrivateProfileStringW(const uint16_t *wsection, const uint16_t *wkey, const uint16_t *wdefault, uint16_t *buffer, int size, const uint16_t *wfile)
{
    char *section = to_utf8(wsection), *key = to_utf8(wkey), *file = to_utf8(wfile);
    char *text = slurp(file), *at, *after;
    int n = 0;
    if (text && find(text, section, key, &at, &after) == 1) {
        char *value = skip(memchr(at, '=', after - at) + 1, after);
        n = to_utf16((unsigned char *)value, (unsigned char *)trim_end(value, after), buffer, size);
    } else {
        while (n < size - 1 && wdefault[n]) { buffer[n] = wdefault[n]; n++; }
        buffer[n] = 0;
    }
    free(section); free(key); free(file); free(text);
    return n;
}
