/*
 * Copies the full content of a COM IStream into a MemoryStream once, during construction, and
 * exposes that copy as a seekable, writable Stream. Every read, write, seek and length call goes
 * to the in-memory copy. Changes made through this stream never reach the source IStream, and
 * later changes to the source are not seen.
 */
using System;
using System.IO;

namespace ValneMex
{
    public class ComStreamWrapper : Stream, IDisposable
    {
        /// <summary>
        /// Created by UpdateMemoryStream during construction; every member below expects it to be
        /// set.
        /// </summary>
        MemoryStream memoryStream;
        #region

        public ComStreamWrapper(System.Runtime.InteropServices.ComTypes.IStream source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }

            // After this call the stream's content no longer depends on the source.
            UpdateMemoryStream(source);
        }

        #endregion

        #region Properties

        #region Public Properties

        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return true; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        #endregion

        #endregion

        #region Methods

        #region Public Methods

        public override void Flush()
        {
            memoryStream.Flush();
        }

        public override long Length
        {
            get { return memoryStream.Length; }
        }

        public override long Position
        {
            get
            {
                return memoryStream.Position;
            }
            set
            {
                memoryStream.Position = value;
            }
        }
        #endregion

        #region OverRiden Public Methods

        public override int Read(byte[] buffer, int offset, int count)
        {
            return memoryStream.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return memoryStream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            memoryStream.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            memoryStream.Write(buffer, offset, count);
        }

        #endregion

        #region Private Helpers

        private void UpdateMemoryStream(System.Runtime.InteropServices.ComTypes.IStream source)
        {
            System.Runtime.InteropServices.ComTypes.STATSTG status;

            // Flag 1 (STATFLAG_NONAME) tells Stat to leave out the element name; only cbSize is
            // used.
            source.Stat(out status, 1);
            long size = status.cbSize;

            // Seek and Read each write a result count through a pointer. One CoTaskMem block is
            // reused for both calls, and its contents are never read back.
            IntPtr sizePtr = IntPtr.Zero;
            try
            {
                sizePtr = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(sizeof(long));
                // Origin 0 is STREAM_SEEK_SET, so the copy starts at byte 0 whatever the source's
                // current position was.
                source.Seek(0, 0, sizePtr);

                byte[] data = new byte[size];
                // Asks for all size bytes in a single call into the newly allocated buffer.
                source.Read(data, (int)size, sizePtr);

                memoryStream = new MemoryStream();
                memoryStream.Write(data, 0, data.Length);
                // Rewinds so that reading starts at the beginning of the copied content.
                memoryStream.Position = 0;
            }
            finally
            {
                // Runs even if Seek or Read throws; freeing a zero pointer is allowed, which
                // covers a failed allocation.
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(sizePtr);
            }

        }
        #endregion

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Explicit interface implementation that disposes the in-memory copy; the source IStream
        /// is not involved.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (memoryStream != null)
            {
                memoryStream.Dispose();
            }
            GC.SuppressFinalize(this);
        }

        #endregion

    } // class ComStreamWrapper
}
