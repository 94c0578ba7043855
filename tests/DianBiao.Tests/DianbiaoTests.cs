using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ToolKitlib;
using Xunit;

namespace DianBiao.Tests
{
    /// <summary>
    /// Every test that starts the program stands in this class, so they run one at a time on port 6800.
    /// </summary>
    public class DianbiaoTests
    {
        /// <summary>
        /// Both frames are 20 bytes, the fixed length that SendAndReadReply reads back.
        /// </summary>
        const string Login = "68 32 00 32 00 68 C9 59 04 01 00 00 02 70 00 00 01 00 9A 16";
        const string LoginReply = "68 32 00 32 00 68 0B 59 04 01 00 00 00 60 00 00 01 00 CA 16";

        [Fact]
        public void LoginFrameIsAnswered()
        {
            using (var program = new RunningProgram("127.0.0.1"))
            using (var client = program.Connect())
            {
                // The reply is compared as spaced uppercase hex, the format
                // byteArrayToHexString(0) produces.
                Assert.Equal(LoginReply, program.SendAndReadReply(client, Login));
                Assert.Contains("上线了", program.Output);
                Assert.Contains("接收报文:" + Login, program.Output);
            }
        }

        [Fact]
        public void AddressThatIsNoAddressFailsInit()
        {
            using (var program = new RunningProgram("not-an-ip"))
            {
                // A start offset of 0 lets the message match anywhere in the output collected so
                // far.
                Assert.True(program.WaitFor("服务器初始化异常", 0));
                // WaitForExit gives null if the program is still running after ten seconds, so
                // this also fails when it does not exit.
                Assert.Equal(1, program.WaitForExit());
            }
        }

        [Fact]
        public void DataFramesArePrintedFieldByField()
        {
            using (var program = new RunningProgram("127.0.0.1"))
            using (var client = program.Connect())
            {
                program.Send(client, "68 3E 00 3E 00 68 4B 59 04 01 00 02 0C E1 01 01 02 00 10 11 12 CF 16");
                Assert.True(program.WaitFor("Td_d:12年11月10日", 0));
                foreach (string field in new[] { "协议：2", "长度:15", "DIR:0", "PRM:1", "功能码:11", "行政区划码A1:0459",
                    "终端地址A2:0001", "主站地址和组地址标志A3:终端地址为单地址", "MSA:1", "AFN：0C", "TpV:1", "FIR:1",
                    "FIN:1", "CON:0", "Pn:1", "F:2" })
                {
                    // The appended newline makes each value end its line, so for example "Pn:1"
                    // would not match a line reading "Pn:10".
                    Assert.Contains(field + "\n", program.Output);
                }

                // Later checks look only at text printed after this point, so they see the second
                // frame's fields alone.
                int start = program.Output.Length;
                program.Send(client, "68 32 00 32 00 68 4B 59 04 01 00 03 0C 60 00 00 01 00 19 16");
                // The login reply comes only after the frame before it has been printed.
                Assert.Equal(LoginReply, program.SendAndReadReply(client, Login));
                string second = program.Output.Substring(start);
                Assert.Contains("Pn:0\n", second);
                Assert.Contains("主站地址和组地址标志A3:终端地址为组地址\n", second);
                Assert.DoesNotContain("Td_d", second);
            }
        }

        [Fact]
        public void ShortAndBadChecksumFramesAreDroppedAndReadingGoesOn()
        {
            using (var program = new RunningProgram("127.0.0.1"))
            using (var client = program.Connect())
            {
                program.Send(client, "68 32 00");
                Assert.True(program.WaitFor("报文长度不足：3", 0));
                // Only the checksum byte is changed, from 9A to 9B.
                program.Send(client, Login.Replace("9A 16", "9B 16"));
                // The logged value is 9A, the checksum of the unchanged frame, not the 9B that was
                // sent.
                Assert.True(program.WaitFor("CRC校验错误：9A", 0));
                // Neither bad frame has produced any reply bytes on the socket.
                Assert.Equal(0, client.Available);
                Assert.Equal(LoginReply, program.SendAndReadReply(client, Login));
            }
        }

