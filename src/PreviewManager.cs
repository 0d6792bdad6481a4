/*
 * Drives a playback engine in another process over IPC, addressed by one EPort, and keeps a local
 * copy of its play status, current frame and last-frame index. Commands for opening, playing,
 * pausing, stopping, stepping, seeking, resizing, full screen, volume and project reset, load and
 * save are built as CommandModel objects and sent through the shared IPCContainer. A 50 ms timer
 * polls the engine position while playing. Seeks pass through a NewestStack worker and progress
 * reports through a NewestQueue worker, which deliver to handlers registered per source name.
 * Frames are indexed so that _totalFrame is the last frame and _totalFrame + 1 marks the end of
 * the movie.
 */
using MovieMaker.Common.Utls;
using MovieMaker.DependencyInjection;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;
using MovieMaker.PreviewService.Models;
using MovieMaker.Communication;
using MovieMaker.Communication.ITF;
using MovieMaker.Models;
using MovieMaker.Models.Interfaces;
using MovieMaker.Models.JsonModels;
using MovieMaker.Models.Model;
using MovieMaker.Models.Model.EnumType;
using MovieMaker.Models.Model.FullScreen;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using Timer = System.Timers.Timer;

namespace MovieMaker.PreviewService
{
    public class PreviewManager : IDisposable
    {
        /// <summary>
        /// Mirrors the engine state. Pause, Stop and DragStart write it directly, and only
        /// SetPlayStatus also starts or stops the progress timer.
        /// </summary>
        PlayStatus _status;

        /// <summary>
        /// Stays -1 until GetTotalFrame or UpdateTotalFrame runs, and the timer does no polling
        /// while it is -1. After either call it is at least 0.
        /// </summary>
        int _totalFrame = -1;
        /// <summary>
        /// Guards creation of new entries in GetPreviewEvent.
        /// </summary>
        object _lockObject = new object();
        /// <summary>
        /// Ranges from 0 to _totalFrame + 1. For example, with 100 frames the last index is 99 and
        /// 100 means playback reached the end.
        /// </summary>
        int _currentFrame;
        ILog _logger;
        IPCContainer _ipcContainer;
        /// <summary>
        /// Selects which engine receives every command, and OnCommandCompleted ignores completions
        /// for other ports.
        /// </summary>
        EPort _ePort;
        System.Threading.Timer _Timer;
        /// <summary>
        /// Its ticks run PlayProgressTimer. SetPlayStatus starts it only on a change into PLAY.
        /// </summary>
        Timer _playTimer;
        /// <summary>
        /// Only decides the type of the main track built in CreateMainTrack.
        /// </summary>
        bool _isVideOnly;
        /// <summary>
        /// Flipped on each SwitchFullScreen call, so calls must alternate between entering and
        /// leaving full screen.
        /// </summary>
        bool _isFullScreen;

        /// <summary>
        /// Keyed by source name, one PreviewEvent per subscriber. It is read by the status,
        /// progress and command-completed notifications.
        /// </summary>
        ConcurrentDictionary<string, PreviewEvent> _dicPreviewEvent;

        /// <summary>
        /// Holds pending seek requests for the SeekPreSeekEvent worker.
        /// </summary>
        NewestStack<SeekModel> _seekStack;

        /// <summary>
        /// Holds progress reports for the DoNotifyProgressQueue worker.
        /// </summary>
        NewestQueue<PlayProgressInfo> _notifyProgressQueue;

        /// <summary>
        /// Cached view size, written by OpenMovie, SetAspectRatio and ResizeWin. ResizeWin compares
        /// against it and ClearProject reuses it.
        /// </summary>
        int _width;
        int _height;
        string _profile;//0.5,0.8,1
        /// <summary>
        /// The profile actually sent to the engine. It equals _profile for 16:9, and otherwise has
        /// the ratio appended by CombineProfile.
        /// </summary>
        string _ratioProfile;
        /// <summary>
        /// Set by DragStart and copied into every progress report. It is cleared by the next status
        /// notification.
        /// </summary>
        bool _isDragStart;

        /// <summary>
        /// 当前播放状态  播放 暂停 停止
        /// </summary>
        public PlayStatus Status
        {
            get { return _status; }
            // Writes only the field: the progress timer is not started or stopped and no
            // subscriber is notified.
            set { _status = value; }
        }

        /// <summary>
        /// 总帧数
        /// </summary>
        public int TotalFrame
        {
            get { return _totalFrame; }
            // Stored as given, with no clamping. Elsewhere the value is the engine's frame count
            // minus one.
            set { _totalFrame = value; }
        }

        /// <summary>
        /// 当前位置
        /// </summary>
        public int CurrentFrame
        {
            get { return _currentFrame; }
            set { _currentFrame = value; }
        }

        /// <summary>
        /// Init resolves its services from the running WPF Application, so the object must be built
        /// after Application.Current exists.
        /// </summary>
        public PreviewManager(EPort ePort, bool isVideOnly = false)
        {
            _isVideOnly = isVideOnly;
            _ePort = ePort;
            Init();
        }

        /// <summary>
        /// 获取当前进度帧数
        /// </summary>
        /// <returns></returns>
        public int GetCurrentFrame()
        {
            // Returns the cached value with no IPC call.
            return _currentFrame;
        }

        /// <summary>
        /// 获取Producer中的当前帧
        /// </summary>
        /// <returns></returns>
        public int GetCppCurrentFrame()
        {
            // Asks the engine synchronously, so it can differ from the cached frame during
            // playback or a pending seek.
            return GetCurrentPos();
        }

