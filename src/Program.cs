/*
 * Relays messages between this process's standard streams and a child process's line-based
 * standard streams. Main starts the child named by the first argument with redirected input and
 * output, and Run waits on two long-running tasks. The input task reads a 4-byte length and that
 * many UTF-8 bytes from stdin, decodes them as a JSON string, and writes the result as one line to
 * the child. The output task turns each non-empty child line into a JSON string literal and writes
 * it to stdout with the same kind of 4-byte length prefix.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace MessagingProxy
{
    public class Program
    {
        private readonly Process process;

        static void Main(string[] args)
        {
            if (args.Length == 0)
                throw new ArgumentException("Process name required in first parameter");

            new Program(args[0]).Run();
        }

        public Program(string processName)
        {
            process = new Process()
            {
                StartInfo = new ProcessStartInfo(processName)
                {
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false
                }
            };
        }

        public void Run()
        {
            process.Start();

            // Run returns only after both tasks end: the input side when stdin runs out, the
            // output side when the child's output reaches end of stream.
            Task.WaitAll(new Task[]
            {
                Task.Factory.StartNew(() => InputThread(process.StandardInput), TaskCreationOptions.LongRunning),
                Task.Factory.StartNew(() => OutputThread(process.StandardOutput), TaskCreationOptions.LongRunning)
            });
            process.Dispose();
        }

        private void InputThread(StreamWriter processInput)
        {
            while (true)
            {
                var lenBuffer = new byte[4];
                Stream stdin = Console.OpenStandardInput();
                // A short read means stdin reached end of stream, which ends the loop and closes
                // the child's input.
                if (ReadFully(stdin, lenBuffer, lenBuffer.Length) < lenBuffer.Length)
                    break;
                // The length uses the machine's byte order, so on a little-endian machine the
                // bytes 05 00 00 00 announce 5 payload bytes. A zero or negative size reads no
                // payload, and the loop moves on to the next prefix.
                var size = BitConverter.ToInt32(lenBuffer, 0);
                if (size > 0)
                {
                    var inBuffer = ReadMessage(stdin, size);
                    if (inBuffer == null)
                        break;
                    var msg = Encoding.UTF8.GetString(inBuffer);
                    // Each payload must be a JSON string literal. For example, the bytes "hi"
                    // (with quotes) become hi, which reaches the child as one line. Any other
                    // payload is skipped.
                    try
                    {
                        msg = JsonConvert.DeserializeObject<string>(msg);
                    }
                    catch (JsonException)
                    {
                        continue;
                    }

                    processInput.Write(msg + "\n");
                    processInput.Flush();
                }
            }
            // Closing the child's input lets the child see end of input.
            processInput.Close();
        }

        private static int ReadFully(Stream stream, byte[] buffer, int count)
        {
            int total = 0;
            while (total < count)
            {
                // Stream.Read may return fewer bytes than asked, so the loop repeats until count
                // bytes arrive or the stream ends.
                int read = stream.Read(buffer, total, count - total);
                if (read <= 0)
                    break;
                total += read;
            }
            return total;
        }

        private static byte[] ReadMessage(Stream stream, int size)
        {
            // Grow the message only as data actually arrives, rather than
            // allocating the announced size up front.
            var chunk = new byte[Math.Min(size, 64 * 1024)];
            using (var message = new MemoryStream())
            {
                int remaining = size;
                while (remaining > 0)
                {
                    int read = stream.Read(chunk, 0, Math.Min(chunk.Length, remaining));
                    // End of stream partway through a message returns null, which stops the input
                    // loop.
                    if (read <= 0)
                        return null;
                    message.Write(chunk, 0, read);
                    remaining -= read;
                }
                return message.ToArray();
            }
        }

        private void OutputThread(StreamReader processOutput)
        {
            while (true)
            {
                var outStr = processOutput.ReadLine();
                if (outStr == null)
                    return;
                // Empty lines are dropped and never reach stdout.
                if (!String.IsNullOrEmpty(outStr))
                {
                    Stream stdout = Console.OpenStandardOutput();
                    outStr = JsonConvert.SerializeObject(outStr);

                    // The prefix counts the UTF-8 bytes of the serialized text, quotes included:
                    // the line hi becomes "hi" with a prefix of 4.
                    var lenBuffer = BitConverter.GetBytes(Encoding.UTF8.GetByteCount(outStr));
                    stdout.Write(lenBuffer, 0, lenBuffer.Length);

                    var outBuffer = Encoding.UTF8.GetBytes(outStr);
                    stdout.Write(outBuffer, 0, outBuffer.Length);
                }
            }
        }
    }
}
