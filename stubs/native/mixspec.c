/*
 * Replacement for the native libMixSpec.dll, which ships nowhere: diff() writes what remains of
 * a sample once a reference spectrum is taken away, sample - k * lib over the common length,
 * with k the largest factor that keeps the remainder at or above the baseline. Points past the
 * reference keep the sample's values. Built as libMixSpec.so, the name Mono finds for
 * libMixSpec.dll.
 */
void diff(double *sample, int sampleLength, double *lib, int libLength, double *result, double baseline)
{
    int common = sampleLength < libLength ? sampleLength : libLength;
    double k = -1;
    for (int i = 0; i < common; i++)
        if (lib[i] > 0) {
            double limit = (sample[i] - baseline) / lib[i];
            if (k < 0 || limit < k)
                k = limit;
        }
    if (k < 0)
        k = 0;
    for (int i = 0; i < sampleLength; i++)
        result[i] = i < common ? sample[i] - k * lib[i] : sample[i];
}