        /// <summary>
        /// 启动消费者线程，这个线程是输出视频线程
        /// </summary>
        /// <returns></returns>
        public bool StartConsumer()
        {
            // Returns the engine's reply as a boolean, false meaning the engine reported failure.
            var command = _ipcContainer.BuildCommand(MovieCommand.START_MOVIECONSUMER, "");
            var response = _ipcContainer.Send(_ePort, command);
            return response.ToBoolean();
        }

        /// <summary>
        /// 停止消费者线程
        /// </summary>
        /// <returns></returns>
        public bool StopConsumer()
        {
            var command = _ipcContainer.BuildCommand(MovieCommand.STOP_MOVIECONSUMER, "");
            var response = _ipcContainer.Send(_ePort, command);
            return response.ToBoolean();
        }

        /// <summary>
        /// 播放/继续播放
        /// </summary>
        public void Play()
        {
            // When starting from any other state, the total frame count is refreshed first so the
            // timer has a valid end. SetPlayStatus then starts the timer and notifies subscribers.
            // When already playing, only the play command is resent.
            if (_status != PlayStatus.PLAY)
            {
                GetTotalFrame();
                SendPlayCommand();
                SetPlayStatus(PlayStatus.PLAY);
            }
            else
            {
                SendPlayCommand();
            }
        }

        /// <summary>
        /// 暂停
        /// </summary>
        /// <param name="notifyStatus"></param>
        /// <returns></returns>
        public bool Pause(bool notifyStatus = true, Action execFinish = null)
        {
            // When not playing, nothing is sent and false is returned, but execFinish still runs,
            // so callers can rely on it being called either way.
            if (_status != PlayStatus.PLAY)
            {
                execFinish?.Invoke();
                return false;
            }

            // The status is set before the command is sent, so a timer tick already in flight sees
            // PAUSE and its report is dropped by DoNotifyProgressQueue. The timer keeps running,
            // but its ticks do nothing while the status is not PLAY.
            _status = PlayStatus.PAUSE;
            bool valueResult = SendPauseCommand();
            // The callback runs on the progress worker after every subscriber has received the
            // paused position. The status notification therefore follows the final progress
            // report.
            NotifyCurrentPoint(() =>
            {
                if (notifyStatus)
                    NotifyPlayStatusChanged();

                execFinish?.Invoke();
            });//停止播放时 需要设置当前位置

            return valueResult;
        }

        //通知拖动开始，发送暂停命令
        public void DragStart()
        {
            // Only acts while playing. The pause is sent without waiting for a reply so a drag is
            // not blocked, and no status notification is raised.
            if (_status != PlayStatus.PLAY)
                return;
            _isDragStart = true;
            _status = PlayStatus.PAUSE;

            SendPauseCommandAsync();
        }

        private void NotifyCurrentPoint(Action notifyFinish)
        {
            // Performs a synchronous position read, so the cached frame matches the engine before
            // the report is queued.
            _currentFrame = GetCurrentPos();
            NotifyProgressChanged("", _currentFrame, notifyFinish);
        }

        /// <summary>
        /// 发送停止播放命令 这是一个异步命令 开启TimeOut会失败
        /// </summary>
        /// <returns></returns>
        private bool SendPauseCommand()
        {
            CommandModel cmd = new CommandModel()
            {
                IsPlayControl = true,
                IsBatchUpdate = false,
                IsTimeControl = false
            };

            cmd.Add(MovieCommand.PAUSE_PLAYBACK, null);
            // The reply is the only result reported to Pause, and the local status has already
            // changed whatever it says.
            var response = _ipcContainer.Send(_ePort, cmd);
            return response.ToBoolean();
        }

        //异步发送命令
        private void SendPauseCommandAsync()
        {
            CommandModel cmd = new CommandModel()
            {
                IsPlayControl = true,
                IsBatchUpdate = false,
                IsTimeControl = false
            };

            cmd.Add(MovieCommand.PAUSE_PLAYBACK, null);
            // Sent without waiting and with no reply callback, so the outcome is not observed.
            _ipcContainer.SendAsync(_ePort, cmd, null);
        }

        /// <summary>
        /// 在播放前 清空播放目标
        /// </summary>
        /// <returns></returns>
        public bool PreReset()
        {
            // The status becomes CLEAR and subscribers are notified even when the engine reports
            // failure.
            var ncmd = _ipcContainer.BuildCommand(MovieCommand.REFRESH_UI, null, true);
            bool result =  _ipcContainer.Send(_ePort, ncmd).ToBoolean();
            SetPlayStatus(PlayStatus.CLEAR);
            return result;
        }

        /// <summary>
        /// 停止播放
        /// </summary>
        public bool Stop(Action execFinish = null)
        {
            // Returns at once when already stopped at frame 0, still running execFinish.
            if (_currentFrame == 0 && _status == PlayStatus.CLEAR)
            {
                execFinish?.Invoke();
                return true;
            }

            // Written directly, so the timer is not stopped, but it stays idle because the status
            // is not PLAY.
            _status = PlayStatus.CLEAR;

            var command = new CommandModel()
            {
                IsPlayControl = true,
                IsBatchUpdate = false,
                IsTimeControl = false
            };

            command.Add(MovieCommand.STOP_PLAYBACK, null);
            var response = _ipcContainer.Send(_ePort, command);
            var result = response.ToBoolean();

            const int frame = 0;
            // _currentFrame becomes 0 only inside the callback, after subscribers have seen frame
            // 0. Until the queue reaches this report, GetCurrentFrame still returns the old
            // position.
            NotifyProgressChanged("", frame, () =>
            {
                _currentFrame = frame;
                NotifyPlayStatusChanged();
                execFinish?.Invoke();
            });//停止播放时 需要设置当前位置
            return result;
        }