        [Fact]
        public void ClosedConnectionGoesOffline()
        {
            using (var program = new RunningProgram("127.0.0.1"))
            {
                string id;
                using (var client = program.Connect())
                {
                    id = client.Client.LocalEndPoint.ToString();
                    Assert.True(program.WaitFor(id + "上线了", 0));
                }
                // Leaving the using block above closed the socket, which should make the program
                // log this client as offline.
                Assert.True(program.WaitFor(id + "下线了", 0));
            }
        }

        /// <summary>
        /// The built program started as a user starts it, with its standard output gathered.
        /// </summary>
        sealed class RunningProgram : IDisposable
        {
            readonly Process process;
            /// <summary>
            /// Output lines are appended on the process's event thread and read on the test thread,
            /// so every access takes this lock.
            /// </summary>
            readonly StringBuilder output = new StringBuilder();

            public RunningProgram(string ip)
            {
                // The program runs from the test output directory, so DianBiao.dll must be built
                // into it.
                var startInfo = new ProcessStartInfo("dotnet", "DianBiao.dll")
                {
                    WorkingDirectory = AppContext.BaseDirectory,
                    RedirectStandardOutput = true,
                    StandardOutputEncoding = Encoding.UTF8,
                };
                // The address the program binds to comes from this variable; "not-an-ip" relies on
                // it to force a startup failure.
                startInfo.Environment["DIANBIAO_IP"] = ip;
                process = new Process { StartInfo = startInfo };
                // At end of stream e.Data is null, which appends nothing but still adds a newline.
                process.OutputDataReceived += (sender, e) => { lock (output) output.Append(e.Data).Append('\n'); };
                process.Start();
                process.BeginOutputReadLine();
            }

            public string Output
            {
                // Returns a snapshot, so callers can search it while more output keeps arriving.
                get { lock (output) return output.ToString(); }
            }

            /// <summary>
            /// Waits up to ten seconds for text to appear in the output at or after from.
            /// </summary>
            public bool WaitFor(string text, int from)
            {
                // Polls every 50 ms. Output only grows, so an offset taken earlier from
                // Output.Length is always in range.
                for (var watch = Stopwatch.StartNew(); watch.Elapsed.TotalSeconds < 10; Thread.Sleep(50))
                {
                    if (Output.IndexOf(text, from, StringComparison.Ordinal) >= 0)
                        return true;
                }
                return false;
            }

            /// <summary>
            /// Waits up to ten seconds for the program to end and gives its exit code, or null while it runs.
            /// </summary>
            public int? WaitForExit()
            {
                return process.WaitForExit(10000) ? process.ExitCode : (int?)null;
            }

            public TcpClient Connect()
            {
                // Retries every 100 ms while the program may not be listening yet. After 15
                // seconds the filter no longer matches and the SocketException propagates.
                for (var watch = Stopwatch.StartNew(); ; Thread.Sleep(100))
                {
                    // A fresh client is made for each attempt, and a failed one is disposed.
                    var client = new TcpClient(AddressFamily.InterNetwork);
                    try
                    {
                        client.Connect("127.0.0.1", 6800);
                        // With a read timeout, ReadExactly fails with an exception instead of
                        // blocking forever when no reply comes.
                        client.GetStream().ReadTimeout = 10000;
                        return client;
                    }
                    catch (SocketException) when (watch.Elapsed.TotalSeconds < 15)
                    {
                        client.Dispose();
                    }
                }
            }

            /// <summary>
            /// Sends one frame and waits until the program has logged it, so the next frame comes in a read of its own.
            /// </summary>
            public void Send(TcpClient client, string hex)
            {
                // The offset is taken before writing, so an identical earlier log line cannot
                // satisfy the wait.
                int from = Output.Length;
                client.GetStream().Write(hex.hexStringToByteArray());
                // The log line must match the hex text exactly, so callers write frames in spaced
                // uppercase form.
                Assert.True(WaitFor("接收报文:" + hex, from));
            }

            public string SendAndReadReply(TcpClient client, string hex)
            {
                Send(client, hex);
                var reply = new byte[20];
                // Blocks until all 20 bytes arrive, and throws on timeout or end of stream.
                client.GetStream().ReadExactly(reply);
                return reply.byteArrayToHexString(0);
            }

            public void Dispose()
            {
                // Kills the whole process tree, then waits, so the port is released before the
                // next test starts the program.
                process.Kill(true);
                process.WaitForExit();
            }
        }
    }
}
