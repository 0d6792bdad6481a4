/*
 * Drives a PreviewManager on the Preview port against the engine and checks what it reports and
 * what the engine receives. Each test gets a new manager registered as "test": status and progress
 * land in one ordered list, completions count in _completed. Connect, Engine, Commands, Contents
 * and WaitFor come from TestHost.
 */
using MovieMaker.Common.Utls;
using MovieMaker.Communication;
using MovieMaker.Models.Model;
using MovieMaker.Models.Model.EnumType;
using MovieMaker.PreviewService.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using static MovieMaker.PreviewService.Tests.TestHost;

namespace MovieMaker.PreviewService.Tests
{
    public class PreviewManagerTests : IDisposable
    {
        private readonly PreviewManager _manager;
        /// <summary>
        /// Reports can arrive from other threads, hence the lock here and in Events.
        /// </summary>
        private readonly List<object> _events = new List<object>();
        private int _completed;

        public PreviewManagerTests()
        {
            Connect();
            _manager = new PreviewManager(EPort.Preview);
            _manager.AddPreviewEvent("test", status => Record(status), progress => Record(progress), () => Interlocked.Increment(ref _completed));
        }

        public void Dispose() => _manager.Dispose();

        private void Record(object item)
        {
            lock (_events)
                _events.Add(item);
        }

        private List<T> Events<T>()
        {
            lock (_events)
                return _events.OfType<T>().ToList();
        }

        private List<int> Frames() => Events<PlayProgressInfo>().Select(progress => progress.CurrentFrameNo).ToList();

        private static JToken Last(string command) => Contents(command).Last();

        /// <summary>
        /// PrePlay to 10 reports nothing; NextFrame then reports 11 and PreReset a single CLEAR,
        /// with no PAUSE since nothing played. The source removed before these calls gets no call
        /// at all.
        /// </summary>
        [Fact]
        public void Listen_RegisteredSourceGetsStatusProgressAndCompleted_RemovedOneNone()
        {
            int removedCalls = 0;
            _manager.AddPreviewEvent("removed", status => removedCalls++, progress => removedCalls++, () => removedCalls++);
            _manager.RemovePreviewEvent("removed");

            _manager.PrePlay(640, 360, 10);
            _manager.NextFrame();
            _manager.PreReset();

            WaitFor(() => Frames().SequenceEqual(new[] { 11 }) && _completed > 0);
            Assert.Equal(PlayStatus.CLEAR, Assert.Single(Events<PlayStatus>()));
            Assert.Equal(0, removedCalls);
        }

        /// <summary>
        /// The engine answers "true" to both, which the manager passes back.
        /// </summary>
        [Fact]
        public void Consumer_StartAndStopReturnTheEnginesAnswer()
        {
            Assert.True(_manager.StartConsumer());
            Assert.True(_manager.StopConsumer());
            Assert.Equal(new[] { "START_MOVIECONSUMER", "STOP_MOVIECONSUMER" }, Commands());
        }

        /// <summary>
        /// The first Size is the view sent in OPEN_MOVIE, the second the bound sent after it.
        /// </summary>
        [Fact]
        public void OpenMovie_SendsSizeProfileWindowAndCacheThenTheFullScreenBound()
        {
            Assert.True(_manager.OpenMovie(7, new Size(640, 360), new Size(1920, 1080), "1"));

            Assert.Equal(new[] { "OPEN_MOVIE", "SET_FULLSCREEN_WIN_BOUND" }, Commands());
            var open = Last("OPEN_MOVIE");
            Assert.Equal(new object[] { 7, 640, 360, "1", PathUtils.CachePath },
                new object[] { (int)open["WindowID"], (int)open["Width"], (int)open["Height"], (string)open["Profile"], (string)open["CachePath"] });
            Assert.Equal(1080, (int)Last("SET_FULLSCREEN_WIN_BOUND")["Height"]);
        }

        /// <summary>
        /// A 1920x0 bound has a zero side, so no SET_FULLSCREEN_WIN_BOUND follows.
        /// </summary>
        [Fact]
        public void OpenMovie_SkipsTheBoundWhenASideIsZero()
        {
            Assert.True(_manager.OpenMovie(7, new Size(640, 360), new Size(1920, 0), "1"));
            Assert.Equal(new[] { "OPEN_MOVIE" }, Commands());
        }