        /// <summary>
        /// 后退一帧 播完时显示最后一帧
        /// </summary>
        public bool UpFrame(Action execFinish = null)
        {
            // Already at the first frame, so no command is sent.
            if (_currentFrame == 0)
            {
                execFinish?.Invoke();
                return true;
            }

            bool result = true;
            // Pausing through SetPlayStatus stops the timer, so no tick can overwrite the stepped
            // position.
            if (_status == PlayStatus.PLAY)
            {
                SendPauseCommand();
                SetPlayStatus(PlayStatus.PAUSE);
            }

            // The end state is left locally without a command, because the engine is still parked
            // on the last frame. For example, with last index 99 and current frame 100, the frame
            // becomes 99.
            if (_currentFrame == _totalFrame + 1)
            {
                _currentFrame = _totalFrame;
            }
            else
            {
                var command = new CommandModel()
                {
                    IsPlayControl = true,
                    IsBatchUpdate = false,
                    IsTimeControl = false
                };

                command.Add(MovieCommand.UP_FRAME, null);
                var response = _ipcContainer.Send(_ePort, command);

                result = response.ToBoolean();
                // The new position is read back from the engine instead of decremented, so the
                // cache follows what the engine actually shows.
                _currentFrame = GetCurrentPos();
            }

            NotifyProgressChanged("", _currentFrame, () =>
            {
                execFinish?.Invoke();
            });

            return result;
        }

        /// <summary>
        /// 前进一帧
        /// </summary>
        public bool NextFrame(Action execFinish = null)
        {
            bool result = true;
            // Same pause handling as UpFrame, so a step while playing leaves the player paused.
            if (_status == PlayStatus.PLAY)
            {
                SendPauseCommand();
                SetPlayStatus(PlayStatus.PAUSE);
            }

            //在最后一帧时 帧数移到结尾
            if (_currentFrame == _totalFrame)
            {
                // Stepping past the last frame only moves the cache to the end marker. For
                // example, 99 becomes 100 with last index 99, and no NEXT_FRAME is sent.
                _currentFrame = _totalFrame + 1;
            }
            else
            {
                var command = new CommandModel()
                {
                    IsPlayControl = true,
                    IsBatchUpdate = false,
                    IsTimeControl = false
                };

                command.Add(MovieCommand.NEXT_FRAME, null);
                var response = _ipcContainer.Send(_ePort, command);

                result = response.ToBoolean();
                _currentFrame = GetCurrentPos();
            }

            NotifyProgressChanged("", _currentFrame, () =>
            {
                execFinish?.Invoke();
            });

            return result;
        }

        /// <summary>
        /// 打开视频文件
        /// </summary>
        /// <param name="wndHanle">播放窗口句柄</param>
        /// <param name="playSize">播放尺寸</param>
        /// <param name="fullScreenBound">全屏边界</param>
        /// <param name="profile">配置</param>
        public bool OpenMovie(int wndHanle, Size playSize, Size fullScreenBound, string profile)
        {
            // Opening resets _ratioProfile to the base profile, so an aspect ratio set for an
            // earlier movie does not carry over.
            _width = playSize.Width;
            _height = playSize.Height;
            _profile = profile;
            _ratioProfile = _profile;

            var content = new OpenMovieContent
            {
                Profile = _ratioProfile,
                WindowID = wndHanle,
                Width = _width,
                Height = _height,
                CachePath = PathUtils.CachePath
            };

            var command = new CommandModel()
            {
                IsPlayControl = false,
                IsBatchUpdate = false,
                IsTimeControl = false
            };

            command.Add(MovieCommand.OPEN_MOVIE, content);
            var response = _ipcContainer.Send(_ePort, command);
            var result = response.ToBoolean();
            // The full-screen bound is sent only after a successful open and only when both
            // dimensions are non-zero. In that case the method returns the bound command's result.
            if (result && fullScreenBound.Width != 0 && fullScreenBound.Height != 0)
                result = SendFullScreenBound(fullScreenBound.Width, fullScreenBound.Height);
            return result;

        }

        public bool SetAspectRatio(int width, int height, int ratioX, int ratioY)
        {
            // Updating the cache here means a later ResizeWin with the same size is skipped unless
            // forced.
            _width = width;
            _height = height;
            _ratioProfile = CombineProfile(ratioX, ratioY);

            var command = new CommandModel()
            {
                IsPlayControl = true,
                IsBatchUpdate = false,
                IsTimeControl = false
            };

            var content = new AspectRatioContent
            {
                Width = _width,
                Height = _height,
                Profile = _ratioProfile
            };
            command.Add(MovieCommand.UPDATE_VIEW_SIZE, content);
            return _ipcContainer.Send(_ePort, command).ToBoolean();
        }

        private string CombineProfile(int ratioX, int ratioY)
        {
            // 16:9 uses the base profile unchanged. Any other pair appends both numbers: a base
            // "p" with 4 and 3 gives "p_4_3".
            if (ratioX == 16 && ratioY == 9)
                return _profile;

            return $"{_profile}_{ratioX}_{ratioY}";
        }

        /// <summary>
        /// 调整窗口大小
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public bool ResizeWin(int width, int height,bool forcRefresh=false)
        {
            // An unchanged size sends nothing and counts as success. forcRefresh resends it
            // anyway.
            if (!forcRefresh && _width == width && _height == height)
            {
                return true;
            }

            _width = width;
            _height = height;

            var content = new ResizeWin
            {
                Width = _width,
                Height = _height
            };

            var ncmd = new CommandModel()
            {
                IsPlayControl = true,
                IsBatchUpdate = false,
                IsTimeControl = false
            };

            ncmd.Add(MovieCommand.RESIZE_PLAY_WIN, content);
            return _ipcContainer.Send(_ePort, ncmd).ToBoolean();
        }

