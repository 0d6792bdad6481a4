/*
 * Main puts a file logger and a TcpIPCContainer into a ServiceContainer and assigns it to
 * ApplicationExtensions.ServiceProvider, which GetService reads, before any PreviewManager exists.
 * It then opens a movie, plays for a second, and pauses, seeks, steps and stops through Run, which
 * blocks until each step's finish callback fires.
 */
using MovieMaker.Communication;
using MovieMaker.Communication.ITF;
using MovieMaker.DependencyInjection;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using MovieMaker.PreviewService;
using MovieMaker.PreviewService.Models;
using System;
using System.ComponentModel.Design;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows;

namespace Example
{
    /// <summary>
    /// The host's part: the application, its services and one preview driven through a short session.
    /// </summary>
    class Program
    {
        static void Main()
        {
            // Only the constructor's effect is wanted: it sets Application.Current.
            new Application();
            var logger = new FileLog(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "preview.log"));
            var services = new ServiceContainer();
            services.AddService(typeof(ILog), logger);
            // The connection opens on the first command, so a missing EngineHost setting fails
            // there rather than here.
            services.AddService(typeof(IPCContainer), new TcpIPCContainer(ConfigurationManager.AppSettings["EngineHost"], logger));
            ApplicationExtensions.ServiceProvider = services;

            var preview = new PreviewManager(EPort.Preview);
            preview.AddPreviewEvent("example",
                status => Console.WriteLine($"status {status}"),
                progress => Console.WriteLine($"progress {progress.CurrentFrameNo}/{progress.TotalFrameNo} {progress.CurrentTimeStr}"),
                null);

            // Window ID 1, view 640x360, full-screen bound 1920x1080, profile "1".
            Console.WriteLine($"OpenMovie: {preview.OpenMovie(1, new Size(640, 360), new Size(1920, 1080), "1")}");
            preview.Play();
            Thread.Sleep(1000);
            Console.WriteLine($"Pause: {Run(finish => preview.Pause(true, finish))}");
            // Seek returns nothing, so the lambda supplies true; Run still waits for Complete.
            Run(finish =>
            {
                preview.Seek(new SeekModel { Frame = 100, Complete = finish });
                return true;
            });
            Console.WriteLine($"Seek 100: engine at {preview.GetCppCurrentFrame()}");
            // NextFrame, UpFrame and Stop each take the finish callback, so they go to Run as
            // method groups.
            Console.WriteLine($"NextFrame: {Run(preview.NextFrame)}, frame {preview.CurrentFrame}");
            Console.WriteLine($"UpFrame: {Run(preview.UpFrame)}, frame {preview.CurrentFrame}");
            Console.WriteLine($"Stop: {Run(preview.Stop)}");
            preview.Dispose();
        }

        /// <summary>
        /// Runs a step and waits until its callback has run.
        /// </summary>
        static bool Run(Func<Action, bool> step)
        {
            var finished = new ManualResetEventSlim();
            bool result = step(finished.Set);
            // No timeout: a step whose callback never runs blocks here for good.
            finished.Wait();
            return result;
        }
    }
}
