/*
 * Estimates a smooth lower baseline of a spectrum by repeated clipping and can subtract it from
 * the raw values. doIterativeSmooth runs one pass for each offset from windowSizeOfEachSide down
 * to 1. In each pass, every interior point becomes the smaller of itself and the mean of the two
 * points that offset away. removeFlu returns raw minus baseline and getIterativeSmoothSpectrum
 * returns a copy of the baseline; spectrumFluorescence persists across calls, so a second call
 * clips the existing baseline further rather than starting from the raw spectrum.
 */
using System;
namespace wrench
{
    /**
     * it is an implementation for fluorescece removal described
     * in the paper The Handbook of Infrared and Raman spectra
     * the author is Sadtler
     */
    class FluorescenceRemover
    {
        private int windowSizeOfEachSide;
        private double[] rawSpectrum;
        /// <summary>
        /// Baseline being built; it starts as a copy of the input and its values can only decrease.
        /// </summary>
        private double[] spectrumFluorescence;
        /// <summary>
        /// Scratch results of the current pass, copied into spectrumFluorescence once the pass is
        /// complete.
        /// </summary>
        private double[] iterationFluorescence;
        private int currentIterationOffset;

        public FluorescenceRemover(int windowSizeOfEachSide, double[] spectrum)
        {
            this.windowSizeOfEachSide = windowSizeOfEachSide;
            rawSpectrum = getCopyOf(spectrum);
            spectrumFluorescence = getCopyOf(spectrum);
            iterationFluorescence = new double[rawSpectrum.Length];
        }

        private double[] getCopyOf(double[] srcSpectrum)
        {
            double[] dstSpectrum = new double[srcSpectrum.Length];
            Array.Copy(srcSpectrum, 0, dstSpectrum, 0, srcSpectrum.Length);
            return dstSpectrum;
        }
        /**
               * traverse each pixel and match its value to smoothed plot
               */
        public double[] removeFlu()
        {
            doIterativeSmooth();
            return getRemovedFluorescenceSpectrum();
        }
        /**
               * traverse each pixel and match its value to smoothed plot
               */
        public double[] getIterativeSmoothSpectrum()
        {
            doIterativeSmooth();
            return getCopyOf(spectrumFluorescence);
        }
        private void doIterativeSmooth()
        {
            // Offsets run from wide to narrow; a window of 0 or less runs no pass, leaving the
            // baseline equal to the raw spectrum so removeFlu returns all zeros.
            currentIterationOffset = windowSizeOfEachSide;
            while (currentIterationOffset > 0)
            {
                smoothAtCurrentOffset();
                currentIterationOffset--;
            }
        }
        private void smoothAtCurrentOffset()
        {
            // Computing the whole pass before copying back means each point is judged against the
            // previous pass's values, not ones already changed in this pass.
            calculateFluorescenceAtCurrentOffset();
            replaceFluorescenceSpectrum();
        }
        private void calculateFluorescenceAtCurrentOffset()
        {
            // Only positions at least the offset away from both ends are updated, so both
            // neighbours are in range and the outer points keep their values for this pass.
            for (int currentPos = getStartPos(); currentPos < getEndPos(); currentPos++)
            {
                iterationFluorescence[currentPos] = getSmoothValueAt(currentPos);
            }
        }
        private int getStartPos()
        {
            return currentIterationOffset;
        }
        private int getEndPos()
        {
            return spectrumFluorescence.Length - currentIterationOffset;
        }
        private void replaceFluorescenceSpectrum()
        {
            Array.Copy(iterationFluorescence, getStartPos(), spectrumFluorescence,
                    getStartPos(), getCopyLength());
        }
        private int getCopyLength()
        {
            return getEndPos() - getStartPos();
        }
        private double getSmoothValueAt(int currentPos)
        {
            double smoothedValue = getSmoothedValueAtOffset(currentPos);
            double rawValue = spectrumFluorescence[currentPos];
            // Clipping to the smaller value pulls peaks down while keeping valleys: neighbours 5
            // and 3 around a 10 give 4, but around a 2 the 2 stays.
            if (smoothedValue > rawValue)
            {
                return rawValue;
            }
            else
            {
                return smoothedValue;
            }
        }
        private double getSmoothedValueAtOffset(int currentPixelIndex)
        {
            double leftPixel = getLeftPixelValue(currentPixelIndex);
            double rightPixel = getRightPixelValue(currentPixelIndex);
            return (leftPixel + rightPixel) / 2;
        }
        private double getLeftPixelValue(int currentPixelIndex)
        {
            int firstPixelIndex = 0;
            int left = currentPixelIndex - currentIterationOffset;
            if (left < firstPixelIndex)
            {
                return spectrumFluorescence[currentPixelIndex];
            }
            else
            {
                return spectrumFluorescence[left];
            }
        }
        private double getRightPixelValue(int currentPixelIndex)
        {
            int lastPixelIndex = rawSpectrum.Length - 1;
            int right = currentPixelIndex + currentIterationOffset;
            if (right > lastPixelIndex)
            {
                return spectrumFluorescence[currentPixelIndex];
            }
            else
            {
                return spectrumFluorescence[right];
            }
        }

        private double[] getRemovedFluorescenceSpectrum()
        {
            // Works on a copy of the stored input, so the raw spectrum is kept for later calls.
            double[] removedSpectrum = getCopyOf(rawSpectrum);
            for (int i = 0; i < removedSpectrum.Length; i++)
            {
                removedSpectrum[i] -= spectrumFluorescence[i];
            }
            return removedSpectrum;
        }
    }
}