        /// <summary>
        /// PLAY is checked with no wait, so Play reports it before returning. After two playing
        /// reports with a rise, Pause's callback finds the engine stopped past 0, and the last
        /// reported frame and CurrentFrame equal its position.
        /// </summary>
        [Fact]
        public void PlayAndPause_ReportRisingFramesThenPauseAtTheFrameWherePlayStopped()
        {
            _manager.Play();
            Assert.Equal(PlayStatus.PLAY, Events<PlayStatus>().Last());
            WaitFor(() => Events<PlayProgressInfo>().Count(progress => progress.IsPlaying) >= 2 && Frames().Last() > Frames().First());
            Assert.True(Engine.Playing);

            var paused = new ManualResetEventSlim();
            Assert.True(_manager.Pause(execFinish: paused.Set));
            Assert.True(paused.Wait(5000));
            Assert.Equal(PlayStatus.PAUSE, Events<PlayStatus>().Last());
            Assert.False(Engine.Playing);
            Assert.True(Engine.Position > 0);
            Assert.Equal(Engine.Position, Frames().Last());
            Assert.Equal(Engine.Position, _manager.CurrentFrame);
        }

        /// <summary>
        /// With nothing playing, Pause sends nothing and returns false, yet runs execFinish before
        /// returning, since finished is read with no wait.
        /// </summary>
        [Fact]
        public void Pause_WhenNotPlayingReturnsFalseAndStillRunsItsCallback()
        {
            bool finished = false;
            Assert.False(_manager.Pause(execFinish: () => finished = true));
            Assert.True(finished);
            Assert.Empty(Commands());
        }

        /// <summary>
        /// DragStart must stop the engine; the next report that is not playing, here from
        /// NextFrame, carries IsDragStart.
        /// </summary>
        [Fact]
        public void DragStart_PausesTheEngineAndMarksTheNextProgressAsADrag()
        {
            _manager.Play();
            _manager.DragStart();
            WaitFor(() => !Engine.Playing);
            _manager.NextFrame();

            WaitFor(() => Events<PlayProgressInfo>().Any(progress => !progress.IsPlaying));
            Assert.True(Events<PlayProgressInfo>().Last(progress => !progress.IsPlaying).IsDragStart);
        }

        /// <summary>
        /// Stop's last two reports are progress at frame 0, then CLEAR. PreReset after a new Play
        /// ends on REFRESH_UI and reports CLEAR again.
        /// </summary>
        [Fact]
        public void StopAndPreReset_ReportFrameZeroThenClear()
        {
            _manager.Play();
            WaitFor(() => Engine.Position > 0);
            var stopped = new ManualResetEventSlim();
            Assert.True(_manager.Stop(stopped.Set));
            Assert.True(stopped.Wait(5000));

            var events = Events<object>();
            Assert.Equal(0, Assert.IsType<PlayProgressInfo>(events[events.Count - 2]).CurrentFrameNo);
            Assert.Equal(PlayStatus.CLEAR, events.Last());
            Assert.Equal(0, Engine.Position);
            Assert.False(Engine.Playing);

            _manager.Play();
            Assert.True(_manager.PreReset());
            Assert.Equal("REFRESH_UI", Commands().Last());
            Assert.Equal(PlayStatus.CLEAR, Events<PlayStatus>().Last());
        }

        /// <summary>
        /// A fresh manager is cleared at 0, so Stop returns true and runs its callback at once,
        /// sending nothing.
        /// </summary>
        [Fact]
        public void Stop_WhenClearedAtZeroSendsNothingAndStillRunsItsCallback()
        {
            bool finished = false;
            Assert.True(_manager.Stop(() => finished = true));
            Assert.True(finished);
            Assert.Empty(Commands());
        }

        /// <summary>
        /// The engine's NEXT_FRAME keeps its play state, so Playing being false afterwards shows
        /// the manager also paused. UpFrame then moves both sides to forward - 1, reported after
        /// forward.
        /// </summary>
        [Fact]
        public void Step_PausesAndMovesOneFrameEachWayThroughTheEngine()
        {
            _manager.Play();
            WaitFor(() => Engine.Position > 0);

            Assert.True(_manager.NextFrame());
            Assert.Equal(PlayStatus.PAUSE, Events<PlayStatus>().Last());
            Assert.False(Engine.Playing);
            int forward = Engine.Position;
            Assert.Equal(forward, _manager.CurrentFrame);

            Assert.True(_manager.UpFrame());
            Assert.Equal(forward - 1, Engine.Position);
            Assert.Equal(forward - 1, _manager.CurrentFrame);
            WaitFor(() => Frames().Skip(Frames().Count - 2).SequenceEqual(new[] { forward, forward - 1 }));
        }