        /// <summary>
        /// 到指定位置
        /// </summary>
        /// <param name="seekModel"></param>
        public void Seek(SeekModel seekModel)
        {
            int frame = seekModel.Frame;
            bool forcRefresh = seekModel.ForcRefresh;
            // The clamp only feeds the no-op check: a negative target while at frame 0 does
            // nothing unless forced.
            if (frame < 0)
            {
                frame = 0;
            }

            if (frame == _currentFrame && !forcRefresh)
            {
                return;
            }

            _Seek(seekModel);
            
            // After a seek during playback, play is resent so the engine continues from the new
            // spot.
            if (_status== PlayStatus.PLAY)
            {
                SendPlayCommand();
            }
        }

        /// <summary>
        /// 只更新Model UI
        /// </summary>
        /// <param name="seekModel"></param>
        private void _Seek(SeekModel seekModel)
        {
            // The cache takes the requested frame at once, before the engine has moved.
            int frame = seekModel.Frame;
            _currentFrame = frame;
            // Past the end, the cache becomes the end marker. The engine is moved to the last
            // frame only if it is still before it. For example, with last index 99 and a request
            // of 150, an engine at 40 is sent to 99, while an engine already at 99 gets no seek.
            if (frame > _totalFrame)
            {
                if (GetCurrentPos() < _totalFrame)
                {
                    frame = _totalFrame;
                }
                else
                {
                    frame = _totalFrame + 1;
                }

                _currentFrame = _totalFrame + 1;
            }

            if (frame <= _totalFrame)
            {
                seekModel.Frame = frame;
                //执行最近的命令 其他命令放弃
                _seekStack?.PopAll().ForEach(t =>
                {
                    t.Complete?.BeginInvoke(null,t);
                });
                //工作队列
                _seekStack?.Push(seekModel, true);
            }
            // The report is not marked as playing, so it reaches subscribers in any state.
            // SourceId and Tag let a subscriber recognize its own seek.
            NotifyProgressChanged(seekModel.SourceId, _currentFrame, null,false, seekModel.Tag);
        }

        /// <summary>
        /// 切换全屏
        /// </summary>
        /// <param name="playHandle">绑定全屏的播放句柄</param>
        public bool SwitchFullScreen(int playHandle, int width, int height,int frame)
        {
            // The flag flips before the send and stays flipped whatever the engine replies. The
            // current ratio profile and the given frame go with it so the new window resumes
            // there.
            _isFullScreen = !_isFullScreen;

            var fullinstruction = new FullScreenInstruction
            {
                FullScreen = _isFullScreen,
                Profile = _ratioProfile,
                WindowID = playHandle,
                Width = width,
                Height = height,
                Position = frame
            };

            var ncmd = new CommandModel()
            {
                IsPlayControl = true,
                IsBatchUpdate = false,
                IsTimeControl = false
            };
            ncmd.Add(MovieCommand.FULLSCREEN, fullinstruction);

            var cmd = new CommandModel();
            cmd.Combine(ncmd, forcAdd: true);
            return _ipcContainer.Send(_ePort, cmd).ToBoolean();

        }

        public bool SetVolume(double volume)
        {
            // The level is sent as text from double.ToString(), which follows the current culture.
            var content = new VolumeContent
            {
                Volume = volume.ToString()
            };

            var command = new CommandModel()
            {
                IsPlayControl = true,
                IsBatchUpdate = false,
                IsTimeControl = false
            };

            command.Add(MovieCommand.SET_MASTER_VOL_LEVEL, content);
            return _ipcContainer.Send(_ePort, command).ToBoolean();
        }

        /// <summary>
        /// Registering the same source again replaces all three handlers on the existing entry
        /// instead of adding a second one.
        /// </summary>
        public void AddPreviewEvent(string source, Action<PlayStatus> statusChange,
            Action<PlayProgressInfo> progressChanged, Action commandCompleted)
        {
            //commandCompleted 为了使预览先于命令完全事件
            PreviewEvent preEvent = GetPreviewEvent(source);
            preEvent.PlayStatusChange = statusChange;
            preEvent.PlayProgressChanged = progressChanged;
            preEvent.CommandCompleted = commandCompleted;
        }

        public void RemovePreviewEvent(string source)
        {
            PreviewEvent removeEvent;
            // Removing an unknown source does nothing.
            _dicPreviewEvent.TryRemove(source, out removeEvent);
        }

        public bool SendFullScreenBound(int width, int height)
        {
            var fullBound = new FullScreenBound
            {
                Width = width,
                Height = height
            };

            var ncmd = new CommandModel()
            {
                IsPlayControl = true,
                IsBatchUpdate = false,
                IsTimeControl = false
            };

            ncmd.Add(MovieCommand.SET_FULLSCREEN_WIN_BOUND, fullBound);

            return _ipcContainer.Send(_ePort, ncmd).ToBoolean();
        }

        /// <summary>
        /// 预播放
        /// </summary>
        /// <returns></returns>
        public bool PrePlay(int width, int height, int position = 0, bool autoPlay = false)
        {
            var content = new RePlayContent
            {
                Width = width,
                Height = height,
                Position = position,
                AutoPlay = autoPlay
            };

            var ncmd = new CommandModel()
            {
                IsPlayControl = true,
                IsBatchUpdate = false,
                IsTimeControl = false
            };

            // The cache moves to the start position before the command is sent, whatever the
            // result.
            CurrentFrame = position;
            ncmd.Add(MovieCommand.PREPLAY, content);

            return _ipcContainer.Send(_ePort, ncmd).ToBoolean();
        }

