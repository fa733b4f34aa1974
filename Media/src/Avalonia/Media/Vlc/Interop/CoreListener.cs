using System.Runtime.InteropServices;
using Avalonia.Threading;

namespace Avalonia.Media.Vlc.Interop;

/// <summary>
/// Cdecl must match how libvlc calls the pointer. Any managed delegate handed to native code must
/// stay referenced for as long as libvlc may call it, or it can be collected while still in use.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal unsafe delegate void libvlc_log_cb(void* data, libvlc_log_level level, vlc_log_t* ctx, byte* fmt, void* args);
/// <summary>
/// The values skip 1 to match libvlc's native numbering, so do not renumber them.
/// </summary>
internal enum libvlc_log_level
{
    Debug = 0,
    Notice = 2,
    Warning = 3,
    Error = 4
}
/// <summary>
/// Callback prototype to open a custom bitstream input media.
/// The same media item can also be opened multiple times. Each time, this callback
/// is invoked. It should allocate and initialize any instance-specific resources, then
/// store them in <c>*<paramref name="datap"/></c>. The instance resources can be freed
/// in the <see cref="libvlc_media_close_cb"/> callback.
/// </summary>
/// <param name="opaque">Private pointer as passed to <see cref="libvlc_media_new_callbacks"/> (and possibly modified through <see cref="libvlc_media_set_callbacks"/>)</param>
/// <param name="datap">Storage space for a private data pointer</param>
/// <param name="sizep">
/// Byte length of the bitstream or <c>UINT64_MAX</c> if unknown. The size may
/// can be changed or set via the<see cref= "libvlc_media_set_size" /> function at any time,
/// including from within the <c><see cref="libvlc_media_open_cb"/></c> callback.
/// </param>
/// <returns>0 on success, non-zero on error. In case of failure, the other callbacks will not be invoked and any value stored in <c>*<paramref name="datap"/></c> and <c>*<paramref name="sizep"/></c> is discarded.</returns>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal unsafe delegate int libvlc_media_open_cb(void* opaque, void** datap, ulong* sizep);
/// <summary>
/// Callback prototype to read data from a custom bitstream input media.
/// </summary>
/// <param name="opaque">Private pointer as passed to <see cref="libvlc_media_new_callbacks"/> (and possibly modified through <see cref="libvlc_media_set_callbacks"/>)</param>
/// <param name="buf">Start address of the buffer to read data into</param>
/// <param name="len">Bytes length of the buffer</param>
/// <returns>Strictly-positive number of bytes read, 0 on end-of-stream, or -1 on non-recoverable error</returns>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal unsafe delegate long libvlc_media_read_cb(void* opaque, byte* buf, nuint len);
/// <summary>
/// Callback prototype to seek a custom bitstream input media.
/// </summary>
/// <param name="opaque">Private pointer as passed to <see cref="libvlc_media_new_callbacks"/> (and possibly modified through <see cref="libvlc_media_set_callbacks"/>)</param>
/// <param name="offset">Absolute byte offset to seek to</param>
/// <returns>0 on success, -1 on error.</returns>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal unsafe delegate int libvlc_media_seek_cb(void* opaque, ulong offset);
/// <summary>
/// Callback prototype to close a custom bitstream input media.
/// </summary>
/// <param name="opaque">Private pointer as passed to <see cref="libvlc_media_new_callbacks"/> (and possibly modified through <see cref="libvlc_media_set_callbacks"/>)</param>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal unsafe delegate int libvlc_media_close_cb(void* opaque);
/// <summary>
/// Callback prototype for audio buffer drain.
/// VLC invokes this callback when it needs to wait until all queued samples have been played.
/// </summary>
/// <param name="data">An opaque pointer that you can use to store any data you want.</param>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal unsafe delegate void libvlc_audio_drain_cb(void* data);
/// <summary>
/// Callback prototype for audio playback cleanup.
/// This callback is used to release any resources held by the audio output.
/// </summary>
/// <param name="data">An opaque pointer that you can use to store any data you want.</param>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal unsafe delegate int libvlc_audio_cleanup_cb(void* data);
/// <summary>
/// Callback prototype for audio playback configuration.
/// This callback gets the format of the samples that will be decoded and played by VLC.<br/>
/// The audio output may change the sample format, rate and channel count by overwriting them.
/// </summary>
/// <param name="data">Storage space for a private data pointer.</param>
/// <param name="format">Sample format as a 4-character string.</param>
/// <param name="rate">Sample rate.</param>
/// <param name="channels">Channel count.</param>
/// <returns>0 on success, non-zero on failure.</returns>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal unsafe delegate int libvlc_audio_setup_cb(void** data, byte* format,
    uint* rate, uint* channels);