        /// <summary>
        /// UpFrame at 0 sends and reports nothing; GetTotalFrame gives 249 and PrePlay moves there.
        /// NextFrame goes to 250 and UpFrame back to 249 without commands, so only GET_TOTAL_FRAME
        /// and PREPLAY reach the engine.
        /// </summary>
        [Fact]
        public void Step_AtTheEdgesMovesWithoutACommand()
        {
            Assert.True(_manager.UpFrame());
            _manager.GetTotalFrame();
            _manager.PrePlay(640, 360, 249);

            Assert.True(_manager.NextFrame());
            Assert.Equal(250, _manager.CurrentFrame);
            Assert.True(_manager.UpFrame());
            Assert.Equal(249, _manager.CurrentFrame);
            Assert.Equal(new[] { "GET_TOTAL_FRAME", "PREPLAY" }, Commands());
            WaitFor(() => Frames().SequenceEqual(new[] { 250, 249 }));
        }

        /// <summary>
        /// Complete runs once the seek is through, with the engine and CurrentFrame both at 100.
        /// </summary>
        [Fact]
        public void Seek_MovesTheEngineAndRunsComplete()
        {
            _manager.GetTotalFrame();
            var done = new ManualResetEventSlim();
            _manager.Seek(new SeekModel { Frame = 100, Complete = done.Set });

            Assert.True(done.Wait(5000));
            Assert.Equal(100, Engine.Position);
            Assert.Equal(100, _manager.CurrentFrame);
        }

        /// <summary>
        /// Four seeks back to back must all complete and leave the engine at 40, yet fewer than
        /// four PRE_SEEK actions go out.
        /// </summary>
        [Fact]
        public void Seek_QuickSeeksSendOnlyTheNewestAndCompleteAll()
        {
            _manager.GetTotalFrame();
            int completed = 0;
            foreach (int frame in new[] { 10, 20, 30, 40 })
                _manager.Seek(new SeekModel { Frame = frame, Complete = () => Interlocked.Increment(ref completed) });

            WaitFor(() => completed == 4);
            Assert.Equal(40, Engine.Position);
            Assert.True(Contents("PRE_SEEK").Count < 4);
        }

        /// <summary>
        /// Seeking to 300 sets CurrentFrame to 250 at once; the engine stops at 249, as its Move
        /// clamps to Frames - 1. Repeating the shown frame reports nothing; ForcRefresh reports it
        /// again with its tag.
        /// </summary>
        [Fact]
        public void Seek_PastTheEndAndTheSameFrameAgain()
        {
            _manager.GetTotalFrame();
            _manager.Seek(new SeekModel { Frame = 300 });
            Assert.Equal(250, _manager.CurrentFrame);
            WaitFor(() => Engine.Position == 249);

            var done = new ManualResetEventSlim();
            _manager.Seek(new SeekModel { Frame = 100, Complete = done.Set });
            Assert.True(done.Wait(5000));
            _manager.Seek(new SeekModel { Frame = 100, Tag = "again" });
            _manager.Seek(new SeekModel { Frame = 100, Tag = "forced", ForcRefresh = true });

            WaitFor(() => Events<PlayProgressInfo>().Any(progress => "forced".Equals(progress.Tag)));
            Assert.DoesNotContain(Events<PlayProgressInfo>(), progress => "again".Equals(progress.Tag));
        }

        /// <summary>
        /// The engine answers its frame count, 250 here, and GetTotalFrame gives the last index,
        /// 249. Both current-frame calls give 40 after a PrePlay without autoplay.
        /// </summary>
        [Fact]
        public void FrameCounts_LastIndexFromTheEngineAndTheCurrentFrame()
        {
            Assert.Equal(249, _manager.GetTotalFrame());
            _manager.PrePlay(640, 360, 40);
            Assert.Equal(40, _manager.GetCppCurrentFrame());
            Assert.Equal(40, _manager.GetCurrentFrame());
        }

