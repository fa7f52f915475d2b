using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace tonegen
{
    public class ProgramTests
    {
        // Runs the built program as a user does, in a pseudo-terminal, and sends one key for the
        // closing Console.ReadKey. Returns what it printed.
        static string Run(params string[] args)
        {
            // Each part is wrapped in single quotes, so a temporary path containing spaces reaches
            // the program as one argument.
            string command = "dotnet '" + Path.Combine(AppContext.BaseDirectory, "wavtable.dll") + "'";
            foreach (string arg in args)
            {
                command += " '" + arg + "'";
            }
            // The script utility runs the command in a pseudo-terminal: -q suppresses its own
            // messages, -e passes on the child's exit status, -c names the command, and /dev/null
            // discards the typescript.
            ProcessStartInfo info = new ProcessStartInfo("script", new[] { "-qec", command, "/dev/null" });
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info))
            {
                process.StandardInput.Write("x");
                // Closing input after the single key lets the program finish rather than wait for
                // more keys.
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                // The process is given at most sixty seconds; a hung program fails the test
                // instead of blocking it.
                Assert.True(process.WaitForExit(60000));
                Assert.Contains("hit a key to continue...", output);
                return output;
            }
        }

        static string TempFile()
        {
            // A fresh GUID per file keeps tests that run in parallel from sharing input or output
            // files.
            return Path.Combine(Path.GetTempPath(), "wavtable-" + Guid.NewGuid() + ".raw");
        }

        static string WriteCycle(short[] samples)
        {
            string path = TempFile();
            using (BinaryWriter writer = new BinaryWriter(File.Open(path, FileMode.Create)))
            {
                foreach (short sample in samples)
                {
                    // BinaryWriter stores each short as two little-endian bytes with no header.
                    writer.Write(sample);
                }
            }
            return path;
        }

        static short[] ReadTables(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            short[] samples = new short[bytes.Length / 2];
            // Copies the raw bytes into shorts in the machine's byte order.
            Buffer.BlockCopy(bytes, 0, samples, 0, bytes.Length);
            return samples;
        }

        static short[] Cycle(int length)
        {
            short[] samples = new short[length];
            for (int i = 0; i < length; i++)
            {
                // Gives values in -1000..1000 that jump by 37 and wrap, e.g. i=0 gives -1000, i=1
                // gives -963 and i=55 gives -966.
                samples[i] = (short)(i * 37 % 2001 - 1000);
            }
            return samples;
        }

        [Fact]
        public void TableSetFromFileSize()
        {
            short[] cycle = Cycle(3200);
            string outFile = TempFile();
            Assert.Contains("sourceLen: 3200", Run(WriteCycle(cycle), outFile));

            // The size is 12793 two-byte samples across all tables.
            Assert.Equal(25586, new FileInfo(outFile).Length);
            short[] tables = ReadTables(outFile);
            for (int i = 0; i < 3200; i++)
            {
                // 6400 upsampled: even samples fall on the input; 3200 follows it: the input itself.
                Assert.Equal(cycle[i], tables[2 * i]);
                // The second table starts right after the 6400 upsampled entries.
                Assert.Equal(cycle[i], tables[6400 + i]);
            }
            for (int i = 0; i < 1600; i++)
            {
                // 1600 decimated by 2: the sample before and the sample at 2i, wrapping at 0.
                Assert.Equal((short)((cycle[(2 * i + 3199) % 3200] + cycle[2 * i]) / 2), tables[9600 + i]);
            }
        }

        [Fact]
        public void ExplicitSourceLenReadsOnlyThatManySamples()
        {
            short[] cycle = Cycle(3300);
            string outFile = TempFile();
            // The file holds 3300 samples, but the third argument caps the read at 3200.
            Assert.Contains("sourceLen: 3200", Run(WriteCycle(cycle), outFile, "3200"));

            string exactFile = TempFile();
            Run(WriteCycle(cycle[..3200]), exactFile);
            // Identical bytes show that the trailing 100 samples had no effect.
            Assert.Equal(File.ReadAllBytes(exactFile), File.ReadAllBytes(outFile));
        }

        [Fact]
        public void FullScaleSquareHoldsItsSignWhenUpsampled()
        {
            short[] square = new short[64];
            for (int i = 0; i < 64; i++)
            {
                square[i] = (short)(i < 32 ? 32767 : -32767);
            }
            string outFile = TempFile();
            Run(WriteCycle(square), outFile);

            short[] tables = ReadTables(outFile);
            for (int i = 1; i < 100; i++)
            {
                // A value that overshot full scale and wrapped would show up here as a negative
                // number.
                Assert.Equal(32767, tables[i]);
            }
        }

        [Fact]
        public void WrongArgumentCountPrintsUsageAndWritesNothing()
        {
            string outFile = TempFile();
            // Four arguments is more than the two or three the usage line accepts.
            string output = Run(WriteCycle(Cycle(64)), outFile, "64", "extra");

            Assert.Contains("usage: wavtable <infile> <outfile> <optional sourcelen>", output);
            // Rejecting the arguments must happen before any output file is created.
            Assert.False(File.Exists(outFile));
        }
    }
}
