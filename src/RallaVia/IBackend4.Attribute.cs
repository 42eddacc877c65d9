/*
 * Declares nullable records describing edge device settings, schedules and playback state, where a
 * null member means the value is not given. The cron schedule's Date method picks the entry for a
 * date's weekday and falls back to the all-days entry when that day has none.
 */
#pragma warning disable CA2211, 1591, IDE0060

using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Data.Common;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Channels;

using NanoidDotNet;

using static RallaVia.IBackend4;

namespace RallaVia;

public partial interface IBackend4
{
    public partial record ApiV3EdgeDevAttributeScheduleCron
    {
        /// <summary>
        /// True only when the all-days entry and every weekday entry are null, so Date returns null
        /// for any date.
        /// </summary>
        public bool Empty => all == null && sun == null && mon == null && tue == null && wed == null && thu == null && fri == null && sat == null;
        /// <summary>
        /// Uses dt's own clock time, not UTC, to choose the weekday. For example, a Monday with mon
        /// null and all set returns all.
        /// </summary>
        public ApiV3EdgeDevAttributeScheduleDate? Date(DateTimeOffset dt) => (dt.DayOfWeek switch
        {
            DayOfWeek.Sunday => sun,
            DayOfWeek.Monday => mon,
            DayOfWeek.Tuesday => tue,
            DayOfWeek.Wednesday => wed,
            DayOfWeek.Thursday => thu,
            DayOfWeek.Friday => fri,
            DayOfWeek.Saturday => sat,
            _ => null
        }) ?? all;
    }
    /// <summary>
    /// A plain schedule with no fallback logic of its own: one optional string for all days and one
    /// for each weekday.
    /// </summary>
    public record ApiV3EdgeDevAttributeSchedule
    {
        public string? all { get; init; }
        public string? sun { get; init; }
        public string? mon { get; init; }
        public string? tue { get; init; }
        public string? wed { get; init; }
        public string? thu { get; init; }
        public string? fri { get; init; }
        public string? sat { get; init; }
    }
    public record ApiV3EdgeDevAttributePlayer(string Type)
    {
        /// <summary>
        /// Record equality compares Type, so new("vlc") equals this shared instance.
        /// </summary>
        public static readonly ApiV3EdgeDevAttributePlayer VLC = new("vlc");
    }
    /// <summary>
    /// Carries every attribute setting and adds a facematch member, marked obsolete.
    /// </summary>
    public record ApiV3EdgeDevAttributeReply : ApiV3EdgeDevAttribute
    {
        [Obsolete("move to /hb/reply/srps/")]
        public ApiV3EdgeDevAttributeFacematch? facematch { get; init; }
    }
    public record ApiV3EdgeDevAttribute
    {
        public int? volume { get; init; }
        public bool? web_browser_readonly { get; init; }
        public bool? allow_touchscreen { get; init; }
        public bool? topmost { get; init; }
        public bool? hide_taskbar { get; init; }
        public bool? hide_cursor { get; init; }
        public string? video_player { get; init; }
        public string? playstats_upload_time { get; init; }
        public int? playstats_retention_days { get; init; }
        public bool? disable_rendering { get; init; }
        public bool? black_overlay_for_brightness { get; init; }
        /// <summary>
        /// Only brightness uses the cron type with per-day fallback; the other schedules below use
        /// the plain string form.
        /// </summary>
        public ApiV3EdgeDevAttributeScheduleCron? monitor_brightness_schedule { get; init; }
        public ApiV3EdgeDevAttributeSchedule? power_off_schedule { get; init; }
        public ApiV3EdgeDevAttributeSchedule? monitor_off_schedule { get; init; }
        public ApiV3EdgeDevAttributeSchedule? monitor_on_schedule { get; init; }
        public ApiV3EdgeDevAttributeSchedule? reboot_schedule { get; init; }
    }
    public partial record ApiV3EdgeDevCurrentPlaying
    {
        public int? item { get; init; }
        public ulong? dl_length { get; init; }
        public ulong? dl_length_st { get; init; }
        public ulong? dl_pos { get; init; }
        public ulong? dl_pos_st { get; init; }
    }
}
