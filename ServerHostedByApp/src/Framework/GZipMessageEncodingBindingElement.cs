/*
 * Wraps another message encoding: a write passes the inner encoder's output through a GZip stream,
 * and a read inflates first and hands the plain bytes to the inner encoder. The binding element
 * hands out a factory that holds one GZipMessageEncoder over the inner factory's encoder, and it
 * adds itself to the binding parameters so the transport below takes it as the encoding. Both
 * buffered overloads work through MemoryStreams. Every read gives the inner encoder its own
 * content type rather than the gzip type on the wire.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.ServiceModel.Channels;

namespace COM.Dynamsoft.SCM.Framework
{
    /// <summary>
    /// A message encoding that GZip-compresses what the inner encoding (binary or text) writes and
    /// decompresses what it reads, on the server's channel listeners and on a client's channel
    /// factories alike.
    /// </summary>
    public class GZipMessageEncodingBindingElement : MessageEncodingBindingElement
    {
        private MessageEncodingBindingElement m_objInnerBindingElement;

        public GZipMessageEncodingBindingElement(MessageEncodingBindingElement objInnerBindingElement)
        {
            m_objInnerBindingElement = objInnerBindingElement;
        }

        public override MessageVersion MessageVersion
        {
            get { return m_objInnerBindingElement.MessageVersion; }
            // The setter writes through to the inner element, so the version lives in one place
            // and the encoders report that same value.
            set { m_objInnerBindingElement.MessageVersion = value; }
        }

        public override MessageEncoderFactory CreateMessageEncoderFactory()
        {
            return new GZipMessageEncoderFactory(m_objInnerBindingElement.CreateMessageEncoderFactory());
        }

        public override BindingElement Clone()
        {
            // Clones the inner element too, so setting a copy's MessageVersion cannot change the
            // original.
            return new GZipMessageEncodingBindingElement((MessageEncodingBindingElement)m_objInnerBindingElement.Clone());
        }

        public override T GetProperty<T>(BindingContext context)
        {
            // The inner element answers first; the base class answers only when the inner one
            // returns null.
            return m_objInnerBindingElement.GetProperty<T>(context) ?? base.GetProperty<T>(context);
        }

        public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context)
        {
            // Adding this element to the binding parameters lets the transport below find it as
            // its encoding; this element builds no channel of its own.
            context.BindingParameters.Add(this);
            return context.BuildInnerChannelFactory<TChannel>();
        }

        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            context.BindingParameters.Add(this);
            return context.BuildInnerChannelListener<TChannel>();
        }

        public override bool CanBuildChannelListener<TChannel>(BindingContext context)
        {
            context.BindingParameters.Add(this);
            return context.CanBuildInnerChannelListener<TChannel>();
        }

        private class GZipMessageEncoderFactory : MessageEncoderFactory
        {
            private MessageEncoder m_objEncoder;

            public GZipMessageEncoderFactory(MessageEncoderFactory objInnerFactory)
            {
                // One encoder is made per factory and handed out on every Encoder call.
                m_objEncoder = new GZipMessageEncoder(objInnerFactory.Encoder);
            }

            public override MessageEncoder Encoder
            {
                get { return m_objEncoder; }
            }

            public override MessageVersion MessageVersion
            {
                get { return m_objEncoder.MessageVersion; }
            }
        }

        private class GZipMessageEncoder : MessageEncoder
        {
            private const string m_strContentType = "application/x-gzip";
            private MessageEncoder m_objInnerEncoder;

            public GZipMessageEncoder(MessageEncoder objInnerEncoder)
            {
                m_objInnerEncoder = objInnerEncoder;
            }

            public override string ContentType
            {
                // Outgoing messages carry the gzip type, not the inner encoder's type.
                get { return m_strContentType; }
            }

            public override string MediaType
            {
                get { return m_strContentType; }
            }

            public override MessageVersion MessageVersion
            {
                get { return m_objInnerEncoder.MessageVersion; }
            }

            public override Message ReadMessage(ArraySegment<byte> buffer, BufferManager bufferManager, string contentType)
            {
                MemoryStream objDecompressed = new MemoryStream();
                // The segment's Offset and Count bound the compressed bytes, because the array may
                // be larger.
                using (GZipStream objGZip = new GZipStream(new MemoryStream(buffer.Array, buffer.Offset, buffer.Count), CompressionMode.Decompress))
                {
                    objGZip.CopyTo(objDecompressed);
                }
                // The buffer goes back to the manager only after the GZipStream is disposed and
                // every compressed byte has been copied out; the inner encoder never sees this
                // buffer.
                bufferManager.ReturnBuffer(buffer.Array);
                //// Through the stream: Mono's binary encoder reads no buffered message.
                objDecompressed.Position = 0;
                // The inner encoder gets its own content type, because the one passed in is the
                // gzip type. int.MaxValue puts no bound on header size.
                return m_objInnerEncoder.ReadMessage(objDecompressed, int.MaxValue, m_objInnerEncoder.ContentType);
            }

            public override Message ReadMessage(Stream stream, int maxSizeOfHeaders, string contentType)
            {
                // The stream is inflated as the inner encoder reads it, with no intermediate copy.
                return m_objInnerEncoder.ReadMessage(new GZipStream(stream, CompressionMode.Decompress), maxSizeOfHeaders, m_objInnerEncoder.ContentType);
            }

            public override ArraySegment<byte> WriteMessage(Message message, int maxMessageSize, BufferManager bufferManager, int messageOffset)
            {
                //// Through the stream: Mono's binary encoder writes no buffered message.
                MemoryStream objCompressed = new MemoryStream();
                WriteMessage(message, objCompressed);
                int iLength = (int)objCompressed.Length;
                // The buffer manager may return a larger array, and the first messageOffset bytes
                // are left for the transport. With offset 16 and 300 compressed bytes, the data
                // sits at indexes 16 to 315.
                byte[] byBuffer = bufferManager.TakeBuffer(messageOffset + iLength);
                // GetBuffer exposes the stream's internal array, which can be longer than Length,
                // so exactly iLength bytes are copied.
                Array.Copy(objCompressed.GetBuffer(), 0, byBuffer, messageOffset, iLength);
                return new ArraySegment<byte>(byBuffer, messageOffset, iLength);
            }

            public override void WriteMessage(Message message, Stream stream)
            {
                // leaveOpen keeps the caller's stream usable after disposal writes the gzip
                // trailer. The using block must end before Flush and before the buffered overload
                // reads Length, or the trailer would be missing.
                using (GZipStream objGZip = new GZipStream(stream, CompressionMode.Compress, true))
                {
                    m_objInnerEncoder.WriteMessage(message, objGZip);
                }
                stream.Flush();
            }
        }
    }
}
