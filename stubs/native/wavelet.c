/*
 * Replacement for the native wavelet.dll, which ships nowhere: smooth() denoises a spectrum with
 * a multi-level symlet-4 wavelet transform, soft thresholding of the detail coefficients at
 * the universal threshold (noise from the median absolute deviation of the finest level) and the
 * inverse transform. Built as libwavelet.so, the name Mono finds for wavelet.dll.
 */
#include <math.h>
#include <stdlib.h>
#include <string.h>

#define TAPS 8
#define LEVELS 4

static const double low[TAPS] = {
    -0.07576571478927333, -0.02963552764599851, 0.49761866763201545, 0.8037387518059161,
    0.29785779560527736, -0.09921954357684722, -0.012603967262037833, 0.0322231006040427
};

static double high(int k) { return (k % 2 ? -1 : 1) * low[TAPS - 1 - k]; }

/* One periodic analysis step over n values: n/2 approximation then n/2 detail coefficients. */
static void forward(double *x, int n, double *tmp)
{
    for (int i = 0; i < n / 2; i++) {
        double a = 0, d = 0;
        for (int k = 0; k < TAPS; k++) {
            double v = x[(2 * i + k) % n];
            a += low[k] * v;
            d += high(k) * v;
        }
        tmp[i] = a;
        tmp[n / 2 + i] = d;
    }
    memcpy(x, tmp, n * sizeof(double));
}

static void inverse(double *x, int n, double *tmp)
{
    memset(tmp, 0, n * sizeof(double));
    for (int i = 0; i < n / 2; i++)
        for (int k = 0; k < TAPS; k++)
            tmp[(2 * i + k) % n] += low[k] * x[i] + high(k) * x[n / 2 + i];
    memcpy(x, tmp, n * sizeof(double));
}

static int by_value(const void *a, const void *b)
{
    double d = *(const double *)a - *(const double *)b;
    return (d > 0) - (d < 0);
}

void smooth(double *sample, double *result, int length)
{
    if (length < 2) {
        memcpy(result, sample, length * sizeof(double));
        return;
    }
    /* Mirror the spectrum on both sides and pad to a multiple of 2^LEVELS, so that the periodic
       transform wraps far from the real data. */
    int pad = length < 64 ? length : 64;
    int n = length + 2 * pad;
    n += (1 << LEVELS) - n % (1 << LEVELS);
    double *x = malloc(n * sizeof(double)), *tmp = malloc(n * sizeof(double));
    for (int i = 0; i < n; i++) {
        int j = i - pad;
        while (j < 0 || j >= length)
            j = j < 0 ? -j - 1 : 2 * length - j - 1;
        x[i] = sample[j];
    }
    int levels = 0;
    for (int m = n; levels < LEVELS && m >= 2 * TAPS; m /= 2, levels++)
        forward(x, m, tmp);

    /* Universal threshold sigma * sqrt(2 ln n), sigma = MAD / 0.6745 of the finest details. */
    int finest = n / 2;
    for (int i = 0; i < finest; i++)
        tmp[i] = fabs(x[finest + i]);
    qsort(tmp, finest, sizeof(double), by_value);
    double threshold = tmp[finest / 2] / 0.6745 * sqrt(2 * log(n));
    for (int i = n >> levels; i < n; i++) {
        double v = fabs(x[i]) - threshold;
        x[i] = v > 0 ? copysign(v, x[i]) : 0;
    }

    for (int m = n >> levels; m < n; m *= 2)
        inverse(x, 2 * m, tmp);
    memcpy(result, x + pad, length * sizeof(double));
    free(x);
    free(tmp);
}
