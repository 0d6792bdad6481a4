using EngineStub;
using MovieMaker.Communication;
using MovieMaker.Communication.ITF;
using MovieMaker.DependencyInjection;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using MovieMaker.Models;
using MovieMaker.Models.JsonModels;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MovieMaker.PreviewService.Tests
{
    /// <summary>
    /// The host's part, as a program does it: the Application, the log and the IPC container in
    /// the services, and the engine stand-in on loopback inside this process.
    /// </summary>
    static class TestHost
    {
        public static readonly VideoEngine Engine = StartEngine();

        private static VideoEngine StartEngine()
        {
            new Application();
            var engine = new VideoEngine((int)EPort.Preview, 250) { Output = TextWriter.Null };
            engine.Start();
            return engine;
        }

        /// <summary>
        /// Puts a new log and IPC container into the services and brings the engine back to
        /// 250 stopped frames at 0 with nothing received.
        /// </summary>
        public static TcpIPCContainer Connect()
        {
            var logger = new FileLog(Path.GetTempFileName());
            var container = new TcpIPCContainer("localhost", logger);
            var services = new ServiceContainer();
            services.AddService(typeof(ILog), logger);
            services.AddService(typeof(IPCContainer), container);
            ApplicationExtensions.ServiceProvider = services;

            Engine.Frames = 250;
            container.Send(EPort.Preview, container.BuildCommand(MovieCommand.PREPLAY, new RePlayContent()));
            lock (Engine.Received)
                Engine.Received.Clear();
            return container;
        }

        public static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 5000)
                Thread.Sleep(10);
            Assert.True(condition());
        }

        /// <summary>
        /// The commands the engine got, without the position polls.
        /// </summary>
        public static List<string> Commands()
        {
            lock (Engine.Received)
                return Engine.Received.Select(action => (string)action["Command"]).Where(command => command != "GET_CURRENT_POS").ToList();
        }

        public static List<JToken> Contents(string command)
        {
            lock (Engine.Received)
                return Engine.Received.Where(action => (string)action["Command"] == command).Select(action => action["Content"]).ToList();
        }
    }
}
