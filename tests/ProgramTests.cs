/*
 * Runs the built proxy under mono as a child process and drives it over its standard streams, with
 * each message written as a 4-byte length and then UTF-8 JSON, and replies read back in the same
 * framing. Start redirects all three streams, Send and Receive handle the framing, and Stop runs
 * in each finally block so that a failed assertion doesn't leave the proxy running.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace MessagingProxy.Tests
{
    // Each test runs the built MessagingProxy.exe under mono, as a caller does.
    public class ProgramTests
    {
        private static Process Start(string arguments)
        {
            // UseShellExecute must be false for redirection, and the exe path is quoted so that a
            // directory with spaces stays one argument.
            return Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MessagingProxy.exe") + "\" " + arguments)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            });
        }

        private static void Stop(Process process)
        {
            if (!process.HasExited)
                process.Kill();
            process.Dispose();
        }

        private static void Send(Stream stream, byte[] payload)
        {
            // The prefix is in BitConverter's machine byte order, so on little-endian hardware a
            // 5-byte payload is preceded by 05 00 00 00.
            stream.Write(BitConverter.GetBytes(payload.Length), 0, 4);
            stream.Write(payload, 0, payload.Length);
            stream.Flush();
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            // Read may return fewer bytes than asked for, so this loops until count is reached,
            // and a return of zero means the stream ended mid-frame.
            for (int total = 0, read; total < count; total += read)
                if ((read = stream.Read(buffer, total, count - total)) <= 0)
                    throw new EndOfStreamException();
            return buffer;
        }

        private static string Receive(Stream stream)
        {
            return Encoding.UTF8.GetString(ReadExactly(stream, BitConverter.ToInt32(ReadExactly(stream, 4), 0)));
        }

        [Fact]
        public void RelaysMessagesBothWaysInOrder()
        {
            // The messages cover escaped quotes, non-ASCII text and a 100000-character payload
            // that spans many reads.
            var messages = new[] { "say \"hi\"", "héllo wörld ✓", new string('x', 100000) };
            // cat echoes its input, so each message relayed to the child should come back.
            var proxy = Start("cat");
            try
            {
                var input = proxy.StandardInput.BaseStream;
                // Writing runs on its own task so that the writer and the reader can't block each
                // other on full pipes.
                Task.Run(() =>
                {
                    foreach (var message in messages)
                        Send(input, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message)));
                    // The empty payload, the empty JSON string and the invalid JSON are expected
                    // not to come back, and "after" shows that relaying continues past them.
                    Send(input, new byte[0]);
                    Send(input, Encoding.UTF8.GetBytes("\"\""));
                    Send(input, Encoding.UTF8.GetBytes("not json"));
                    Send(input, Encoding.UTF8.GetBytes("\"after\""));
                    input.Close();
                });
                var output = proxy.StandardOutput.BaseStream;
                var received = Task.Run(() => Enumerable.Range(0, 4).Select(i => Receive(output)).ToArray());

                Assert.True(received.Wait(TimeSpan.FromSeconds(60)));
                // Expected values are serialized again because the replies are compared as raw
                // JSON text.
                Assert.Equal(messages.Concat(new[] { "after" }).Select(JsonConvert.SerializeObject), received.Result);
                Assert.True(proxy.WaitForExit(10000));
            }
            finally
            {
                Stop(proxy);
            }
        }

        [Fact]
        public void StopsWithoutProcessName()
        {
            var proxy = Start("");
            try
            {
                // Stderr is read before waiting, so a full error pipe can't stall the exit.
                var error = proxy.StandardError.ReadToEndAsync();
                Assert.True(proxy.WaitForExit(30000));
                Assert.Contains("Process name required in first parameter", error.Result);
                Assert.NotEqual(0, proxy.ExitCode);
            }
            finally
            {
                Stop(proxy);
            }
        }

        [Fact]
        public void ExitsWhenChildOutputAndInputHaveEnded()
        {
            // true exits at once with no output, so once stdin closes the proxy should exit with
            // code 0.
            var proxy = Start("true");
            try
            {
                proxy.StandardInput.Close();
                Assert.True(proxy.WaitForExit(10000));
                Assert.Equal(0, proxy.ExitCode);
            }
            finally
            {
                Stop(proxy);
            }
        }
    }
}
