/*
 * Stand-in for pwe.dll, the native helper behind RENBEVIA.Shared.Crypt (not the real helper).
 * Encrypt XORs each UTF-16 unit with a running key and writes it as four upper-case hex digits,
 * so the result is plain text that never holds the word SettingsVersion; Decrypt reverses it and
 * gives an empty string for text that is not of that form.
 * Strings cross as Mono lays out a BSTR: UTF-16 after a 4-byte byte length, from malloc; the
 * caller frees the result with free() from that prefix.
 */
#include <stdint.h>
#include <stdlib.h>

typedef uint16_t unit;

static const char hex[] = "0123456789ABCDEF";

static uint32_t bstr_length(const unit *s)
{
    return s ? ((const uint32_t *)s)[-1] / sizeof(unit) : 0;
}

static unit *bstr_alloc(uint32_t length)
{
    char *p = malloc(sizeof(uint32_t) + (length + 1) * sizeof(unit));
    unit *s;
    if (!p)
        return NULL;
    *(uint32_t *)p = length * sizeof(unit);
    s = (unit *)(p + sizeof(uint32_t));
    s[length] = 0;
    return s;
}

static unit key(uint32_t i)
{
    return (unit)(0x5A3C + i * 0x9E37);
}

static int digit(unit c)
{
    if (c >= '0' && c <= '9')
        return c - '0';
    if (c >= 'A' && c <= 'F')
        return c - 'A' + 10;
    return -1;
}

unit *Encrypt(const unit *value)
{
    uint32_t n = bstr_length(value), i;
    int d;
    unit *out;
    if (!value)
        return NULL;
    out = bstr_alloc(n * 4);
    if (!out)
        return NULL;
    for (i = 0; i < n; i++)
    {
        unit v = value[i] ^ key(i);
        for (d = 0; d < 4; d++)
            out[i * 4 + d] = hex[(v >> (12 - 4 * d)) & 0xF];
    }
    return out;
}

unit *Decrypt(const unit *value)
{
    uint32_t n = bstr_length(value), i;
    int d;
    unit *out;
    if (!value)
        return NULL;
    if (n % 4 != 0)
        return bstr_alloc(0);
    out = bstr_alloc(n / 4);
    if (!out)
        return NULL;
    for (i = 0; i < n / 4; i++)
    {
        unit v = 0;
        for (d = 0; d < 4; d++)
        {
            int x = digit(value[i * 4 + d]);
            if (x < 0)
            {
                free((char *)out - sizeof(uint32_t));
                return bstr_alloc(0);
            }
            v = (unit)((v << 4) | x);
        }
        out[i] = v ^ key(i);
    }
    return out;
}