/// <summary>
/// Callback prototype to display video.
/// </summary>
/// <param name="instance">Private data pointer</param>
/// <param name="picture">Video picture</param>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal unsafe delegate void libvlc_video_display_cb(void* instance, void* picture);
/// <summary>
/// Callback prototype to configure video rendering.
/// This callback is invoked when video rendering needs to be configured. It is meant to be
/// used by the application for platform-specific video output setup. The aspect ratio and pixel buffer
/// format may be dictated by the libvlc media player core or backend and may vary between calls.<br/>
/// The application then have the opportunity to adjust these parameters prior to allocating the pixel buffers.
/// </summary>
/// <param name="instance">Private data pointer</param>
/// <param name="chroma">
/// Pixel buffer format name as 4 character ASCII string
/// (e.g. "RV32" for 32-bit RGBA).
/// </param>
/// <param name="width">Pixel buffer width</param>
/// <param name="height">Pixel buffer height</param>
/// <param name="pitches">Number of bytes per line or zero if data is opaque</param>
/// <param name="lines">Number of lines</param>
/// <returns>Number of picture-pictures allocated by the application. Non-zero on success, zero on error.</returns>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal unsafe delegate uint libvlc_video_format_cb(void** instance, byte* chroma,
    uint* width, uint* height, uint* pitches, uint* lines);
