// Stand-in for the video engine, the renderer program that PreviewManager drives and that does not
// run here. It renders nothing: it answers the IPC container's JSON lines on loopback and keeps the
// timeline's length, the position, the play state and the track layout.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace EngineStub
{
    public class VideoEngine
    {
        private const int FramesPerSecond = 25;
        private readonly TcpListener _listener;
        private readonly Stopwatch _clock = new Stopwatch();
        private int _from;

        public VideoEngine(int port, int frames)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            Frames = frames;
        }

        /// <summary>
        /// The timeline's length, the number GET_TOTAL_FRAME answers.
        /// </summary>
        public int Frames { get; set; }

        public bool Playing { get; private set; }

        public JObject Layout { get; private set; } = NewLayout();

        /// <summary>
        /// Every action got, in order.
        /// </summary>
        public List<JObject> Received { get; } = new List<JObject>();

        public TextWriter Output { get; set; } = Console.Out;

        /// <summary>
        /// Moves at 25 frames a second while playing and stops on the last frame.
        /// </summary>
        public int Position
        {
            get
            {
                lock (Received)
                    return Playing ? Math.Min(_from + (int)(_clock.ElapsedMilliseconds * FramesPerSecond / 1000), Math.Max(Frames - 1, 0)) : _from;
            }
        }

        public static void Main(string[] args)
        {
            var engine = new VideoEngine(int.Parse(args[0]), int.Parse(args[1]));
            engine.Start();
            Console.WriteLine($"Engine stand-in on port {args[0]}, {args[1]} frames");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(TcpClient client)
        {
            var reader = new StreamReader(client.GetStream());
            var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string reply = "true";
                    foreach (JObject action in JObject.Parse(line)["Actions"])
                        reply = Handle(action);
                    writer.WriteLine(reply);
                }
            }
            catch (IOException)
            {
                // The client has gone.
            }
        }

        private string Handle(JObject action)
        {
            Output.WriteLine(action.ToString(Formatting.None));
            JToken content = action["Content"];
            lock (Received)
            {
                Received.Add(action);
                switch ((string)action["Command"])
                {
                    case "GET_TOTAL_FRAME":
                        return Frames.ToString();
                    case "GET_CURRENT_POS":
                        return Position.ToString();
                    case "START_PLAYBACK":
                        Move(Position, true);
                        break;
                    case "PAUSE_PLAYBACK":
                        Move(Position, false);
                        break;
                    case "STOP_PLAYBACK":
                        Move(0, false);
                        break;
                    case "UP_FRAME":
                        Move(Position - 1, Playing);
                        break;
                    case "NEXT_FRAME":
                        Move(Position + 1, Playing);
                        break;
                    case "PRE_SEEK":
                        Move((int)content["Position"], Playing);
                        break;
                    case "PREPLAY":
                        Move((int)content["Position"], (bool)content["AutoPlay"]);
                        break;
                    case "RESET_PROJECT":
                        Layout = NewLayout();
                        break;
                    case "ADD_TRACK":
                        ((JArray)Layout["Tracks"]).Add(content);
                        break;
                    case "ADD_TRANSITION":
                        ((JArray)Layout["Transitions"]).Add(content);
                        break;
                    case "SAVE_PROJECT":
                        File.WriteAllText((string)content["FileName"], Layout.ToString());
                        break;
                    case "LOAD_PROJECT":
                        if (!File.Exists((string)content["FileName"]))
                            return "false";
                        Layout = JObject.Parse(File.ReadAllText((string)content["FileName"]));
                        break;
                    case "SCREENSHOT":
                    case "TAKE_PALYER_VIEW_IMAGE":
                        File.WriteAllBytes((string)content["FilePath"], new byte[0]);
                        break;
                }
            }
            return "true";
        }

        private void Move(int position, bool playing)
        {
            _from = Math.Max(0, Math.Min(position, Frames - 1));
            Playing = playing;
            _clock.Restart();
        }

        private static JObject NewLayout() => new JObject { ["Tracks"] = new JArray(), ["Transitions"] = new JArray() };
    }
}
