using MovieMaker.Communication;
using MovieMaker.LogFactory;
using MovieMaker.Models;
using MovieMaker.Models.JsonModels;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;
using static MovieMaker.PreviewService.Tests.TestHost;

namespace MovieMaker.PreviewService.Tests
{
    public class TcpIPCContainerTests
    {
        [Fact]
        public void RepliesMeetTheirRequestsWhenSentFromManyThreads()
        {
            var container = Connect();
            // Seeking to 40 makes the two queried values differ, so a reply handed to the wrong
            // caller fails the check.
            container.Send(EPort.Preview, container.BuildCommand(MovieCommand.PRE_SEEK, new PreSeekContent { Position = 40 }));

            var replies = Enumerable.Range(0, 40).AsParallel().WithDegreeOfParallelism(8).Select(index =>
            {
                var command = index % 2 == 0 ? MovieCommand.GET_TOTAL_FRAME : MovieCommand.GET_CURRENT_POS;
                // Even indices expect the frame count "250" and odd ones the position "40".
                return (index % 2 == 0 ? "250" : "40") == container.Send(EPort.Preview, container.BuildCommand(command, null));
            });
            Assert.All(replies, Assert.True);
        }

        [Fact]
        public void ACommandOnItsWayIsNotComplete_HandlersRunWhenTheLastIsAnswered()
        {
            // A peer of the test's own, which answers only when the test does.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the OS pick a free port, which is then cast to EPort so the container
            // can address this listener.
            var port = (EPort)((IPEndPoint)listener.LocalEndpoint).Port;
            var container = new TcpIPCContainer("localhost", new FileLog(Path.GetTempFileName()));
            var completedPorts = new ConcurrentQueue<EPort>();
            container.RegisterCommandCompleted(completedPorts.Enqueue);
            var replies = new ConcurrentQueue<string>();

            container.SendAsync(port, container.BuildCommand(MovieCommand.GET_TOTAL_FRAME, null), replies.Enqueue);
            container.SendAsync(port, container.BuildCommand(MovieCommand.GET_CURRENT_POS, null), replies.Enqueue);
            Assert.False(container.IsCommandComplete(port));

            using (var peer = listener.AcceptTcpClient())
            {
                var reader = new StreamReader(peer.GetStream());
                var writer = new StreamWriter(peer.GetStream()) { AutoFlush = true };
                // The answer is chosen by the command's name, so it is right whichever order the
                // two commands arrive in.
                writer.WriteLine(reader.ReadLine().Contains("GET_TOTAL_FRAME") ? "250" : "40");
                WaitFor(() => replies.Count == 1);
                Assert.False(container.IsCommandComplete(port));
                Assert.Empty(completedPorts);

                writer.WriteLine(reader.ReadLine().Contains("GET_TOTAL_FRAME") ? "250" : "40");
                WaitFor(() => replies.Count == 2);
            }
            listener.Stop();

            Assert.True(container.IsCommandComplete(port));
            Assert.Equal(port, Assert.Single(completedPorts));
            // Ordering by whether the reply is three characters long puts "250" before "40"
            // whatever order the replies arrived in.
            Assert.Equal(new[] { "250", "40" }, replies.OrderByDescending(reply => reply.Length == 3));
        }

        [Fact]
        public void OnlyCommandsWithRecodeCommandAreLogged()
        {
            string logFile = Path.GetTempFileName();
            var container = new TcpIPCContainer("localhost", new FileLog(logFile));
            // RecodeCommand is set to false here, while the BuildCommand result sent below is
            // expected to appear in the log.
            var unrecorded = new CommandModel { RecodeCommand = false };
            unrecorded.Add(MovieCommand.GET_CURRENT_POS, null);

            container.Send(EPort.Preview, unrecorded);
            container.Send(EPort.Preview, container.BuildCommand(MovieCommand.SET_MASTER_VOL_LEVEL, new VolumeContent { Volume = "1" }));

            string log = File.ReadAllText(logFile);
            Assert.Contains("SET_MASTER_VOL_LEVEL", log);
            Assert.DoesNotContain("GET_CURRENT_POS", log);
        }
    }
}
