/*
 * Wraps a binding's message encoding so that an empty request body becomes a bodyless message.
 * Wrap rebuilds the binding's elements with the encoding element replaced by this wrapper. The
 * wrapper's CreateMessageEncoderFactory hands out a Factory, and that Factory yields an Encoder.
 * The Encoder passes content types, versions and writing straight to the inner encoder. It only
 * checks the body length before either read path hands the body on.
 */
using System;
using System.IO;
using System.ServiceModel.Channels;

namespace Melretro.CoreServices.Common.Diagnostics.Web
{
    /// <summary>
    /// The message encoding of a binding, except that a request with an empty body is read as a
    /// message without a body. Mono's web encoder throws for an empty JSON body on the thread
    /// that receives the requests, which ends the whole process: a PUT without a body (as
    /// RestClient sends for RenameTag or UpdateUser, whose values travel in the query) was enough.
    /// </summary>
    public class EmptyBodyEncodingBindingElement : MessageEncodingBindingElement
    {
        private readonly MessageEncodingBindingElement inner;

        public EmptyBodyEncodingBindingElement(MessageEncodingBindingElement inner)
        {
            this.inner = inner;
        }

        /// <summary>The binding with its message encoding wrapped.</summary>
        public static Binding Wrap(Binding binding)
        {
            // CreateBindingElements returns a new collection, so the passed binding itself is left
            // as it was.
            BindingElementCollection elements = binding.CreateBindingElements();
            MessageEncodingBindingElement encoding = elements.Find<MessageEncodingBindingElement>();
            // The element is replaced at the same index, so its position relative to the transport
            // and other elements is kept.
            elements[elements.IndexOf(encoding)] = new EmptyBodyEncodingBindingElement(encoding);
            return new CustomBinding(elements);
        }

        public override MessageVersion MessageVersion
        {
            get { return inner.MessageVersion; }
            set { inner.MessageVersion = value; }
        }

        public override BindingElement Clone()
        {
            // Cloning wraps a clone of the inner element, so copies of the binding keep the
            // empty-body handling.
            return new EmptyBodyEncodingBindingElement((MessageEncodingBindingElement)inner.Clone());
        }

        public override T GetProperty<T>(BindingContext context)
        {
            return inner.GetProperty<T>(context);
        }

        public override MessageEncoderFactory CreateMessageEncoderFactory()
        {
            return new Factory(inner.CreateMessageEncoderFactory());
        }

        private sealed class Factory : MessageEncoderFactory
        {
            private readonly MessageEncoderFactory inner;

            public Factory(MessageEncoderFactory inner)
            {
                this.inner = inner;
            }

            /// <summary>
            /// A new wrapper is created around the inner factory's encoder each time this property
            /// is read.
            /// </summary>
            public override MessageEncoder Encoder => new Encoder(inner.Encoder);

            public override MessageVersion MessageVersion => inner.MessageVersion;
        }

        private sealed class Encoder : MessageEncoder
        {
            private readonly MessageEncoder inner;

            public Encoder(MessageEncoder inner)
            {
                this.inner = inner;
            }

            public override string ContentType => inner.ContentType;

            public override string MediaType => inner.MediaType;

            public override MessageVersion MessageVersion => inner.MessageVersion;

            public override bool IsContentTypeSupported(string contentType) => inner.IsContentTypeSupported(contentType);

            public override Message ReadMessage(ArraySegment<byte> buffer, BufferManager bufferManager, string contentType)
            {
                // Buffered path: a zero-length segment yields a message of the encoder's version
                // with a null action. Any other buffer goes to the inner encoder unchanged.
                return buffer.Count == 0 ? Message.CreateMessage(MessageVersion, (string)null) : inner.ReadMessage(buffer, bufferManager, contentType);
            }

            public override Message ReadMessage(Stream stream, int maxSizeOfHeaders, string contentType)
            {
                // Streamed path: the whole body is copied into memory first so that its length can
                // be known before the inner encoder sees it.
                var body = new MemoryStream();
                stream.CopyTo(body);
                // Rewinds after the copy so that the inner encoder reads from the first byte; a
                // PUT with Content-Length 0 gives length 0 and never reaches it.
                body.Position = 0;
                return body.Length == 0 ? Message.CreateMessage(MessageVersion, (string)null) : inner.ReadMessage(body, maxSizeOfHeaders, contentType);
            }

            public override ArraySegment<byte> WriteMessage(Message message, int maxMessageSize, BufferManager bufferManager, int messageOffset)
            {
                // Replies are written by the inner encoder without any change.
                return inner.WriteMessage(message, maxMessageSize, bufferManager, messageOffset);
            }

            public override void WriteMessage(Message message, Stream stream)
            {
                inner.WriteMessage(message, stream);
            }
        }
    }
}
