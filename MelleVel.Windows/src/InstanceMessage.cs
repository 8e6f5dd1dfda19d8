/*
 * Serialises a list of launch arguments into a small length-prefixed frame and parses it back
 * under the same limits. A frame is four magic bytes, a little-endian 16-bit body length, then a
 * body holding a 16-bit argument count followed by, for each argument, a 16-bit byte length and
 * its strict UTF-8 bytes. Reading is split so a stream reader can call TryReadHeader on the first
 * six bytes, read exactly the announced body, then call TryDecodeBody; TryDecode runs the same two
 * steps over one complete buffer. Encode and the decoders apply the same count, size and
 * control-character rules.
 */
using System;
using System.Collections.Generic;

namespace MelleVel.Windows
{
    // The arguments of a later launch, sent to the primary over the
    // single-instance pipe. Pure wire helpers — no I/O, so every rejection
    // path is unit-testable without a live pipe.
    public static class InstanceMessage
    {
        /// <summary>
        /// Caps header plus body; at 4096 the body length always fits the two-byte length field in
        /// the header.
        /// </summary>
        public const int MaxMessageBytes = 4096;
        /// <summary>
        /// Four magic bytes followed by the two-byte body length.
        /// </summary>
        public const int HeaderBytes = 6;
        public const int MaxArguments = 16;
        static readonly byte[] Magic = { (byte)'C', (byte)'S', (byte)'A', (byte)'1' };

        // Strict UTF-8: an overlong or unpaired-surrogate argument must fail
        // loudly here rather than decode to something the primary never sent.
        static readonly System.Text.UTF8Encoding StrictUtf8 =
            new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

        /// <summary>
        /// Example: a single argument "ab" gives the body 01 00 02 00 61 62, six bytes, so the
        /// message is the magic, then 06 00, then that body, twelve bytes in all.
        /// </summary>
        public static byte[] Encode(IReadOnlyList<string> args)
        {
            if (args == null) throw new ArgumentNullException("args");
            if (args.Count > MaxArguments)
                throw new ArgumentException("At most " + MaxArguments + " arguments can be forwarded.", "args");

            // The body is built first because the header needs its final length.
            var body = new List<byte>(256);
            AppendUInt16(body, args.Count);
            foreach (string arg in args)
            {
                if (arg == null) throw new ArgumentException("Arguments must not be null.", "args");
                // Control characters only: they carry no legitimate meaning on a
                // command line and include the separators and terminators of
                // every serialisation that might consume this argument next.
                if (!IsClean(arg)) throw new ArgumentException("Arguments must not contain control characters.", "args");
                byte[] encoded;
                // With throwOnInvalidBytes set, an unpaired surrogate throws here instead of being
                // silently replaced.
                try { encoded = StrictUtf8.GetBytes(arg); }
                catch (System.Text.EncoderFallbackException ex)
                {
                    throw new ArgumentException("Argument is not valid UTF-16 text.", "args", ex);
                }
                // Lengths are UTF-8 byte counts, not character counts: "é" encodes to two bytes.
                if (encoded.Length > 0xFFFF)
                    throw new ArgumentException("Argument is too long.", "args");
                AppendUInt16(body, encoded.Length);
                body.AddRange(encoded);
            }
            // checked turns an int overflow into OverflowException instead of a wrapped small
            // total.
            if (checked(HeaderBytes + body.Count) > MaxMessageBytes)
                throw new ArgumentException("Arguments exceed " + MaxMessageBytes + " bytes.", "args");

            var message = new byte[HeaderBytes + body.Count];
            Buffer.BlockCopy(Magic, 0, message, 0, Magic.Length);
            message[4] = (byte)body.Count;
            message[5] = (byte)(body.Count >> 8);
            body.CopyTo(message, HeaderBytes);
            return message;
        }

        // True when the six-byte prefix is a plausible header, with the length
        // of the body that follows it. The length is bounded before anything
        // allocates, so a hostile client cannot request an arbitrary buffer.
        public static bool TryReadHeader(byte[] header, out int bodyLength, out string error)
        {
            bodyLength = 0;
            if (header == null || header.Length != HeaderBytes) { error = "header must be " + HeaderBytes + " bytes"; return false; }
            for (int i = 0; i < Magic.Length; i++)
            {
                if (header[i] != Magic[i]) { error = "bad magic"; return false; }
            }
            // Little-endian: bytes 06 00 give 6, bytes 00 01 give 256.
            bodyLength = header[4] | (header[5] << 8);
            // Two is the smallest body, an empty list encoded as count 00 00; the upper bound
            // leaves at most 4090 bytes for the body.
            if (bodyLength < 2 || HeaderBytes + bodyLength > MaxMessageBytes)
            { error = "body length out of range"; return false; }
            error = "";
            return true;
        }

        public static bool TryDecodeBody(byte[] body, out string[] args, out string error)
        {
            args = new string[0];
            // Bounds are checked again because TryDecodeBody can be called on its own.
            if (body == null || body.Length < 2 || HeaderBytes + body.Length > MaxMessageBytes)
            { error = "body length out of range"; return false; }
            int count = body[0] | (body[1] << 8);
            // The count is bounded before the result array is allocated.
            if (count > MaxArguments) { error = "too many arguments"; return false; }
            var result = new string[count];
            int offset = 2;
            for (int i = 0; i < count; i++)
            {
                // Comparing against the remaining bytes, rather than adding to offset, keeps the
                // check free of overflow.
                if (body.Length - offset < 2) { error = "truncated argument length"; return false; }
                int length = body[offset] | (body[offset + 1] << 8);
                offset += 2;
                if (length > body.Length - offset) { error = "argument runs past the end of the message"; return false; }
                string text;
                try { text = StrictUtf8.GetString(body, offset, length); }
                catch (System.Text.DecoderFallbackException) { error = "argument is not valid UTF-8"; return false; }
                // Decoded text is held to the same rule Encode applies, since the bytes may come
                // from any client.
                if (!IsClean(text)) { error = "argument contains a control character"; return false; }
                result[i] = text;
                offset += length;
            }
            // Every byte must belong to an argument; extra data after the last one fails the whole
            // message.
            if (offset != body.Length) { error = "trailing bytes after the last argument"; return false; }
            args = result;
            error = "";
            return true;
        }

        public static bool TryDecode(byte[] message, out string[] args, out string error)
        {
            args = new string[0];
            if (message == null || message.Length < HeaderBytes) { error = "message is too short"; return false; }
            var header = new byte[HeaderBytes];
            Buffer.BlockCopy(message, 0, header, 0, HeaderBytes);
            int bodyLength;
            if (!TryReadHeader(header, out bodyLength, out error)) return false;
            if (message.Length != HeaderBytes + bodyLength)
            { error = "message length does not match its header"; return false; }
            var body = new byte[bodyLength];
            Buffer.BlockCopy(message, HeaderBytes, body, 0, bodyLength);
            return TryDecodeBody(body, out args, out error);
        }

        static bool IsClean(string text)
        {
            foreach (char c in text)
            {
                // Rejects C0 controls, DEL and the C1 range; it tests UTF-16 code units, so
                // surrogate halves pass here and are left to the strict encoder.
                if (c < 0x20 || c == 0x7F || (c >= 0x80 && c <= 0x9F)) return false;
            }
            return true;
        }

        static void AppendUInt16(List<byte> buffer, int value)
        {
            buffer.Add((byte)value);
            buffer.Add((byte)(value >> 8));
        }
    }
}