/// <summary>
/// Called once when video output is torn down. This is the place to free buffers set up by the
/// format callback.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal unsafe delegate void libvlc_video_cleanup_cb(void* opaque);
/// <summary>
/// Callback prototype to allocate and lock a picture buffer.
/// Whenever a new video frame needs to be decoded, the lock callback is invoked.
/// Depending on the video chroma, one or three pixel planes of adequate dimensions
/// must be returned via the second parameter. Those planes must be aligned on
/// 32-bytes boundaries.
/// </summary>
/// <param name="opaque">Private pointer as passed to <c>libvlc_video_set_callbacks()</c></param>
/// <param name="planes">Start address of the pixel planes (LibVLC allocates the array of void pointers, this callback must initialize the array)</param>
/// <returns>A private pointer for the display and unlock callbacks to identify the picture buffers</returns>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal unsafe delegate void* libvlc_video_lock_cb(void* opaque, void** planes);
/// <summary>
/// Callback prototype for audio playback.
/// VLC invokes this callback to output decoded audio samples. The content of <paramref name="samples"/>
/// buffer should be written out "as is" to the hardware buffer with no extra attenuation
/// or filtering to avoid degrading the final audio quality.
/// However if dynamic range compression is done in the hardware, then it should be enabled.
/// </summary>
/// <param name="data">An opaque pointer that you can use to store any data you want.</param>
/// <param name="samples">
/// Pointer to a buffer that contains audio samples in the defined format (S16N or
/// FL32N) which is to be queued for playback.
/// </param>
/// <param name="count">Number of audio samples per channel.</param>
/// <param name="pts">Expected presentation time (us) when the first-sample from the <paramref name="samples"/> buffer is expected to be presented to the user.</param>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal unsafe delegate void libvlc_audio_play_cb(void* data, void* samples, uint count, long pts);
/// <summary>
/// Callback prototype for audio pausing.
/// VLC invokes this callback when it needs to pause the hardware audio device.
/// This is not currently used by VLC and optional.
/// </summary>
/// <param name="data">An opaque pointer that you can use to store any data you want.</param>
/// <param name="pts">Expected presentation time (us) when the first-sample from the last buffer queued to the hardware would be presented to the user. After the pause call the same data would be expected to be presented after-delay, when the audio device would resume</param>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal unsafe delegate void libvlc_audio_pause_cb(void* data, long pts);
/// <summary>
/// Callback prototype for audio resumption.
/// VLC invokes this callback when it needs to resume the hardware audio device
/// after a pause. This is not currently used by VLC and optional.
/// </summary>
/// <param name="data">An opaque pointer that you can use to store any data you want.</param>
/// <param name="pts">Expected presentation time (us) when the next new sample would be presented to the user. Displaying any samples that had been queued before the last pause-call can be skipped (discarded) as they would be presented at a sooner presentation time (pts)</param>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal unsafe delegate void libvlc_audio_resume_cb(void* data, long pts);
/// <summary>
/// Callback prototype for audio volume change.
/// This callback is invoked when the volume or mute audio output is changed.
/// </summary>
/// <param name="data">An opaque pointer that you can use to store any data you want.</param>
/// <param name="volume">Software volume as amplitude factor ranging from 0.f to 1.f</param>
/// <param name="mute">Muting flag</param>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal unsafe delegate void libvlc_audio_set_volume_cb(void* data, float volume, byte mute);
/// <summary>
/// Callback prototype for audio playback flush.
/// VLC invokes this callback when it needs to flush the hardware audio device.
/// This is needed when the hardware buffers are asynchronous and accumulating.
/// This is not currently used by VLC and optional.
/// </summary>
/// <param name="data">An opaque pointer that you can use to store any data you want.</param>
/// <param name="pts">Expected presentation time (us) when the first-sample from the last buffer queued to the hardware would be presented to the user. After the flush the same data would be expected to be presented after-delay, when the audio device would resume</param>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal unsafe delegate void libvlc_audio_flush_cb(void* data, long pts);
/// <summary>
/// Error is -1, so code reading this value must check for a negative result before treating it as a
/// channel mode.
/// </summary>
internal enum libvlc_audio_output_channel_t
{
    Error = -1,
    Stereo = 1,
    RStereo = 2,
    Left = 3,
    Right = 4,
    Dolbys = 5
}
/// <summary>
/// Native singly linked list. Walk it by following p_next until it is null. The strings are native
/// memory, not managed strings.
/// </summary>
internal unsafe struct libvlc_audio_output_device_t
{
    public libvlc_audio_output_device_t* p_next;
    public sbyte* psz_device;
    public sbyte* psz_description;
}
/// <summary>
/// Values are native channel counts or identifiers, and they are not contiguous, so never iterate
/// them as a range.
/// </summary>
internal enum libvlc_audio_output_device_types_t
{
    Error = -1,
    Mono = 1,
    Stereo = 2,
    Ch2F2R = 4,
    Ch3F2R = 5,
    Ch5_1 = 6,
    Ch6_1 = 7,
    Ch7_1 = 8,
    SPDIF = 10
}
/// <summary>
/// Linked through p_next like the device list, but p_next is the last field here. Field order must
/// match the native struct.
/// </summary>
internal unsafe struct libvlc_audio_output_t
{
    public sbyte* psz_name;
    public sbyte* psz_description;
    public libvlc_audio_output_t* p_next;
}
/// <summary>
/// Reached only through libvlc_media_track_t.union.audio, when i_type is Audio.
/// </summary>
internal struct libvlc_audio_track_t
{
    public uint i_channels;
    public uint i_rate;
}
/// <summary>
/// Time offset and duration are native integer time values. Convert them with the same unit as
/// other libvlc times.
/// </summary>
internal struct libvlc_chapter_description_t
{
    public long i_time_offset;
    public long i_duration;
    public unsafe sbyte* psz_name;
}
/// <summary>
/// Each field is an unmanaged Cdecl function pointer, in the exact native order. Targets must be
/// static methods marked UnmanagedCallersOnly.
/// </summary>
internal unsafe struct libvlc_dialog_cbs
{
    public delegate* unmanaged[Cdecl]<void*, sbyte*, sbyte*, void> pf_display_error;
    /// <summary>
    /// The trailing byte is a C boolean: 0 is false and any other value is true.
    /// </summary>
    public delegate* unmanaged[Cdecl]<void*, libvlc_dialog_id*, sbyte*, sbyte*, sbyte*, byte, void> pf_display_login;
    public delegate* unmanaged[Cdecl]<void*, libvlc_dialog_id*, sbyte*, sbyte*, libvlc_dialog_question_type, sbyte*, sbyte*, sbyte*, void> pf_display_question;
    public delegate* unmanaged[Cdecl]<void*, libvlc_dialog_id*, sbyte*, sbyte*, byte, float, sbyte*, void> pf_display_progress;
    public delegate* unmanaged[Cdecl]<void*, libvlc_dialog_id*, void> pf_cancel;
    public delegate* unmanaged[Cdecl]<void*, libvlc_dialog_id*, float, sbyte*, void> pf_update_progress;
}
internal enum libvlc_dialog_question_type
{
    Normal = 0,
    Warning = 1,
    Critical = 2
}
/// <summary>
/// Event handler signature. p_event is only valid for the duration of the call, so copy out
/// anything needed later.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal unsafe delegate void libvlc_callback_t(libvlc_event_t* p_event, void* p_data);
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal unsafe delegate void libvlc_exit_cb(void* opaque);
/// <summary>
/// type selects which union member is meaningful. Reading any other member gives the bytes of a
/// different payload.
/// </summary>
internal unsafe struct libvlc_event_t
{
    public libvlc_event_e type;
    public void* p_obj;
    /// <summary>
    /// The union must stay last and sized to its largest member, so the offsets of type and p_obj
    /// are unaffected.
    /// </summary>
    public _union u;

