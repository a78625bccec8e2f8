/*
 * End-to-end tests that run the built taldl.dll through dotnet and check its exit code, standard
 * output and output file. Each test instance gets a fresh temp directory, which is both the
 * program's working directory and the tree a Python stub server serves. Tests that need the
 * network start that stub on a free loopback port and route the program to it through http_proxy.
 * Dispose kills the stub, if one was started, and deletes the directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ThisAmericanLife.Tests
{
    // Runs the built program as a process, the way a user runs it, against stubs/stream_server.py.
    public class ProgramTests : IDisposable
    {
        readonly string root = Directory.CreateTempSubdirectory("taldl").FullName;
        Process stub;
        int port;

        public void Dispose()
        {
            if (stub != null)
            {
                stub.Kill();
                stub.WaitForExit();
            }
            Directory.Delete(root, true);
        }

        void StartStub()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Binding to port 0 lets the OS choose a free port. The listener is then stopped so
            // the stub can bind that port.
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var script = Path.Combine(AppContext.BaseDirectory, "../../../../stubs/stream_server.py");
            stub = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { script, root, port.ToString() } });
            // Polls until the stub accepts connections, sleeping 100 ms between tries. Once i
            // reaches 50 the filter no longer catches, so the SocketException escapes and fails
            // the test.
            for (var i = 0; ; ++i)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Dispose();
                    return;
                }
                catch (SocketException) when (i < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }

        void WriteShow(string id, string playlist)
        {
            // For id "7" the playlist lands at 7/stream/7_64k.m3u8 under the root.
            Directory.CreateDirectory(Path.Combine(root, id, "stream"));
            File.WriteAllText(Path.Combine(root, id, "stream", id + "_64k.m3u8"), playlist);
        }

        (int, string) Run(params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, WorkingDirectory = root };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "taldl.dll"));
            foreach (var arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            // Sends the program's HTTP requests to the stub. Without StartStub, port is still 0.
            info.Environment["http_proxy"] = "http://127.0.0.1:" + port;
            using (var process = Process.Start(info))
            {
                // Stdout is read to the end before waiting, so a full pipe cannot block the child
                // process.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        [Fact]
        public void BadShowNumberPrintsUsage()
        {
            var (code, output) = Run("abc");
            Assert.Equal(1, code);
            Assert.Contains("USAGE: taldl showNumber [outputFile.mp3]", output);
        }

        [Fact]
        public void DownloadsChunksInPlaylistOrder()
        {
            StartStub();
            // b.mp3 is listed before a.mp3, padded with spaces and followed by a blank line.
            // Expecting "second-first-" therefore checks that chunks are trimmed, blanks are
            // skipped, and playlist order is kept.
            WriteShow("7", "#EXTM3U\n#EXTINF:10,\n  b.mp3  \n\n#EXTINF:10,\na.mp3\n");
            File.WriteAllText(Path.Combine(root, "7", "stream", "a.mp3"), "first-");
            File.WriteAllText(Path.Combine(root, "7", "stream", "b.mp3"), "second-");
            // "007" is expected to map to show 7, for both the stub path and the default output
            // name 7.mp3.
            var (code, output) = Run("007");
            Assert.Equal(0, code);
            Assert.Contains("Done.", output);
            Assert.Equal("second-first-", File.ReadAllText(Path.Combine(root, "7.mp3")));
        }

        [Fact]
        public void MissingShowIsAnError()
        {
            StartStub();
            // No files exist for show 8, so the stub has nothing to serve.
            var (code, output) = Run("8");
            Assert.Equal(2, code);
            Assert.Contains("\nERROR: ", output);
        }

        [Fact]
        public void EmptyPlaylistIsAnError()
        {
            StartStub();
            WriteShow("9", "#EXTM3U\n#EXT-X-ENDLIST\n");
            var (code, output) = Run("9", "empty.mp3");
            Assert.Equal(2, code);
            Assert.Contains("\nERROR: ", output);
            Assert.DoesNotContain("Done.", output);
        }
    }
}