        /// <summary>
        /// 设置播放状态并启停计时器
        /// </summary>
        /// <param name="status"></param>
        private void SetPlayStatus(PlayStatus status, bool notifyStatus=true)
        {
            // The timer starts only on a change into PLAY, so a repeated PLAY leaves it alone.
            // Every other status stops it.
            if (status == PlayStatus.PLAY)
            {
                if(_status!=status)
                    _playTimer.Start();
            }
            else
                _playTimer.Stop();

            _status = status;

            if(notifyStatus)
                NotifyPlayStatusChanged();
        }

        /// <summary>
        /// 通知播放状态更改
        /// </summary>
        private void NotifyPlayStatusChanged()
        {
            // Clearing the drag flag here ends the drag marking on progress reports. Handlers run
            // synchronously on the caller's thread, in dictionary order.
            _isDragStart = false;
            foreach (var pair in _dicPreviewEvent)
            {
                pair.Value.PlayStatusChange(_status);
            }
        }

        //无具体消息只是触发相应时间
        private void BeginNotifyPlayStatus(IAsyncResult ia)
        {
            (ia.AsyncState as Action<PlayStatus>)?.EndInvoke(ia);
        }

        /// <summary>
        /// 获取总帧数
        /// </summary>
        /// <returns></returns>
        public int GetTotalFrame()
        {
            var command = new CommandModel
            {
                IsPlayControl = false,
                IsBatchUpdate = false,
                IsTimeControl = true
            };

            command.Add(MovieCommand.GET_TOTAL_FRAME, null);
            var response = _ipcContainer.Send(_ePort, command);


            // The engine reports a count, stored as the last index. For example, 250 gives 249,
            // and a reply of 0 gives -1, which is clamped to 0.
            _totalFrame = response.ToInt() - 1;//返回的为总帧数 需要-1
            if (_totalFrame < 0)
            {
                _totalFrame = 0;
            }
            return _totalFrame;
        }
        /// <summary>
        /// Counts requests sent by UpdateTotalFrame that have not yet been answered.
        /// </summary>
        private int _pendingTotalFrameRequests;// 在总帧数不一致时用来获取最后一次的总帧数

        /// <summary>
        /// 更新总帧数
        /// </summary>
        /// <returns></returns>
        public void UpdateTotalFrame(int seekFrame=-1, object tag = null)
        {
            /*超高框架在第一次+字幕可能出现 更新速度慢于seek 使用_pendingTotalFrameRequests解决这一问题*/
            if (seekFrame < 0)
            {
                seekFrame = 0;
            }

            var command = new CommandModel
            {
                IsPlayControl = false,
                IsBatchUpdate = false,
                IsTimeControl = true
            };
            command.Add(MovieCommand.GET_TOTAL_FRAME, null);
            // Incremented before sending, so a fast reply cannot bring the counter to zero too
            // early.
            Interlocked.Increment(ref _pendingTotalFrameRequests);
            _ipcContainer.SendAsync(_ePort, command, (msg) =>
            {
                const string sourceId= "UpdateTotalFrame";
                int totalFrame = msg.ToInt() - 1;//返回的为总帧数 需要-1
                // A seek target beyond the new last index is pulled back to it.
                if (seekFrame > totalFrame)
                {
                    seekFrame = totalFrame;
                }
                
                //得到的最后一次总帧数 seek到这一帧
                if (Interlocked.Decrement(ref _pendingTotalFrameRequests) <= 0)
                {
                    _totalFrame = totalFrame;
                    if (_totalFrame < 0)
                    {
                        _totalFrame = 0;
                    }
                    // Goes through _Seek, so older pending seeks are dropped and subscribers get a
                    // report tagged with this source id.
                    _Seek(new SeekModel
                    {
                        SourceId = sourceId,
                        Frame = seekFrame,
                        Tag = tag,
                    });
                }
            });
        }

        public bool IsCommandComplete()
        {
           // Delegates to the container for this engine's port.
           return _ipcContainer.IsCommandComplete(_ePort);
        }

        /// <summary>
        /// 发送开始播放命令 这是一个异步命令 开启TimeOut会失败
        /// </summary>
        private void SendPlayCommand()
        {
            var command = new CommandModel()
            {
                IsPlayControl = true,
                IsBatchUpdate = false,
                IsTimeControl = false
            };

            command.Add(MovieCommand.START_PLAYBACK, null);
            // The reply is not read, so a failed start is not detected here.
            _ipcContainer.Send(_ePort, command);
        }

        private void Init()
        {
            _logger = System.Windows.Application.Current.GetService<ILog>();
            _ipcContainer = System.Windows.Application.Current.GetService<IPCContainer>();
            // The dictionary must exist before the completion callback is registered, because
            // OnCommandCompleted iterates it.
            _dicPreviewEvent = new ConcurrentDictionary<string, PreviewEvent>();
            _ipcContainer.RegisterCommandCompleted(OnCommandCompleted);
            SetPlayProgressTimer();
            SetNewestQueue();
            // Runs after the timer is created, since SetPlayStatus stops it. The initial CLEAR
            // notification reaches no one because no handler is registered yet.
            SetPlayStatus(PlayStatus.CLEAR);
        }

        private void OnCommandCompleted(EPort ePort)
        {
            // The container reports completions for all ports, so only this engine's completions
            // are forwarded.
            if (ePort == _ePort)
            {
                foreach (var pair in _dicPreviewEvent)
                {
                    // Each CommandCompleted handler is started asynchronously through delegate
                    // BeginInvoke, so they do not run in order with the caller.
                    pair.Value.CommandCompleted?.BeginInvoke(null, null);
                }
            }
        }

        private void SetPlayProgressTimer()
        {
            // System.Timers.Timer raises Elapsed on thread-pool threads, so ticks can overlap when
            // a position query takes longer than 50 ms.
            _playTimer = new Timer(50);
            _playTimer.Elapsed += PlayProgressTimer;
        }