    /// <summary>
    /// Every member sits at offset 0, so they all overlay the same bytes. Only one member is valid
    /// for any given event.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public unsafe struct _union
    {
        [FieldOffset(0)]
        public _media_meta_changed media_meta_changed;
        [FieldOffset(0)]
        public _media_subitem_added media_subitem_added;
        [FieldOffset(0)]
        public _media_duration_changed media_duration_changed;
        [FieldOffset(0)]
        public _media_parsed_changed media_parsed_changed;
        [FieldOffset(0)]
        public _media_freed media_freed;
        [FieldOffset(0)]
        public _media_state_changed media_state_changed;
        [FieldOffset(0)]
        public _media_subitemtree_added media_subitemtree_added;
        [FieldOffset(0)]
        public _media_player_buffering media_player_buffering;
        [FieldOffset(0)]
        public _media_player_chapter_changed media_player_chapter_changed;
        [FieldOffset(0)]
        public _media_player_position_changed media_player_position_changed;
        [FieldOffset(0)]
        public _media_player_time_changed media_player_time_changed;
        [FieldOffset(0)]
        public _media_player_title_changed media_player_title_changed;
        [FieldOffset(0)]
        public _media_player_seekable_changed media_player_seekable_changed;
        [FieldOffset(0)]
        public _media_player_pausable_changed media_player_pausable_changed;
        [FieldOffset(0)]
        public _media_player_scrambled_changed media_player_scrambled_changed;
        [FieldOffset(0)]
        public _media_player_vout media_player_vout;
        [FieldOffset(0)]
        public _media_list_item_added media_list_item_added;
        [FieldOffset(0)]
        public _media_list_will_add_item media_list_will_add_item;
        [FieldOffset(0)]
        public _media_list_item_deleted media_list_item_deleted;
        [FieldOffset(0)]
        public _media_list_will_delete_item media_list_will_delete_item;
        [FieldOffset(0)]
        public _media_list_player_next_item_set media_list_player_next_item_set;
        [FieldOffset(0)]
        public _media_player_snapshot_taken media_player_snapshot_taken;
        [FieldOffset(0)]
        public _media_player_length_changed media_player_length_changed;
        [FieldOffset(0)]
        public _vlm_media_event vlm_media_event;
        [FieldOffset(0)]
        public _media_player_media_changed media_player_media_changed;
        [FieldOffset(0)]
        public _media_player_es_changed media_player_es_changed;
        [FieldOffset(0)]
        public _media_player_audio_volume media_player_audio_volume;
        [FieldOffset(0)]
        public _media_player_audio_device media_player_audio_device;
        [FieldOffset(0)]
        public _renderer_discoverer_item_added renderer_discoverer_item_added;
        [FieldOffset(0)]
        public _renderer_discoverer_item_deleted renderer_discoverer_item_deleted;

        /// <summary>
        /// Durations from libvlc are integer time values, not TimeSpan ticks, so convert them
        /// before exposing them.
        /// </summary>
        public struct _media_duration_changed
        {
            public long new_duration;
        }

        public unsafe struct _media_freed
        {
            public libvlc_media_t* md;
        }

        public unsafe struct _media_list_item_added
        {
            public libvlc_media_t* item;
            public int index;
        }

        public unsafe struct _media_list_item_deleted
        {
            public libvlc_media_t* item;
            public int index;
        }

        public unsafe struct _media_list_player_next_item_set
        {
            public libvlc_media_t* item;
        }

        public unsafe struct _media_list_will_add_item
        {
            public libvlc_media_t* item;
            public int index;
        }

        public unsafe struct _media_list_will_delete_item
        {
            public libvlc_media_t* item;
            public int index;
        }

        public struct _media_meta_changed
        {
            public libvlc_meta_t meta_type;
        }

        public struct _media_parsed_changed
        {
            /// <summary>
            /// A raw int holding a libvlc_media_parsed_status_t value. Cast it rather than
            /// comparing it to literals.
            /// </summary>
            public int new_status;
        }

        public unsafe struct _media_player_audio_device
        {
            public sbyte* device;
        }

        public struct _media_player_audio_volume
        {
            public float volume;
        }

        public struct _media_player_buffering
        {
            /// <summary>
            /// Buffering progress as a float, reported as the cache fill level.
            /// </summary>
            public float new_cache;
        }

        public struct _media_player_chapter_changed
        {
            public int new_chapter;
        }

        public struct _media_player_es_changed
        {
            public libvlc_track_type_t i_type;
            public int i_id;
        }

        public struct _media_player_length_changed
        {
            public long new_length;
        }

        public unsafe struct _media_player_media_changed
        {
            public libvlc_media_t* new_media;
        }

        public struct _media_player_pausable_changed
        {
            /// <summary>
            /// The int fields here are C booleans: nonzero means true.
            /// </summary>
            public int new_pausable;
        }

        public struct _media_player_position_changed
        {
            /// <summary>
            /// A fraction of the media length, not a time, so it must not be mixed with new_time.
            /// </summary>
            public float new_position;
        }

        public struct _media_player_scrambled_changed
        {
            public int new_scrambled;
        }

        public struct _media_player_seekable_changed
        {
            public int new_seekable;
        }

        public unsafe struct _media_player_snapshot_taken
        {
            public sbyte* psz_filename;
        }

        public struct _media_player_time_changed
        {
            public long new_time;
        }

        public struct _media_player_title_changed
        {
            public int new_title;
        }

        public struct _media_player_vout
        {
            /// <summary>
            /// The count of video outputs. Zero means no video output is active.
            /// </summary>
            public int new_count;
        }

        public struct _media_state_changed
        {
            public int new_state;
        }

        public unsafe struct _media_subitem_added
        {
            public libvlc_media_t* new_child;
        }

        public unsafe struct _media_subitemtree_added
        {
            public libvlc_media_t* item;
        }

        public unsafe struct _renderer_discoverer_item_added
        {
            public libvlc_renderer_item_t* item;
        }

        public unsafe struct _renderer_discoverer_item_deleted
        {
            public libvlc_renderer_item_t* item;
        }

        public unsafe struct _vlm_media_event
        {
            public sbyte* psz_media_name;
            public sbyte* psz_instance_name;
        }
    }
}
internal enum libvlc_media_discoverer_category_t
{
    Devices = 0,
    Lan = 1,
    Podcasts = 2,
    LocalDirs = 3
}
internal struct libvlc_media_discoverer_description_t
{
    public unsafe sbyte* psz_name;
    public unsafe sbyte* psz_longname;
    public libvlc_media_discoverer_category_t i_cat;
}
/// <summary>
/// Flags combine with OR. ParseLocal is 0, so it is the default when nothing else is set. It is not
/// a bit you can test: HasFlag(ParseLocal) is true for every value.
/// </summary>
[Flags]
internal enum libvlc_media_parse_flag_t
{
    ParseLocal = 0x0,
    ParseNetwork = 0x01,
    FetchLocal = 0x02,
    FetchNetwork = 0x04,
    DoInteract = 0x08
}
/// <summary>
/// Starts at 1, so a zero (default) value matches none of the named states.
/// </summary>
internal enum libvlc_media_parsed_status_t
{
    Skipped = 1,
    Failed = 2,
    Timeout = 3,
    Done = 4
}
internal enum libvlc_media_player_role
{
    None = 0,
    Music = 1,
    Video = 2,
    Communication = 3,
    Game = 4,
    Notification = 5,
    Animation = 6,
    Production = 7,
    Accessibility = 8,
    Test = 9
}
/// <summary>
/// psz_uri is native UTF-8 memory. Its lifetime is governed by the list it came from.
/// </summary>
internal struct libvlc_media_slave_t
{
    public unsafe byte* psz_uri;
    public libvlc_media_slave_type_t i_type;
    public uint i_priority;
}
internal enum libvlc_media_slave_type_t
{
    Subtitle = 0,
    Audio = 1
}
/// <summary>
/// i_type decides which pointer in the union below is valid. Dereferencing any other one reads the
/// wrong struct type.
/// </summary>
internal unsafe struct libvlc_media_track_t
{
    public uint i_codec;
    public uint i_original_fourcc;
    public int i_id;
    public libvlc_track_type_t i_type;
    public int i_profile;
    public int i_level;

