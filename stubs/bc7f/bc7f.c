/* Stand-in for the native bc7f.dll BC7 encoder that Bc7fEncoder loads: a small mode-6 encoder. */
#include <stddef.h>
#include <stdint.h>
#include <string.h>

#if defined(_WIN32)
#define BC7F_EXPORT __declspec(dllexport)
#else
#define BC7F_EXPORT __attribute__((visibility("default")))
#endif

static const int s_weights[16] = { 0, 4, 9, 13, 17, 21, 26, 30, 34, 38, 43, 47, 51, 55, 60, 64 };

static int clamp_int(int v, int lo, int hi)
{
    return v < lo ? lo : (v > hi ? hi : v);
}

/* Writes count bits of value into the block, least significant bit first. */
static void put_bits(uint8_t* block, int* pos, uint32_t value, int count)
{
    for (int i = 0; i < count; i++, (*pos)++)
        if (value & (1u << i))
            block[*pos >> 3] |= (uint8_t)(1u << (*pos & 7));
}

/* Quantizes one endpoint to 7 bits per channel plus a shared p-bit, keeping the closer of p = 0 and p = 1. */
static void quantize_endpoint(const float* e, int* q, int* p)
{
    float best = -1.0f;
    for (int pb = 0; pb < 2; pb++)
    {
        int t[4];
        float err = 0.0f;
        for (int c = 0; c < 4; c++)
        {
            t[c] = clamp_int((int)((e[c] - pb) * 0.5f + 0.5f), 0, 127);
            float d = (float)((t[c] << 1) | pb) - e[c];
            err += d * d;
        }
        if (best < 0.0f || err < best)
        {
            best = err;
            *p = pb;
            memcpy(q, t, sizeof(t));
        }
    }
}

/* Picks the nearest of the 16 palette colours for every pixel; returns the total squared error. */
static int fit_indices(const uint8_t* px, const int* q0, int p0, const int* q1, int p1, int* idx)
{
    int pal[16][4];
    int total = 0;
    for (int i = 0; i < 16; i++)
        for (int c = 0; c < 4; c++)
        {
            int a = (q0[c] << 1) | p0, b = (q1[c] << 1) | p1;
            pal[i][c] = ((64 - s_weights[i]) * a + s_weights[i] * b + 32) >> 6;
        }
    for (int n = 0; n < 16; n++)
    {
        int bestErr = 0x7fffffff, best = 0;
        for (int i = 0; i < 16; i++)
        {
            int err = 0;
            for (int c = 0; c < 4; c++)
            {
                int d = pal[i][c] - px[n * 4 + c];
                err += d * d;
            }
            if (err < bestErr) { bestErr = err; best = i; }
        }
        idx[n] = best;
        total += bestErr;
    }
    return total;
}

/* Least-squares endpoints for the given indices; returns 0 when the weights are degenerate. */
static int refit_endpoints(const uint8_t* px, const int* idx, float* e0, float* e1)
{
    float aa = 0, ab = 0, bb = 0, ax[4] = { 0 }, bx[4] = { 0 };
    for (int n = 0; n < 16; n++)
    {
        float w = s_weights[idx[n]] / 64.0f, v = 1.0f - w;
        aa += v * v; ab += v * w; bb += w * w;
        for (int c = 0; c < 4; c++)
        {
            ax[c] += v * px[n * 4 + c];
            bx[c] += w * px[n * 4 + c];
        }
    }
    float det = aa * bb - ab * ab;
    if (det < 1e-6f && det > -1e-6f)
        return 0;
    for (int c = 0; c < 4; c++)
    {
        e0[c] = (ax[c] * bb - bx[c] * ab) / det;
        e1[c] = (bx[c] * aa - ax[c] * ab) / det;
        e0[c] = e0[c] < 0 ? 0 : (e0[c] > 255 ? 255 : e0[c]);
        e1[c] = e1[c] < 0 ? 0 : (e1[c] > 255 ? 255 : e1[c]);
    }
    return 1;
}