        private void SetNewestQueue()
        {
            // Seek requests pushed by _Seek are sent by SeekPreSeekEvent. Reports pushed by
            // NotifyProgressChanged are delivered by DoNotifyProgressQueue. Each holds 10 items.
            _seekStack = new NewestStack<SeekModel>(10);
            _seekStack.AddWorkEvent(SeekPreSeekEvent);
            _seekStack.Start();
            

            _notifyProgressQueue = new NewestQueue<PlayProgressInfo>(10);
            _notifyProgressQueue.AddWorkEvent(DoNotifyProgressQueue);
            _notifyProgressQueue.Start();
        }
        
        private void SeekPreSeekEvent(SeekModel seekModel)
        {
            int frame = seekModel.Frame;
            // A target beyond the current last index is skipped, and its Complete callback is not
            // invoked here.
            if (frame > TotalFrame)
                return;

            SendSeekCommand(frame);
            // Complete is fired only after the synchronous seek command returns.
            seekModel.Complete?.BeginInvoke(null, seekModel);
        }

        private bool SendSeekCommand(int frame)
        {
            var content = new PreSeekContent
            {
                Position = frame
            };

            var ncmd = new CommandModel()
            {
                IsPlayControl = true,
                IsBatchUpdate = false,
                IsTimeControl = true,
                RecodeCommand = false
            };

            // Command recording is turned on only when the configuration reports debug mode.
            if (ConfigUtl.Instance.IsDebug())
            {
                ncmd.RecodeCommand = true;
            }
            ncmd.Add(MovieCommand.PRE_SEEK, content);
            return _ipcContainer.Send(_ePort, ncmd).ToBoolean();
        }

        //更新播放条和时间
        private void PlayProgressTimer(object sender, EventArgs e)
        {
            try
            {
                // Exceptions are logged instead of rethrown, so a failed poll does not escape the
                // timer thread.
                if (_status == PlayStatus.PLAY && _totalFrame != -1)
                    UpdateCurrentFrame();
            }
            catch (Exception exception)
            {
                _logger.Log(LogType.ERROR, "PlayProgressTimer Error.", exception);
            }
        }

        private void UpdateCurrentFrame()
        {
            // Checked again after the round trip, because Pause or Stop may run on another thread
            // while the position is fetched.
            if (_status != PlayStatus.PLAY)
                return;

            int frame = GetCurrentPos();
            //获取完成后可能已不在播放状态
            if (_status != PlayStatus.PLAY)
                return;

            // Compares the previous cached frame, not the fresh reading. With last index 99, the
            // tick that reads 99 reports 99, and the next tick reports the end marker 100.
            if (_currentFrame >= _totalFrame)
            {
                frame = _totalFrame + 1;
            }

            _currentFrame = frame;
            // Marked as playing, so DoNotifyProgressQueue drops it if playback stopped before
            // delivery.
            NotifyProgressChanged("", frame,null, true);
        }

        /// <summary>
        /// 获取拼接序列当前播放的帧数
        /// </summary>
        /// <returns></returns>
        private int GetCurrentPos()
        {
            var command = new CommandModel
            {
                IsPlayControl = false,
                IsBatchUpdate = false,
                IsTimeControl = true,
                RecodeCommand = false
            };

            command.Add(MovieCommand.GET_CURRENT_POS, null);
            var response = _ipcContainer.Send(_ePort, command);

            // A synchronous round trip on every call, including each timer tick.
            return response.ToInt();
        }
        

        /// <summary>
        /// 通知播放进度更改
        /// </summary>
        /// <param name="frame"></param>
        private void NotifyProgressChanged(string source, int frame, Action notifyFinish = null, bool isPlaying=false, object tag=null)
        {
            // The last index is turned back into a count: 99 gives 100. A last index of 0 reports
            // 0, so a one-frame movie shows the same total as an empty one.
            int totalFrame = TotalFrame == 0 ? 0 : TotalFrame + 1;
            var progressInfo = new PlayProgressInfo
            {
                CurrentFrameNo = frame,
                TotalFrameNo = totalFrame,
                CurrentTimeStr = FrameUtil.ConvertToFrameString(frame),
                TotalTimeStr = FrameUtil.ConvertToFrameString(totalFrame),
                Source = source,
                NotifyFinish = notifyFinish,
                IsPlaying=isPlaying,
                IsDragStart=_isDragStart,
                Tag=tag
            };
            

            // Delivery happens later on the queue worker, not on the calling thread.
            _notifyProgressQueue.Push(progressInfo);
        }

        /// <summary>
        /// 停止状态下 进度改变 自动恢复状态
        /// </summary>
        /// <param name="progressInfo"></param>
        private void DoNotifyProgressQueue(PlayProgressInfo progressInfo)
        {
            // Only timer reports carry IsPlaying, and they have no NotifyFinish, so dropping them
            // skips no callback.
            if (_status != PlayStatus.PLAY && progressInfo.IsPlaying)
                return;

            foreach (var pair in _dicPreviewEvent)
            {
                pair.Value.PlayProgressChanged?.Invoke(progressInfo);
            }

            // Runs after every subscriber has seen the report, which lets Pause, Stop and the step
            // methods order their follow-up work.
            progressInfo?.NotifyFinish?.Invoke();
        }

        private void BeginNotifyProgress(IAsyncResult ia)
        {
            (ia.AsyncState as Action<PlayProgressInfo>)?.EndInvoke(ia);
        }

        #region project

