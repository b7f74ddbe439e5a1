// Stands in for zlib.NET, which no registry here serves: a stream that inflates or deflates what is
// written to it into another stream, as a zlib stream (RFC 1950). SharpZipLib's Inflater and
// Deflater do the work, the zlib header and trailer included.
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip.Compression;

namespace zlib
{
    public class ZOutputStream : Stream
    {
        private readonly Stream _output;
        private readonly Inflater _inflater;
        private readonly Deflater _deflater;
        private readonly byte[] _buffer = new byte[4096];

        /// <summary>
        /// Inflates the zlib stream written to it and writes the plain bytes to output.
        /// </summary>
        public ZOutputStream(Stream output)
        {
            _output = output;
            _inflater = new Inflater();
        }

        /// <summary>
        /// Deflates what is written to it into output, at the given level.
        /// </summary>
        public ZOutputStream(Stream output, int level)
        {
            _output = output;
            _deflater = new Deflater(level);
        }

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (_inflater != null)
            {
                _inflater.SetInput(buffer, offset, count);
                int length;
                while ((length = _inflater.Inflate(_buffer)) > 0)
                {
                    _output.Write(_buffer, 0, length);
                }
            }
            else
            {
                _deflater.SetInput(buffer, offset, count);
                while (!_deflater.IsNeedingInput)
                {
                    Deflate();
                }
            }
        }

        public override void Flush()
        {
            _output.Flush();
        }

        /// <summary>
        /// Ends a deflated stream: writes the rest of the data and the trailer.
        /// </summary>
        public void finish()
        {
            if (_deflater == null)
            {
                return;
            }

            _deflater.Finish();
            while (!_deflater.IsFinished)
            {
                Deflate();
            }
            _output.Flush();
        }

        private void Deflate()
        {
            var length = _deflater.Deflate(_buffer);
            _output.Write(_buffer, 0, length);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                finish();
            }
            base.Dispose(disposing);
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
