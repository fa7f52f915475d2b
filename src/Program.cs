/*
 * Reads a run of 16-bit samples from a binary file and writes resampled copies of them to an
 * output file, at sizes from 6400 samples down to 6. Main loads the samples into a buffer that
 * holds two back-to-back copies, so that indices running past either end read the wave as
 * periodic. It then calls WriteTable once per size, appending each table to the same writer with
 * no header between them. WriteTable averages blocks of samples when shrinking and interpolates
 * when growing or keeping the size.
 */
using System;
using System.IO;

namespace tonegen
{
    class Program
    {
        /// <summary>
        /// Selects the interpolation WriteTable uses when it grows or keeps the table size; the
        /// averaging path ignores it.
        /// </summary>
        enum Quality
        {
            Point = 0,
            Linear = 1,
            Cubic = 2
        }

        static void Main(string[] args)
        {
            if (args.Length < 2 || args.Length > 3)
            {
                Console.WriteLine("usage: wavtable <infile> <outfile> <optional sourcelen>");
                Console.WriteLine("hit a key to continue...");
                Console.ReadKey();
                return;
            }

            BinaryReader reader = new BinaryReader(File.Open(args[0], FileMode.Open));
            // Throws an exception if file doesn't exist.
            BinaryWriter writer = new BinaryWriter(File.Open(args[1], FileMode.Create));

            // Each sample is two bytes, so without the third argument the whole file is read; a
            // third argument that is not a number makes Convert.ToInt32 throw.
            long sourceLen = 0;
            if (args.Length == 3)
            {
                sourceLen = Convert.ToInt32(args[2]);
            }
            else
            {
                sourceLen = reader.BaseStream.Length / 2;
            }

            Console.WriteLine("sourceLen: " + sourceLen);

            // With sourceLen 256, the buffer holds 512 shorts and buffer[256 + i] equals
            // buffer[i].
            short[] buffer = new short[sourceLen * 2];
            for (int sample = 0; sample < sourceLen; sample++)
            {
                buffer[sample] = reader.ReadInt16();
                buffer[sample + sourceLen] = buffer[sample];
            }

            // A size equal to sourceLen takes WriteTable's interpolation path, not the averaging
            // path.
            WriteTable(writer, buffer, sourceLen, 6400, Quality.Cubic);
            WriteTable(writer, buffer, sourceLen, 3200, Quality.Cubic);
            WriteTable(writer, buffer, sourceLen, 1600, Quality.Cubic);
            WriteTable(writer, buffer, sourceLen, 800, Quality.Cubic);
            WriteTable(writer, buffer, sourceLen, 400, Quality.Cubic);
            WriteTable(writer, buffer, sourceLen, 200, Quality.Cubic);
            WriteTable(writer, buffer, sourceLen, 100, Quality.Cubic);
            WriteTable(writer, buffer, sourceLen, 50, Quality.Cubic);
            WriteTable(writer, buffer, sourceLen, 25, Quality.Cubic);
            WriteTable(writer, buffer, sourceLen, 12, Quality.Cubic);
            WriteTable(writer, buffer, sourceLen, 6, Quality.Cubic);
            writer.Close();
            reader.Close();

            Console.WriteLine("hit a key to continue...");
            Console.ReadKey();
        }

        static void WriteTable(BinaryWriter writer, short[] sourceTable, long sourceLen, int destSize, Quality quality)
        {
            if (destSize < sourceLen)
            {
                //
                // Do low-pass filtering and downsampling
                //

                double decimateBy = (double)sourceLen / destSize;
                // The averaging window has steps samples before firstSample, read from the second
                // copy via +sourceLen, and resteps from firstSample onward. For sourceLen 1024 and
                // destSize 100, decimateBy is 10.24, steps is 5 and resteps is 5, so destSample 0
                // sums indices 1019 to 1023 and 0 to 4.
                long steps = (long)(decimateBy / 2);
                long resteps = (long)(decimateBy) - steps;

                for (int destSample = 0; destSample < destSize; destSample++)
                {
                    long average = 0;
                    long firstSample = (long)(destSample * decimateBy);

                    for (int dupSample = 0; dupSample < steps; dupSample++)
                    {
                        average += sourceTable[firstSample + dupSample - steps + sourceLen];
                    }
                    for (int dupSample = 0; dupSample < resteps; dupSample++)
                    {
                        average += sourceTable[firstSample + dupSample];
                    }
                    // The truncated decimateBy equals steps plus resteps, so this is the window's
                    // mean.
                    short downSample = (short)(average / (long)decimateBy);
                    writer.Write(downSample);
                }
            }
            else
            {
                //
                // Do high-points upsampling
                //

                for (int dest = 0; dest < destSize; dest++)
                {
                    // For sourceLen 256 and destSize 400, dest 3 gives index 1.92, point 1 and a
                    // fraction of 0.92.
                    double index = dest * ((double)sourceLen / destSize);
                    long point = (long)index;
                    short upsample = 0;
                    if (quality == Quality.Point)
                    {
                        upsample = sourceTable[point];
                    }
                    else if (quality == Quality.Linear)
                    {
                        double delta = index - point;
                        long neighbor = point + 1;
                        // The blend lies between two shorts, so the truncating cast cannot
                        // overflow.
                        double newPoint = (1 - delta) * sourceTable[point] + delta * sourceTable[neighbor];
                        upsample = (short)newPoint;
                    }
                    else if (quality == Quality.Cubic)
                    {
                        float f = (float)(index - point);
                        double[] around = new double[4]; // cubic interpolation p0, p1, p2, p3
                        // Reading point-1 from the second copy lets point 0 use the last sample;
                        // point+2 stays inside the doubled buffer because point is below
                        // sourceLen.
                        around[0] = sourceTable[point + sourceLen - 1]; // wrap around
                        around[1] = sourceTable[point];
                        around[2] = sourceTable[point + 1];
                        around[3] = sourceTable[point + 2];

                        // Catmull-Rom cubic coefficients: the curve passes through around[1] at f
                        // = 0 and around[2] at f = 1.
                        double a = (3 * (around[1] - around[2]) - around[0] + around[3]) / 2;
                        double b = 2 * around[2] + around[0] - (5 * around[1] + around[3]) / 2;
                        double c = (around[2] - around[0]) / 2;
                        // Horner form of a·f³ + b·f² + c·f + around[1].
                        double newPoint = ((a * f + b) * f + c) * f + around[1];
                        // Overshoot beyond the short range is clamped before the cast truncates,
                        // so it cannot wrap to the other sign.
                        upsample = (short)Math.Clamp(newPoint, short.MinValue, short.MaxValue);
                    }
                    writer.Write(upsample);
                }
                Console.WriteLine("sourceLen:" + sourceLen + " destSize: " + destSize);
            }
        }

    }
}
