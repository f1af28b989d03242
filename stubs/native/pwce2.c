/* Stand-in for the native PWCE2G.DLL (patch generator) and PWCE2A.DLL (patch applier) libraries:
   PwgGeneratePatch and PwaApplyPatch, with a patch format of this stub's own. A patch holds the
   length of the head and of the tail that the original and modified files share, the length of
   the modified bytes between them, and those bytes. Both return 0 on success, 1 when a file can't
   be read or written. */
#include <stdio.h>
#include <stdlib.h>

static unsigned char *read_all(const char *path, long *len)
{
    FILE *f = fopen(path, "rb");
    unsigned char *buf;
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    *len = ftell(f);
    fseek(f, 0, SEEK_SET);
    buf = malloc(*len + 1);
    if (fread(buf, 1, *len, f) != (size_t)*len) { free(buf); buf = NULL; }
    fclose(f);
    return buf;
}

long PwgGeneratePatch(const char *original, const char *modified, const char *patchFile)
{
    long olen, mlen, head = 0, tail = 0, mid[3];
    unsigned char *o = read_all(original, &olen), *m = read_all(modified, &mlen);
    FILE *p = (o && m) ? fopen(patchFile, "wb") : NULL;
    long res = 1;
    if (p) {
        while (head < olen && head < mlen && o[head] == m[head]) head++;
        while (tail < olen - head && tail < mlen - head && o[olen - 1 - tail] == m[mlen - 1 - tail]) tail++;
        mid[0] = head; mid[1] = tail; mid[2] = mlen - head - tail;
        if (fwrite(mid, sizeof(long), 3, p) == 3 && fwrite(m + head, 1, mid[2], p) == (size_t)mid[2]) res = 0;
        if (fclose(p) != 0) res = 1;
    }
    free(o); free(m);
    return res;
}

long PwaApplyPatch(const char *patchFile, const char *original, const char *output)
{
    long olen, plen, *hdr;
    unsigned char *o = read_all(original, &olen), *p = read_all(patchFile, &plen);
    FILE *out;
    long res = 1;
    hdr = (long *)p;
    if (o && p && plen >= (long)(3 * sizeof(long)) && hdr[0] + hdr[1] <= olen
        && plen == (long)(3 * sizeof(long)) + hdr[2] && (out = fopen(output, "wb"))) {
        if (fwrite(o, 1, hdr[0], out) == (size_t)hdr[0]
            && fwrite(p + 3 * sizeof(long), 1, hdr[2], out) == (size_t)hdr[2]
            && fwrite(o + olen - hdr[1], 1, hdr[1], out) == (size_t)hdr[1]) res = 0;
        if (fclose(out) != 0) res = 1;
    }
    free(o); free(p);
    return res;
}