static void encode_block(const uint8_t* px, uint8_t* out)
{
    float mean[4] = { 0 }, cov[4][4] = { { 0 } }, axis[4] = { 1, 1, 1, 1 };
    for (int n = 0; n < 16; n++)
        for (int c = 0; c < 4; c++)
            mean[c] += px[n * 4 + c] / 16.0f;
    for (int n = 0; n < 16; n++)
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
                cov[i][j] += (px[n * 4 + i] - mean[i]) * (px[n * 4 + j] - mean[j]);

    /* Principal axis by power iteration, starting from the covariance row of the widest channel. */
    int k = 0;
    for (int i = 1; i < 4; i++)
        if (cov[i][i] > cov[k][k]) k = i;
    if (cov[k][k] > 0)
        memcpy(axis, cov[k], sizeof(axis));
    for (int it = 0; it < 8; it++)
    {
        float next[4], len = 0;
        for (int i = 0; i < 4; i++)
        {
            next[i] = 0;
            for (int j = 0; j < 4; j++)
                next[i] += cov[i][j] * axis[j];
            if (next[i] > len) len = next[i];
            if (-next[i] > len) len = -next[i];
        }
        if (len < 1e-6f)
            break;
        float inv = 1.0f / len;
        for (int i = 0; i < 4; i++)
            axis[i] = next[i] * inv;
    }
    float norm = 0;
    for (int c = 0; c < 4; c++)
        norm += axis[c] * axis[c];
    float lo = 0, hi = 0;
    for (int n = 0; n < 16; n++)
    {
        float t = 0;
        for (int c = 0; c < 4; c++)
            t += (px[n * 4 + c] - mean[c]) * axis[c];
        t /= norm;
        if (n == 0 || t < lo) lo = t;
        if (n == 0 || t > hi) hi = t;
    }
    float e0[4], e1[4];
    for (int c = 0; c < 4; c++)
    {
        e0[c] = mean[c] + axis[c] * lo;
        e1[c] = mean[c] + axis[c] * hi;
        e0[c] = e0[c] < 0 ? 0 : (e0[c] > 255 ? 255 : e0[c]);
        e1[c] = e1[c] < 0 ? 0 : (e1[c] > 255 ? 255 : e1[c]);
    }

    int q0[4], q1[4], p0, p1, idx[16];
    quantize_endpoint(e0, q0, &p0);
    quantize_endpoint(e1, q1, &p1);
    int err = fit_indices(px, q0, p0, q1, p1, idx);

    /* Two least-squares passes; each is kept only when it lowers the error. */
    for (int pass = 0; pass < 2 && err > 0; pass++)
    {
        int r0[4], r1[4], rp0, rp1, ridx[16];
        if (!refit_endpoints(px, idx, e0, e1))
            break;
        quantize_endpoint(e0, r0, &rp0);
        quantize_endpoint(e1, r1, &rp1);
        int rerr = fit_indices(px, r0, rp0, r1, rp1, ridx);
        if (rerr >= err)
            break;
        err = rerr;
        memcpy(q0, r0, sizeof(q0)); memcpy(q1, r1, sizeof(q1));
        p0 = rp0; p1 = rp1;
        memcpy(idx, ridx, sizeof(idx));
    }

    /* The first pixel's index is stored with 3 bits, so its top bit must be clear. */
    if (idx[0] & 8)
    {
        int t[4], tp = p0;
        memcpy(t, q0, sizeof(t)); memcpy(q0, q1, sizeof(t)); memcpy(q1, t, sizeof(t));
        p0 = p1; p1 = tp;
        for (int n = 0; n < 16; n++)
            idx[n] = 15 - idx[n];
    }

    memset(out, 0, 16);
    int pos = 0;
    put_bits(out, &pos, 1u << 6, 7);
    for (int c = 0; c < 4; c++)
    {
        put_bits(out, &pos, (uint32_t)q0[c], 7);
        put_bits(out, &pos, (uint32_t)q1[c], 7);
    }
    put_bits(out, &pos, (uint32_t)p0, 1);
    put_bits(out, &pos, (uint32_t)p1, 1);
    put_bits(out, &pos, (uint32_t)idx[0], 3);
    for (int n = 1; n < 16; n++)
        put_bits(out, &pos, (uint32_t)idx[n], 4);
}

BC7F_EXPORT void ctt_bc7f_init(void)
{
}

BC7F_EXPORT void ctt_bc7f_compress_blocks(uint8_t* out, const uint8_t* pixels, size_t count, uint32_t flags)
{
    (void)flags;
    for (size_t i = 0; i < count; i++)
        encode_block(pixels + i * 64, out + i * 16);
}