        /// <summary>
        /// With 200 frames and 300 passed, TotalFrame, CurrentFrame and the engine all end at 199,
        /// the last index.
        /// </summary>
        [Fact]
        public void UpdateTotalFrame_AppliesTheNewLengthAndSeeksClampedToTheLastIndex()
        {
            Engine.Frames = 200;
            _manager.UpdateTotalFrame(300, "tag");

            WaitFor(() => Engine.Position == 199);
            Assert.Equal(199, _manager.TotalFrame);
            Assert.Equal(199, _manager.CurrentFrame);
            WaitFor(() => Events<PlayProgressInfo>().Any(progress => progress.Source == "UpdateTotalFrame" && "tag".Equals(progress.Tag)));
        }

        /// <summary>
        /// Each call sends one action, in order; the two FULLSCREEN contents carry true, then
        /// false.
        /// </summary>
        [Fact]
        public void View_SizesAndFullScreenReachTheEngine()
        {
            Assert.True(_manager.ResizeWin(800, 450));
            Assert.True(_manager.SwitchFullScreen(9, 1920, 1080, 12));
            Assert.True(_manager.SwitchFullScreen(9, 800, 450, 12));
            Assert.True(_manager.SendFullScreenBound(1920, 1080));

            Assert.Equal(new[] { "RESIZE_PLAY_WIN", "FULLSCREEN", "FULLSCREEN", "SET_FULLSCREEN_WIN_BOUND" }, Commands());
            Assert.Equal(450, (int)Last("RESIZE_PLAY_WIN")["Height"]);
            Assert.Equal(new[] { true, false }, Contents("FULLSCREEN").Select(content => (bool)content["FullScreen"]));
            Assert.Equal(1920, (int)Last("SET_FULLSCREEN_WIN_BOUND")["Width"]);
        }

        /// <summary>
        /// Size.Empty sends no bound. A resize to the open 640x360 sends nothing unless forced. A
        /// 4:3 ratio turns profile "1" into "1_4_3"; 16:9 leaves "1".
        /// </summary>
        [Fact]
        public void View_SameSizeOnlyWhenForced_AspectRatioOtherThan16To9InTheProfile()
        {
            _manager.OpenMovie(7, new Size(640, 360), Size.Empty, "1");
            Assert.True(_manager.ResizeWin(640, 360));
            Assert.True(_manager.ResizeWin(640, 360, true));
            Assert.True(_manager.SetAspectRatio(640, 480, 4, 3));
            Assert.True(_manager.SetAspectRatio(640, 360, 16, 9));

            Assert.Equal(new[] { "OPEN_MOVIE", "RESIZE_PLAY_WIN", "UPDATE_VIEW_SIZE", "UPDATE_VIEW_SIZE" }, Commands());
            Assert.Equal(new[] { "1_4_3", "1" }, Contents("UPDATE_VIEW_SIZE").Select(content => (string)content["Profile"]));
        }

        /// <summary>
        /// The expected text comes from ToString, so the check holds in any culture.
        /// </summary>
        [Fact]
        public void SetVolume_ReachesTheEngine()
        {
            Assert.True(_manager.SetVolume(0.5));
            Assert.Equal(0.5.ToString(), (string)Last("SET_MASTER_VOL_LEVEL")["Volume"]);
        }

        /// <summary>
        /// With autoplay the engine keeps moving, so its position is 30 or more while CurrentFrame
        /// stays 30.
        /// </summary>
        [Fact]
        public void PrePlay_TheEnginesPositionAndPlayStateFollow()
        {
            Assert.True(_manager.PrePlay(640, 360, 30, true));
            Assert.True(Engine.Playing);
            Assert.True(Engine.Position >= 30);
            Assert.Equal(30, _manager.CurrentFrame);
        }

        /// <summary>
        /// After RESET_PROJECT the layout holds Track0, two audio tracks, Track1, Track2 and
        /// TrackTransition in order, Track0 the main Video track; Track2_Track1 is a mix and
        /// Track0_Track2 carries the alignments as halign and valign.
        /// </summary>
        [Fact]
        public void CreateEmptyTrack_SendsTheLayoutAfterAReset()
        {
            _manager.CreateEmptyTrack(true, 2, "left", "top");

            Assert.Equal("RESET_PROJECT", Commands().First());
            var tracks = Engine.Layout["Tracks"];
            Assert.Equal(new[] { "Track0", "AudioTrack0", "AudioTrack1", "Track1", "Track2", "TrackTransition" }, tracks.Select(track => (string)track["ID"]));
            Assert.Equal("Video", (string)tracks[0]["TrackType"]);
            Assert.True((bool)tracks[0]["IsMain"]);
            var mixes = Engine.Layout["Transitions"].Where(transition => (string)transition["Title"] == "mix").Select(transition => (string)transition["ID"]);
            Assert.Contains("Track2_Track1", mixes);
            var composite = Engine.Layout["Transitions"].First(transition => (string)transition["ID"] == "Track0_Track2");
            Assert.Equal(new[] { "left", "top" }, new[] { (string)composite["Property"]["halign"], (string)composite["Property"]["valign"] });
        }

