/*
 * Extracts raw image bytes from an IM3 file. Launch opens the input and two outputs, then scans
 * the input for the bytes of the "Data" field. It writes three dimensions read after that field to
 * a tab-separated .imm manifest, then copies the computed number of image bytes to a .raw file. An
 * FD_Data value carries the match offset and the sizes between these steps, while the shared
 * stream fields are opened by openFiles and released by closeFiles.
 */
using Common;
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace ShredIM3
{
    using U = AppGlobalCommon;

    class AppMain : IDisposable
    {
        public string IM3FileSpec;
        public string ManifestFileSpec;
        public string RawImageFileSpec;
        public string OutDir;

        FileStream m_fsIM3;
        FileStream m_fsManifest;
        FileStream m_fsRawImage;
        BinaryReader m_brIM3;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool _disposing)
        {
            if (_disposing) {
                closeFiles();
            }
        }
            
        /// <summary>
        /// Outputs take the input's base name inside OutDir, which defaults to the input's own
        /// directory: input a.im3 in directory D gives D\a.imm and D\a.raw.
        /// </summary>
        void openFiles()
        {
            m_fsIM3 = File.OpenRead(IM3FileSpec);
            m_brIM3 = new BinaryReader(m_fsIM3);
            U.CDPrint("Opened file: {0}", IM3FileSpec);

            if (String.IsNullOrWhiteSpace(OutDir)) {
                OutDir = Path.GetDirectoryName(Path.GetFullPath(IM3FileSpec));
            }

            if (!Directory.Exists(OutDir)) {
                throw new ApplicationException("Output directory does not exist: " + OutDir);
            }

            ManifestFileSpec = Path.Combine(OutDir, Path.GetFileNameWithoutExtension(IM3FileSpec) + ".imm");
            bool _bManifestExisted = File.Exists(ManifestFileSpec);
            m_fsManifest = File.OpenWrite(ManifestFileSpec);
            // OpenWrite does not truncate, so SetLength(0) clears any longer earlier content.
            m_fsManifest.SetLength(0);
            U.CDPrint(
                "{0} file: {1}",
                _bManifestExisted ? "Overwriting" : "Created",
                ManifestFileSpec);

            RawImageFileSpec = Path.Combine(OutDir, Path.GetFileNameWithoutExtension(IM3FileSpec) + ".raw");
            bool _bRawImageExisted = File.Exists(RawImageFileSpec);
            m_fsRawImage = File.OpenWrite(RawImageFileSpec);
            m_fsRawImage.SetLength(0);
            U.CDPrint(
                "{0} file: {1}",
                _bRawImageExisted ? "Overwriting" : "Created",
                RawImageFileSpec);
        }

        void closeFiles()
        {
            // Disposing the BinaryReader also closes m_fsIM3 beneath it, so that field is only
            // cleared. The null checks let this run twice, from Launch and again from Dispose.
            if (m_brIM3 != null) {
                m_brIM3.Dispose();
                m_brIM3 = null;
                m_fsIM3 = null;
            }

            if (m_fsManifest != null) {
                m_fsManifest.Dispose();
                m_fsManifest = null;
            }

            if (m_fsRawImage != null) {
                m_fsRawImage.Dispose();
                m_fsRawImage = null;
            }
        }

        /// <summary>
        /// Boyer–Moore–Horspool search returning the index of the first match of pattern in buf. It
        /// returns -1 if there is no match, if either array is empty, or if the pattern is longer
        /// than the buffer. After a mismatch, the window moves by the shift stored for the buffer
        /// byte under the pattern's last position; a byte absent from the pattern moves it a full
        /// pattern length.
        /// </summary>
        static long findBytePattern(byte[] buf, byte[] pattern)
        {
            if (null == buf) {
                throw new ArgumentNullException("buf");
            }
            if (null == pattern) {
                throw new ArgumentNullException("pattern");
            }

            long bufLen = buf.LongLength;
            long ptLen = pattern.LongLength;

            if (bufLen == 0 || ptLen == 0 || ptLen > bufLen) {
                return -1;
            }

            long[] bad = new long[256];

            for (long c = 0; c < 256; c++) {
                bad[c] = ptLen;
            }

            long lastPatternIndex = ptLen - 1;

            // The last pattern byte is left out, so a repeated byte keeps its rightmost earlier
            // position. For "Data" this gives 'D'=3, 'a'=2 (first a), 't'=1.
            for (long i = 0; i < lastPatternIndex; i++) {
                bad[pattern[i]] = lastPatternIndex - i;
            }

            long bufIndex;
            for (bufIndex = 0;  bufIndex <= bufLen - ptLen;  ) {
                // Compares from the last pattern byte backwards; reaching index 0 with every byte
                // equal is a full match.
                for (long si = lastPatternIndex;  buf[bufIndex + si] == pattern[si];  si--) {
                    if (si == 0) {
                        return bufIndex;
                    }
                }

                bufIndex += bad[buf[bufIndex + lastPatternIndex]];
            }

            return -1;
        }

        /// <summary>
        /// Searches in 1 MiB windows with a 16 KiB overlap, so a match spanning a window edge is
        /// still seen. Each pass copies the last 16 KiB to the front and reads the next 1 MiB
        /// behind it. iin_base tracks the file offset of inBuf[0]: after the first shift it is
        /// 1,048,576, where the copied bytes began.
        /// </summary>
        FD_Data scanIM3forData()
        {
            const int cbBuf = 1024 * 1024;
            const int cbBufTail = 0x4000;

            byte[] inBuf = new byte[cbBuf + cbBufTail];
            long iin_base = 0;

            int cbInBuf = m_brIM3.Read(inBuf, 0, inBuf.Length);

            for (int i = cbInBuf; i < inBuf.Length; i++) {
                inBuf[i] = 0;
            }

            FD_Data fdd = new FD_Data("Data");

            while (cbInBuf > 0) {
                long iFound = findBytePattern(inBuf, fdd.fieldName);
                // The match index is relative to inBuf, so iin_base turns it into a file offset.
                // With no match, fpData keeps the value FD_Data gave it, and Launch treats a
                // negative one as not found.
                if (iFound >= 0) {
                    fdd.fpData = iFound + iin_base;
                    break;
                }

                Buffer.BlockCopy(inBuf, cbBuf, inBuf, 0, cbBufTail);
                iin_base += cbBuf;
                cbInBuf = m_brIM3.Read(inBuf, cbBufTail, cbBuf);
                // Zeroing past the end of a short read keeps bytes left from the previous pass
                // from being matched.
                for (int i = cbBufTail + cbInBuf;  i < inBuf.Length;  i++) {
                    inBuf[i] = 0;
                }
            }

            return fdd;
        }

        int writeManifestLine(StreamWriter _sw, string _k, object _v)
        {
            string _sLine = string.Format("{0}\t{1}", _k, _v);
            _sw.WriteLine(_sLine);
            // Returns the line's character count plus the newline length; the caller sums these
            // for its report.
            return _sLine.Length + Environment.NewLine.Length;
        }

        /// <summary>
        /// After the field name, a 4-byte value and then 8 more bytes are skipped before sizeX,
        /// sizeY and sizeC are read as Int32, so sizeX sits at fpData + 4 + 4 + 8 + 4 = fpData + 20
        /// when the field name is four bytes. cbImage counts two bytes per sample: 1000 x 800 x 3
        /// gives 4,800,000.
        /// </summary>
        FD_Data writeManifest(FD_Data _fdd)
        {
            // Position m_fsIM3 to start of Data field. 

            m_fsIM3.Seek(_fdd.fpData + _fdd.fieldName.Length, SeekOrigin.Begin);

            // Read first int32 of Data: varies, so skip.

            m_brIM3.ReadInt32();

            // Seek forward 8 bytes.

            m_fsIM3.Seek(8L, SeekOrigin.Current);

            // Read and also emit sizeX, sizeY, sizeC.

            _fdd.sizeX = m_brIM3.ReadInt32();
            _fdd.sizeY = m_brIM3.ReadInt32();
            _fdd.sizeC = m_brIM3.ReadInt32();

            // Compute and emit cbImage = sizeX * sizeY * sizeC * sizeof(Int16).

            _fdd.cbImage = _fdd.sizeX * _fdd.sizeY * _fdd.sizeC * sizeof(Int16);

            // Write the manifest.

            m_fsManifest.Seek(0, SeekOrigin.Begin);

            // Disposing the StreamWriter flushes the lines and also closes m_fsManifest, which
            // closeFiles then disposes again.
            using (StreamWriter _sw = new StreamWriter(m_fsManifest)) {
                int cbManifest = writeManifestLine(_sw, "fpData", _fdd.fpData);
                cbManifest += writeManifestLine(_sw, "cbImage", _fdd.cbImage);
                cbManifest += writeManifestLine(_sw, "sizeX", _fdd.sizeX);
                cbManifest += writeManifestLine(_sw, "sizeY", _fdd.sizeY);
                cbManifest += writeManifestLine(_sw, "sizeC", _fdd.sizeC);

                U.CDPrint("{0} bytes written to {1}", cbManifest, ManifestFileSpec);
            }

            return _fdd;
        }

        void writeRawImage(FD_Data _fdd)
        {
            const int cbBuf = 1024 * 1024;

            // Position m_fsIM3 to start of zero-origin raw image data, just skipping the 24-byte image prolog.

            m_fsIM3.Seek(_fdd.fpData + _fdd.fieldName.Length, SeekOrigin.Begin);
            // The 24 bytes are the 4 + 8 + 12 that writeManifest skipped or read, so copying
            // starts right after sizeC.
            m_fsIM3.Seek(24, SeekOrigin.Current);

            U.CDPrint("Extracting {0} bytes from {1}", _fdd.cbImage, IM3FileSpec);

            int cbCount = _fdd.cbImage;
            int cbCopied = 0;

            // The encoding plays no part in byte-array writes; disposing this writer closes
            // m_fsRawImage.
            using (BinaryWriter _bw = new BinaryWriter(m_fsRawImage, new UTF8Encoding(false))) {
                byte[] xchBuf = new byte[cbBuf];

                while (cbCount > 0) {
                    int cbStep = Math.Min(cbCount, xchBuf.Length);

                    // NOTE SIDE-EFFECTS in following statement: stepping m_brIM3 and cbStep:

                    cbStep = m_brIM3.Read(xchBuf, 0, cbStep);
                    // Read returns 0 at end of file, which stops the loop early; the count check
                    // below then reports the shortfall.
                    if (cbStep == 0) {
                        break;
                    }
                    _bw.Write(xchBuf, 0, cbStep);

                    cbCopied += cbStep;
                    cbCount -= cbStep;
                }
            }

            if (cbCopied != _fdd.cbImage) {
                throw new ApplicationException(
                    String.Format("Error extracting image data from {0}: {1}/{2} bytes copied",
                        IM3FileSpec, cbCopied, _fdd.cbImage));
            }

            U.CDPrint("{0} bytes written to {1}", cbCopied, RawImageFileSpec);
        }

        /// <summary>
        /// The steps depend on this order, since each uses the streams, paths or FD_Data values set
        /// by the one before; if one throws, the files stay open until Dispose closes them.
        /// </summary>
        public void Launch()
        {
            openFiles();

            FD_Data fdd = scanIM3forData();
            if (fdd.fpData < 0) {
                throw new ApplicationException("Cannot find pattern in file: " + IM3FileSpec);
            }

            fdd = writeManifest(fdd);

            writeRawImage(fdd);

            closeFiles();
        }

        const int m_cbBuf = 1024 * 1024;
        const int m_cbBufTail = 0x4000;
    }
}
