using Newtonsoft.Json;
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace QuaroMex.Adapters.AgentIpc
{
    /// <summary>
    /// Framing of the agent pipe: each message is a 4-byte little-endian length followed by that
    /// many bytes of UTF-8 JSON. Client and agent use the same two methods.
    /// </summary>
    public static class AgentPipeProtocol
    {
        public const int MaxMessageBytes = 1024 * 1024;

        public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken cancellation)
        {
            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
            if (body.Length > MaxMessageBytes)
                throw new InvalidDataException("Agent message is too large.");
            byte[] frame = new byte[4 + body.Length];
            BitConverter.GetBytes(body.Length).CopyTo(frame, 0);
            body.CopyTo(frame, 4);
            await stream.WriteAsync(frame, 0, frame.Length, cancellation).ConfigureAwait(false);
            await stream.FlushAsync(cancellation).ConfigureAwait(false);
        }

        public static async Task<T> ReadAsync<T>(Stream stream, CancellationToken cancellation)
        {
            byte[] header = await ReadExactlyAsync(stream, 4, cancellation).ConfigureAwait(false);
            int length = BitConverter.ToInt32(header, 0);
            if (length <= 0 || length > MaxMessageBytes)
                throw new InvalidDataException($"Agent message length {length} is out of range.");
            byte[] body = await ReadExactlyAsync(stream, length, cancellation).ConfigureAwait(false);
            T message = JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(body));
            if (message == null)
                throw new InvalidDataException("Agent message is empty.");
            return message;
        }

        private static async Task<byte[]> ReadExactlyAsync(Stream stream, int count, CancellationToken cancellation)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = await stream.ReadAsync(buffer, read, count - read, cancellation).ConfigureAwait(false);
                if (n == 0)
                    throw new EndOfStreamException("The agent pipe closed mid-message.");
                read += n;
            }
            return buffer;
        }
    }
}