        /// <summary>
        /// 清理工程
        /// </summary>
        /// <param name="audioTrack">是否创建音轨</param>
        /// <param name="attachTrackCount">创建轨道数量</param>
        /// <returns></returns>
        public bool ClearProject(bool audioTrack, int attachTrackCount=9, string halign="", string valign="", bool replay=true)
        {
            // The status changes locally only: no pause command is sent, but the timer stops and
            // subscribers are notified.
            if (_status == PlayStatus.PLAY)
            {
                SetPlayStatus(PlayStatus.PAUSE);
            }

            // Its result is not checked. The return value reflects only PrePlay, or true when
            // replay is false.
            CreateEmptyTrack(audioTrack, attachTrackCount,halign,valign);
            bool result=true;
            if(replay)
                result = PrePlay(_width, _height, 0);
            return result;
        }

        /// <summary>
        /// 加载工程
        /// </summary>
        /// <param name="projectFile">项目的文件名</param>
        /// <returns></returns>
        public bool LoadProject(string projectFile)
        {
            var content = new ProjectContent
            {
                FileName = projectFile
            };

            var ncmd = _ipcContainer.BuildCommand(MovieCommand.LOAD_PROJECT, content);
            // Returns the engine's reply as a boolean.
            return _ipcContainer.Send(_ePort, ncmd).ToBoolean();
        }

        /// <summary>
        /// 保存工程
        /// </summary>
        /// <param name="projectFile">项目的文件名</param>
        /// <returns></returns>
        public bool SaveProject(string projectFile)
        {
            var content = new ProjectContent
                          {
                              FileName = projectFile
                          };

            var ncmd = _ipcContainer.BuildCommand(MovieCommand.SAVE_PROJECT, content);
            return _ipcContainer.Send(_ePort, ncmd).ToBoolean();
        }

        /// <summary>
        /// 截图
        /// </summary>
        /// <param name="screenshot">截图参数</param>
        /// <returns></returns>
        public bool Screenshot(ProducersScreenshot screenshot)
        {
            // The screenshot options go to the engine as they are, and the engine's reply becomes
            // the result.
            var ncmd = _ipcContainer.BuildCommand(MovieCommand.SCREENSHOT, screenshot,true);
            return _ipcContainer.Send(_ePort, ncmd).ToBoolean();
        }
        public bool TakePalyerViewImage(PalyerViewScreenshot screenshot)
        {
            var ncmd = _ipcContainer.BuildCommand(MovieCommand.TAKE_PALYER_VIEW_IMAGE, screenshot, true);
            return _ipcContainer.Send(_ePort, ncmd).ToBoolean();
        }

        /// <summary>
        /// 创建空白的轨道信息
        /// </summary>
        public void CreateEmptyTrack(bool audioTrack, int attachTrackCount = 9, string halign = "", string valign = "")
        {
            // Everything is sent as one multi-action command: a project reset, main track Track0,
            // optional audio tracks, attach tracks Track1 to TrackN, then TrackTransition. Each
            // track is added before any transition that refers to it.
            var multActions = new List<IAction> { };
            multActions.Add(new JsonActionBase(MovieCommand.RESET_PROJECT));
            multActions.Add(CreateMainTrack());

            if (audioTrack)
            {
               multActions.AddRange(CreateAudioTrack());
            }

            for (int attachIndex = 1; attachIndex <= attachTrackCount; attachIndex++)
            {
                var attachID = string.Format("Track{0}", attachIndex);
                multActions.AddRange(CreateAttachTrack(attachID,halign,valign));

                // Each attach track gets an audio mix with every lower-numbered track. For
                // example, with a count of 2, Track1 mixes with Track0, and Track2 mixes with
                // Track0 and Track1.
                for (int aIndex = 0; aIndex < attachIndex; aIndex++)
                {
                    var aID = string.Format("Track{0}", aIndex);
                    var content = CreateAudioTrackTransition(attachID, aID, 0);
                    multActions.Add(new JsonActionBase(MovieCommand.ADD_TRANSITION, content));
                }
            }

            // Built without alignment and after the loop, so it gets no mixes with the other
            // attach tracks.
            multActions.AddRange(CreateAttachTrack("TrackTransition"));
            var ncmd = _ipcContainer.BuildMultActionCommand(multActions);
            // The reply is ignored.
            _ipcContainer.Send(_ePort, ncmd);
        }

        /// <summary>
        /// 创建主轨道
        /// </summary>
        /// <returns></returns>
        private JsonActionBase CreateMainTrack()
        {
            TrackType trackType = TrackType.Video;
            // A manager built with isVideOnly uses the VideoOnly type for the main track.
            if (_isVideOnly)
                trackType = TrackType.VideoOnly;

            var content = new AddTrackContent(trackType, "Track0", true);
            return new JsonActionBase(MovieCommand.ADD_TRACK, content);
        }

        private List<JsonActionBase> CreateAudioTrack()
        {
            List<JsonActionBase> resultList = new List<JsonActionBase>();
            // AudioTrack0 goes through the helper with level 0. AudioTrack1 below uses the
            // constructor directly, so its Level keeps the type's default.
            var collectTrackContent = AddTrackContent(TrackType.Audio, "AudioTrack0", 0);
            resultList.Add(new JsonActionBase(MovieCommand.ADD_TRACK, collectTrackContent));

            var collectContent = CreateAudioTrackTransition("Track0", collectTrackContent.ID, 0);//吸收音频的参数，2次创建
            resultList.Add(new JsonActionBase(MovieCommand.ADD_TRANSITION, collectContent));

            var outTrackContent = new AddTrackContent(TrackType.Audio, "AudioTrack1", false);
            resultList.Add(new JsonActionBase(MovieCommand.ADD_TRACK, outTrackContent));

            var outContent = CreateAudioTrackTransition("Track0", outTrackContent.ID, 0);//吸收音频的参数，2次创建
            resultList.Add(new JsonActionBase(MovieCommand.ADD_TRANSITION, outContent));

            // Three mixes are created: Track0 to each audio track, then AudioTrack0 to
            // AudioTrack1.
            var outCollectContent = CreateAudioTrackTransition(collectTrackContent.ID, outTrackContent.ID, 0);//吸收音频的参数，2次创建
            resultList.Add(new JsonActionBase(MovieCommand.ADD_TRANSITION, outCollectContent));

            return resultList;
        }

