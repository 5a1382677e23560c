/*
 * Tests the ShredIM3 program end to end. Each test builds synthetic IM3 files with writeIM3,
 * starts the built program through run with a chosen working directory and arguments, and then
 * checks its console output, exit code and the .imm and .raw files it leaves. assertExtracted
 * holds the expectation for a successful extraction, so writeIM3's layout and assertExtracted's
 * lines must change together. Argument errors exit with code 3, while extraction errors print an
 * exception and still exit with 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ShredIM3.Tests
{
    /// <summary>
    /// Runs the built program as a process, since abortApp ends the process it runs in. Each test
    /// writes its IM3 files into a temporary folder of its own.
    /// </summary>
    public class ShredIM3Tests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh folder here, and
        /// Dispose deletes it with all its contents.
        /// </summary>
        readonly string m_dir = Directory.CreateTempSubdirectory("ShredIM3.").FullName;

        public void Dispose()
        {
            Directory.Delete(m_dir, true);
        }

        /// <summary>
        /// Writes _cbHeader header bytes with no "Data" in them, "Data", the 24-byte prolog with
        /// sizes 3, 2, _sizeC, the pixels (_cbPixels of them, when given) and a few trailing bytes;
        /// returns the pixel bytes that the sizes call for.
        /// </summary>
        static byte[] writeIM3(string _path, int _cbHeader, int _sizeC = 2, int _cbPixels = -1)
        {
            // The size is two bytes per sample of a 3 by 2 image with _sizeC channels: the default
            // of 2 gives 24 bytes, and 100000 gives 1,200,000.
            byte[] _pixels = new byte[3 * 2 * _sizeC * 2];
            // Seeding with _cbHeader makes each header length always produce the same pixel bytes.
            new Random(_cbHeader).NextBytes(_pixels);

            using (BinaryWriter _bw = new BinaryWriter(File.Create(_path))) {
                // Header bytes cycle through 0 to 6, none of which is an ASCII letter, so the only
                // "Data" match is the one written next.
                _bw.Write(Enumerable.Range(0, _cbHeader).Select(i => (byte)(i % 7)).ToArray());
                _bw.Write(Encoding.ASCII.GetBytes("Data"));
                // The prolog is 4 + 8 filler bytes, then sizeX, sizeY and sizeC as 4-byte
                // integers, 24 bytes in all.
                _bw.Write(12345);
                _bw.Write(-1L);
                _bw.Write(3);
                _bw.Write(2);
                _bw.Write(_sizeC);
                if (_cbPixels < 0) {
                    _bw.Write(_pixels);
                    // The trailing bytes check that the .raw file stops after cbImage bytes and
                    // not at the end of the file.
                    _bw.Write(new byte[] { 9, 8, 7 });
                } else {
                    // A short pixel run, such as 5 of 24 bytes, triggers the truncated-copy error.
                    _bw.Write(_pixels, 0, _cbPixels);
                }
            }

            return _pixels;
        }

        static (string Output, int ExitCode) run(string _workDir, params string[] _args)
        {
            ProcessStartInfo _psi = new ProcessStartInfo("dotnet") {
                WorkingDirectory = _workDir,
                RedirectStandardOutput = true,
            };
            _psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ShredIM3.dll"));
            foreach (string _arg in _args) {
                _psi.ArgumentList.Add(_arg);
            }

            using (Process _p = Process.Start(_psi)) {
                // Standard output is read to the end before WaitForExit, so a full pipe cannot
                // stall the child while the test waits for it.
                string _output = _p.StandardOutput.ReadToEnd();
                _p.WaitForExit();
                return (_output, _p.ExitCode);
            }
        }

        static void assertExtracted(string _dir, string _name, long _fpData, byte[] _pixels)
        {
            // sizeC is recovered as the pixel byte count over 12 (3 × 2 samples × 2 bytes), so 24
            // pixel bytes expect sizeC 2.
            Assert.Equal(
                new[] { "fpData\t" + _fpData, "cbImage\t" + _pixels.Length, "sizeX\t3", "sizeY\t2", "sizeC\t" + _pixels.Length / 12 },
                File.ReadAllLines(Path.Combine(_dir, _name + ".imm")));
            Assert.Equal(_pixels, File.ReadAllBytes(Path.Combine(_dir, _name + ".raw")));
        }

        [Fact]
        public void ExtractsNextToInput()
        {
            byte[] _pixels = writeIM3(Path.Combine(m_dir, "x.im3"), 10);

            var (_output, _exitCode) = run(m_dir, Path.Combine(m_dir, "x.im3"));

            // Trimming drops the final newline, so the last element is "ShredIM3 ends" and not an
            // empty string.
            string[] _lines = _output.Trim().Split(Environment.NewLine);
            Assert.StartsWith("ShredIM3 v", _lines[0]);
            Assert.StartsWith("Copyright", _lines[1]);
            Assert.Contains("Created file: " + Path.Combine(m_dir, "x.raw"), _lines);
            Assert.Equal("ShredIM3 ends", _lines.Last());
            Assert.Equal(0, _exitCode);
            assertExtracted(m_dir, "x", 10, _pixels);
        }

        [Fact]
        public void ExtractsIntoOutDirAndOverwrites()
        {
            string _outDir = Directory.CreateDirectory(Path.Combine(m_dir, "out")).FullName;
            byte[] _pixels = writeIM3(Path.Combine(m_dir, "x.im3"), 10);
            // This placeholder is longer than the new .imm, so the comparison fails if overwriting
            // leaves its tail behind.
            File.WriteAllText(Path.Combine(_outDir, "x.imm"), new string('#', 500));

            var (_output, _) = run(m_dir, Path.Combine(m_dir, "x.im3"), "/o", _outDir);

            Assert.Contains("Overwriting file: " + Path.Combine(_outDir, "x.imm"), _output);
            assertExtracted(_outDir, "x", 10, _pixels);
            Assert.False(File.Exists(Path.Combine(m_dir, "x.imm")));
        }

        [Fact]
        public void ExtractsBareFileNameIntoWorkingDirectory()
        {
            byte[] _pixels = writeIM3(Path.Combine(m_dir, "sample.im3"), 10);

            // The bare name resolves against the process working directory, which is m_dir here.
            run(m_dir, "sample.im3");

            assertExtracted(m_dir, "sample", 10, _pixels);
        }

        /// <summary>
        /// At the file's start, and straddling the boundary of scanIM3forData's first read; the
        /// pixels outgrow writeRawImage's 1 MiB step.
        /// </summary>
        [Theory]
        [InlineData(0)]
        [InlineData(1024 * 1024 + 1024 * 16 - 2)]
        public void FindsDataAt(int _fpData)
        {
            // In the second case, "Data" occupies two bytes on each side of offset 1024 * 1024 +
            // 1024 * 16. Its 1,200,000 pixel bytes exceed 1,048,576.
            byte[] _pixels = writeIM3(Path.Combine(m_dir, "x.im3"), _fpData, _sizeC: 100000);

            run(m_dir, Path.Combine(m_dir, "x.im3"));

            assertExtracted(m_dir, "x", _fpData, _pixels);
        }

        [Theory]
        [InlineData("Syntax: ShredIM3 <IM3_file_specification>")]
        [InlineData("Invalid parameter: extra", "x.im3", "extra")]
        [InlineData("Missing value for parameter: -o", "x.im3", "/o")]
        [InlineData("Invalid parameter: value", "x.im3", "-q", "value")]
        public void RejectsArguments(string _expected, params string[] _args)
        {
            var (_output, _exitCode) = run(m_dir, _args);

            // Index 2 is checked because the two banner lines come first.
            Assert.StartsWith("Syntax: ShredIM3", _output.Split(Environment.NewLine)[2]);
            Assert.Contains(_expected, _output);
            Assert.Equal(3, _exitCode);
        }

        [Theory]
        [InlineData("Output directory does not exist", true, "/o", "missing")]
        [InlineData("Cannot find pattern in file", false)]
        [InlineData("Error extracting image data from x.im3: 5/24 bytes copied", true)]
        public void ReportsErrors(string _expected, bool _hasData, params string[] _options)
        {
            if (_hasData) {
                // The sizes call for 24 pixel bytes, but only 5 are written, which gives "5/24
                // bytes copied".
                writeIM3(Path.Combine(m_dir, "x.im3"), 10, _cbPixels: 5);
            } else {
                // Zero bytes never form "Data", so the search finds no match.
                File.WriteAllBytes(Path.Combine(m_dir, "x.im3"), new byte[100]);
            }

            var (_output, _exitCode) = run(m_dir, new[] { "x.im3" }.Concat(_options).ToArray());

            Assert.Contains("Exception: " + _expected, _output);
            Assert.Contains(" Stack trace:", _output);
            Assert.EndsWith("ShredIM3 ends" + Environment.NewLine, _output);
            // Extraction errors are printed with their stack trace, and the process still prints
            // its closing line and exits with 0.
            Assert.Equal(0, _exitCode);
        }
    }
}