        /// <summary>
        /// A manager made with true gives Track0 the VideoOnly type; ClearProject(false, 1) adds no
        /// audio tracks, leaves a null Property on Track0_Track1 and ends with PREPLAY.
        /// </summary>
        [Fact]
        public void ClearProject_VideoOnlyWithoutAudioTracksOrAlignmentThenPrePlays()
        {
            var videoOnly = new PreviewManager(EPort.Preview, true);
            Assert.True(videoOnly.ClearProject(false, 1));
            videoOnly.Dispose();

            Assert.Equal("PREPLAY", Commands().Last());
            var tracks = Engine.Layout["Tracks"];
            Assert.Equal(new[] { "Track0", "Track1", "TrackTransition" }, tracks.Select(track => (string)track["ID"]));
            Assert.Equal("VideoOnly", (string)tracks[0]["TrackType"]);
            var composite = Engine.Layout["Transitions"].First(transition => (string)transition["ID"] == "Track0_Track1");
            Assert.Equal(JTokenType.Null, composite["Property"].Type);
        }

        /// <summary>
        /// saved keeps the old layout because RESET_PROJECT replaces Layout rather than clearing
        /// it. A missing file makes the engine answer "false", which LoadProject returns.
        /// </summary>
        [Fact]
        public void Project_IsSavedAndLoadedBack_AMissingFileAnswersFalse()
        {
            string file = Path.GetTempFileName();
            _manager.CreateEmptyTrack(false, 1);
            var saved = Engine.Layout;
            Assert.True(_manager.SaveProject(file));
            _manager.CreateEmptyTrack(false, 0);

            Assert.True(_manager.LoadProject(file));
            Assert.True(JToken.DeepEquals(saved, Engine.Layout));
            Assert.False(_manager.LoadProject(file + ".missing"));
        }

        /// <summary>
        /// The engine writes each file empty, so only existence is checked.
        /// </summary>
        [Fact]
        public void Screenshots_AreWrittenToTheirPaths()
        {
            string producers = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            string player = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");

            Assert.True(_manager.Screenshot(new ProducersScreenshot { FilePath = producers }));
            Assert.True(_manager.TakePalyerViewImage(new PalyerViewScreenshot { FilePath = player }));
            Assert.True(File.Exists(producers) && File.Exists(player));
        }

        /// <summary>
        /// One GetTotalFrame on the second manager makes both disposedCalls and _completed 1. After
        /// Dispose, this manager's GetTotalFrame and seek bring _completed to 3 while disposedCalls
        /// stays 1, and the only PRE_SEEK is 60, so the seek to 50 never went out.
        /// </summary>
        [Fact]
        public void CommandCompleted_ReachesListenersUntilDispose_WhichAlsoStopsTheSeekWorker()
        {
            var disposed = new PreviewManager(EPort.Preview);
            int disposedCalls = 0;
            disposed.AddPreviewEvent("disposed", status => { }, progress => { }, () => Interlocked.Increment(ref disposedCalls));
            disposed.GetTotalFrame();
            WaitFor(() => disposedCalls == 1 && _completed == 1);
            Assert.True(disposed.IsCommandComplete());

            disposed.Dispose();
            disposed.Seek(new SeekModel { Frame = 50 });
            _manager.GetTotalFrame();
            var done = new ManualResetEventSlim();
            _manager.Seek(new SeekModel { Frame = 60, Complete = done.Set });

            Assert.True(done.Wait(5000));
            WaitFor(() => _completed == 3);
            Assert.Equal(1, disposedCalls);
            Assert.Equal(new[] { 60 }, Contents("PRE_SEEK").Select(content => (int)content["Position"]));
        }
    }
}
