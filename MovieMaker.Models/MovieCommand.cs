namespace MovieMaker.Models
{
    /// <summary>
    /// Commands the engine understands; they go over the IPC link by name.
    /// </summary>
    public enum MovieCommand
    {
        START_MOVIECONSUMER,
        STOP_MOVIECONSUMER,
        OPEN_MOVIE,
        START_PLAYBACK,
        PAUSE_PLAYBACK,
        STOP_PLAYBACK,
        UP_FRAME,
        NEXT_FRAME,
        PRE_SEEK,
        PREPLAY,
        GET_CURRENT_POS,
        GET_TOTAL_FRAME,
        REFRESH_UI,
        RESIZE_PLAY_WIN,
        UPDATE_VIEW_SIZE,
        FULLSCREEN,
        SET_FULLSCREEN_WIN_BOUND,
        SET_MASTER_VOL_LEVEL,
        RESET_PROJECT,
        ADD_TRACK,
        ADD_TRANSITION,
        SAVE_PROJECT,
        LOAD_PROJECT,
        SCREENSHOT,
        TAKE_PALYER_VIEW_IMAGE
    }
}