    /// <summary>
    /// The union must sit between i_level and i_bitrate to match native field offsets. Do not move
    /// it.
    /// </summary>
    public _union union;

    public uint i_bitrate;
    public byte* psz_language;
    public byte* psz_description;

    /// <summary>
    /// All three pointers share offset 0. At most one of them is meaningful, chosen by i_type.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public unsafe struct _union
    {
        [FieldOffset(0)]
        public libvlc_audio_track_t* audio;
        [FieldOffset(0)]
        public libvlc_video_track_t* video;
        [FieldOffset(0)]
        public libvlc_subtitle_track_t* subtitle;
    }
}
internal enum libvlc_media_type_t
{
    Unknown = 0,
    File = 1,
    Directory = 2,
    Disc = 3,
    Stream = 4,
    Playlist = 5
}
/// <summary>
/// A linked list through p_next. Any of the strings may be null.
/// </summary>
internal unsafe struct libvlc_module_description_t
{
    public byte* psz_name;
    public byte* psz_shortname;
    public byte* psz_longname;
    public byte* psz_help;
    public libvlc_module_description_t* p_next;
}
internal enum libvlc_navigate_mode_t
{
    Activate = 0,
    Up = 1,
    Down = 2,
    Left = 3,
    Right = 4,
    Popup = 5
}
internal enum libvlc_playback_mode_t
{
    Default = 0,
    Loop = 1,
    Repeat = 2
}
internal struct libvlc_rd_description_t
{
    public unsafe byte* psz_name;
    public unsafe byte* psz_longname;
}
internal unsafe struct libvlc_subtitle_track_t
{
    public byte* psz_encoding;
}
/// <summary>
/// The values must match the native key codes exactly, because they are passed straight to libvlc.
/// </summary>
internal enum libvlc_teletext_key_t
{
    Red = 7471104,
    Green = 6750208,
    Yellow = 7929856,
    Blue = 6422528,
    Index = 6881280
}
/// <summary>
/// i_flags can combine Menu and Interactive, so test them with bitwise checks rather than equality.
/// </summary>
internal struct libvlc_title_description_t
{
    public long i_duration;
    public unsafe byte* psz_name;
    public libvlc_title_flags i_flags;
}
/// <summary>
/// Flags type. No Menu or Interactive bit set means an ordinary title.
/// </summary>
[Flags]
internal enum libvlc_title_flags
{
    Menu = 0x0001,
    Interactive = 0x0002
}
/// <summary>
/// Description for tracks.
/// </summary>
internal unsafe struct libvlc_track_description_t
{
    /// <summary>
    /// Track ID
    /// </summary>
    public int i_id;

    /// <summary>
    /// Track name
    /// </summary>
    public byte* psz_name;

    /// <summary>
    /// Next track in the list
    /// </summary>
    public libvlc_track_description_t* p_next;
}
/// <summary>
/// Unknown is -1, so an unset (zero) field means Audio, not Unknown.
/// </summary>
internal enum libvlc_track_type_t
{
    Unknown = -1,
    Audio = 0,
    Video = 1,
    Text = 2
}
/// <summary>
/// The numbers are native option identifiers. Enable (0) toggles the adjust filter, while the
/// others select which value to read or write.
/// </summary>
internal enum libvlc_video_adjust_option_t
{
    Enable = 0,
    Contrast = 1,
    Brightness = 2,
    Hue = 3,
    Saturation = 4,
    Gamma = 5
}
