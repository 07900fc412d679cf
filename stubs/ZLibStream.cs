// Stand-in for System.IO.Compression.ZLibStream (.NET 6+), which net48 lacks.
// Decompression only: skips the 2-byte zlib header and hands the deflate body to DeflateStream.
namespace System.IO.Compression
{
    internal sealed class ZLibStream : Stream
    {
        private readonly DeflateStream _deflate;

        public ZLibStream(Stream stream, CompressionMode mode)
        {
            if (mode != CompressionMode.Decompress)
                throw new NotSupportedException("ZLibStream stand-in only decompresses.");
            // This stub reads and checks the two header bytes in the constructor, so a bad header
            // throws here; the .NET class reads nothing until the first Read.
            var header = new byte[2];
            if (stream.Read(header, 0, 2) != 2 || (header[0] & 0x0F) != 8 || ((header[0] << 8) | header[1]) % 31 != 0)
                throw new InvalidDataException("Not a zlib stream.");
            _deflate = new DeflateStream(stream, CompressionMode.Decompress);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => _deflate.Read(buffer, offset, count);
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing) _deflate.Dispose();
            base.Dispose(disposing);
        }
    }
}
