/*
 * Send and SendAsync count a command as outstanding for its port, then hand it to Transmit.
 * Transmit serialises it, logs it when RecodeCommand is set, gets the port's connection from
 * GetLink and exchanges one line each way. In its finally it lowers the count and fires the
 * completed handlers at zero. IsCommandComplete reads the same counts.
 */
using MovieMaker.Communication.ITF;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using MovieMaker.Models;
using MovieMaker.Models.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace MovieMaker.Communication
{
    /// <summary>
    /// Sends each command as one line of JSON over one kept-open TCP connection a port, and reads
    /// the engine's one-line reply. Sends on one port are serialised so each reply meets its request.
    /// </summary>
    public class TcpIPCContainer : IPCContainer
    {
        /// <summary>
        /// Enums go out as their names, so an action's Command reads "OPEN_MOVIE" rather than a
        /// number.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { Converters = { new StringEnumConverter() } };
        private readonly string _host;
        private readonly ILog _logger;
        private readonly Dictionary<EPort, Tuple<StreamReader, StreamWriter>> _links = new Dictionary<EPort, Tuple<StreamReader, StreamWriter>>();
        /// <summary>
        /// Commands sent but not yet finished, per port; several threads touch it, so it changes
        /// only through AddOrUpdate.
        /// </summary>
        private readonly ConcurrentDictionary<EPort, int> _outstanding = new ConcurrentDictionary<EPort, int>();
        private Action<EPort> _commandCompleted;

        public TcpIPCContainer(string host, ILog logger)
        {
            _host = host;
            _logger = logger;
        }

        public CommandModel BuildCommand(MovieCommand command, object content, bool isPlayControl = false)
        {
            var model = new CommandModel { IsPlayControl = isPlayControl };
            model.Add(command, content);
            return model;
        }

        public CommandModel BuildMultActionCommand(List<IAction> actions)
        {
            var model = new CommandModel { IsBatchUpdate = true };
            model.Actions.AddRange(actions);
            return model;
        }

        public string Send(EPort ePort, CommandModel command)
        {
            _outstanding.AddOrUpdate(ePort, 1, (port, count) => count + 1);
            return Transmit(ePort, command);
        }

        public void SendAsync(EPort ePort, CommandModel command, Action<string> callback)
        {
            // Counted on the caller's thread before the task is queued, so IsCommandComplete is
            // already false when SendAsync returns.
            _outstanding.AddOrUpdate(ePort, 1, (port, count) => count + 1);
            // The reply and the callback arrive on a thread-pool thread; if Transmit throws, the
            // callback does not run.
            Task.Run(() =>
            {
                string response = Transmit(ePort, command);
                callback?.Invoke(response);
            });
        }

        public void RegisterCommandCompleted(Action<EPort> commandCompleted) => _commandCompleted += commandCompleted;

        public void RemoveCommandCompleted(Action<EPort> commandCompleted) => _commandCompleted -= commandCompleted;

        public bool IsCommandComplete(EPort ePort)
        {
            // A port never sent to has no entry and counts as complete.
            return !_outstanding.TryGetValue(ePort, out int count) || count <= 0;
        }

        private string Transmit(EPort ePort, CommandModel command)
        {
            // Two SendAsync calls on Preview make the count 2; the first reply brings it to 1 with
            // no event, the second to 0 and the handlers run once. A failed connect, write or read
            // also passes the finally and ends the command.
            try
            {
                string line = JsonConvert.SerializeObject(command, JsonSettings);
                if (command.RecodeCommand)
                    _logger.Log(LogType.INFO, $"{ePort}: {line}");

                var link = GetLink(ePort);
                lock (link)
                {
                    link.Item2.WriteLine(line);
                    return link.Item1.ReadLine();
                }
            }
            finally
            {
                // The handlers run once the last outstanding command of the port is answered.
                if (_outstanding.AddOrUpdate(ePort, 0, (port, count) => count - 1) == 0)
                    _commandCompleted?.Invoke(ePort);
            }
        }

        private Tuple<StreamReader, StreamWriter> GetLink(EPort ePort)
        {
            lock (_links)
            {
                // The first use of a port connects to the host on the port's number, 17301 for
                // Preview; the connect runs inside this lock, so other ports wait for it.
                if (!_links.TryGetValue(ePort, out var link))
                {
                    var stream = new TcpClient(_host, (int)ePort).GetStream();
                    // AutoFlush puts each line on the socket at once; otherwise the engine would
                    // not see it and ReadLine would wait.
                    link = Tuple.Create(new StreamReader(stream), new StreamWriter(stream) { AutoFlush = true });
                    _links[ePort] = link;
                }
                return link;
            }
        }
    }
}