        /// <summary>
        /// 创建附加轨道
        /// </summary>
        /// <param name="trackId"></param>
        /// <param name="halign"></param>
        /// <returns></returns>
        private List<JsonActionBase> CreateAttachTrack(string trackId, string halign="", string valign="")
        {
            List<JsonActionBase> resultList = new List<JsonActionBase>();
            var attachTrackContent = new AddTrackContent(TrackType.Video, trackId, false);
            resultList.Add(new JsonActionBase(MovieCommand.ADD_TRACK, attachTrackContent));

            // Every attach track is composited onto Track0 starting from frame 0.
            var addTransitionContent = CreateTrackTransition("Track0", attachTrackContent.ID, 0);
            // Property is created only when an alignment is given, so with both strings empty it
            // stays as the constructor left it.
            if (!string.IsNullOrEmpty(halign))
            {
                addTransitionContent.Property = new Dictionary<object, object>();
                ((Dictionary<object, object>)addTransitionContent.Property)["halign"] = halign;
            }
            if (!string.IsNullOrEmpty(valign))
            {
                if (addTransitionContent.Property == null)
                {
                    addTransitionContent.Property = new Dictionary<object, object>();
                }
                ((Dictionary<object, object>)addTransitionContent.Property)["valign"] = valign;
            }
            resultList.Add(new JsonActionBase(MovieCommand.ADD_TRANSITION, addTransitionContent));

            // Each attach track also gets mixes into AudioTrack0 and AudioTrack1.
            var audioTransitionContent = CreateAudioTrackTransition(attachTrackContent.ID, "AudioTrack0", 0);
            resultList.Add(new JsonActionBase(MovieCommand.ADD_TRANSITION, audioTransitionContent));

            var audioTransitionContent1 = CreateAudioTrackTransition(attachTrackContent.ID, "AudioTrack1", 0);
            resultList.Add(new JsonActionBase(MovieCommand.ADD_TRANSITION, audioTransitionContent1));

            return resultList;
        }

        /// <summary>
        /// 创建轨道信息
        /// </summary>
        /// <param name="trackType"></param>
        /// <param name="trackID"></param>
        /// <param name="in_iLevel"></param>
        /// <param name="isMain"></param>
        /// <returns></returns>
        private AddTrackContent AddTrackContent(TrackType trackType, string trackID, int in_iLevel, bool isMain = false)
        {
            // Same as the constructor, plus the given level.
            return new AddTrackContent(trackType, trackID, isMain)
            {
                Level = in_iLevel
            };
        }

        /// <summary>
        /// 创建音频轨道之间转换的设置
        /// </summary>
        /// <param name="mainTrackID"></param>
        /// <param name="trackID"></param>
        /// <param name="tranOut"></param>
        /// <returns></returns>
        private AddTransitionContent CreateAudioTrackTransition(string mainTrackID, string trackID, int tranOut)
        {
            var property = new Dictionary<object, object>();
            property.Add("start", "1");
            property.Add("sum", "1");
            property.Add("end", "1");

            AddTransitionContent content = new AddTransitionContent();
            // The id joins both track ids: Track0 and AudioTrack0 give "Track0_AudioTrack0".
            // Building the same pair twice therefore gives the same id.
            content.ID = mainTrackID + "_" + trackID;
            content.In = "0";
            content.Out = String.Format("{0}", tranOut);
            content.Index_A = 0;
            content.Index_B = 0;
            content.TrackID_A = mainTrackID;
            content.TrackID_B = trackID;
            content.TrackType = TransitionCategory.Audio;
            content.Property = property;
            content.Title = "mix";
            return content;
        }

        /// <summary>
        /// 创建轨道之间转换的设置
        /// </summary>
        /// <param name="mainTrackID"></param>
        /// <param name="trackID"></param>
        /// <param name="tranOut"></param>
        /// <returns></returns>
        private AddTransitionContent CreateTrackTransition(string mainTrackID, string trackID,  int tranOut)
        {
            // A video "composite" transition with the same id scheme as the audio mix but no
            // Property.
            AddTransitionContent content = new AddTransitionContent();
            content.ID = mainTrackID + "_" + trackID;
            content.Title = "composite";
            content.In = "0";
            content.Out= tranOut.ToString();
            content.TrackID_A = mainTrackID;
            content.TrackID_B = trackID;
            content.TrackType =TransitionCategory.Video;
            content.Index_A = 0;
            content.Index_B = 0;
            return content;
        }
        #endregion project

        private PreviewEvent GetPreviewEvent(string source)
        {
            PreviewEvent preEvent = null;

            // A lock-free lookup serves the common case. The check is repeated under the lock so
            // two threads adding the same source share one entry.
            if (!_dicPreviewEvent.TryGetValue(source, out preEvent))
            {
                lock (_lockObject)
                {
                    if (!_dicPreviewEvent.TryGetValue(source, out preEvent))
                    {
                        preEvent = new PreviewEvent
                        {
                            Source = source
                        };

                        _dicPreviewEvent[source] = preEvent;
                    }
                }
            }

            return preEvent;
        }

        /// <summary>
        /// Stops both workers, unregisters the completion callback and disposes the timer. Nothing
        /// is sent to the engine.
        /// </summary>
        public void Dispose()
        {
            _seekStack?.Stop();
            _notifyProgressQueue?.Stop();
            _ipcContainer.RemoveCommandCompleted(OnCommandCompleted);
            _playTimer?.Dispose();
        }
    }
}
