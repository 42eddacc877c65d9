/*
 * Defines records nested in the IBackend4 interface that hold edge device attributes: connection
 * settings for two services, a status record, and a brightness schedule. The schedule forms a tree
 * in which a cron record holds one date record per weekday plus "all", and each date holds a list
 * of time windows with a brightness. Window bounds are strings turned into times by
 * Format.Timeval, and a missing bound, or one Timeval returns null for, falls back to Begin or
 * End, which spans the whole day.
 */
using System;
using System.Text.Json;
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace RallaVia {
	public partial interface IBackend4 {
		/// <summary>
		/// Every member is nullable with an init setter, so any field left unset stays null.
		/// </summary>
		public record ApiV3EdgeDevAttributePeopleCount {
			public string? host { get; init; }
			public ushort? port { get; init; }
			public string? username { get; init; }
			public string? password { get; init; }
			public bool? secure { get; init; }
			public ushort? ws_port { get; init; }
			public string? channel_id { get; init; }
			public string? area_id { get; init; }
		}
	}

	public partial interface IBackend4 {
		public record ApiV3EdgeDevAttributePeopleVision {
			public string? host { get; init; }
			public ushort? port { get; init; }
			public string? username { get; init; }
			public string? password { get; init; }
			public bool? secure { get; init; }
			public ushort? ws_port { get; init; }
			public string? area_group_id { get; init; }
		}
	}

	public partial interface IBackend4 {
		public record ApiV3EdgeDevAttributeBusinessIntelligence {
			public int? status_id { get; init; }
			public bool? background_pattern { get; init; }
		}
	}

	public partial interface IBackend4 {
		public record ApiV3EdgeDevAttributeScheduleTime {
			/// <summary>
			/// Begin and End are the fallback bounds used when a window lacks a start or end time.
			/// </summary>
			public static readonly TimeSpan Begin = TimeSpan.Parse("00:00:00.000"); // 00:00:00.000
			public static readonly TimeSpan End = TimeSpan.Parse("23:59:59.999");

			public string? start_time { get; init; }
			public string? end_time { get; init; }
			public uint? brightness { get; init; }

			/// <summary>
			/// Only the time of day of dt is used, not its date. Before the window, this gives the
			/// wait until it opens; inside it, the time left until it closes; after it, zero. For a
			/// window from 08:00 to 18:00, 07:30 gives 30 minutes, 12:00 gives 6 hours and 19:00
			/// gives zero.
			/// </summary>
			public TimeSpan Left(DateTimeOffset dt)
			{
				var start = (this.start_time is null ? default(TimeSpan?) : Format.Timeval(this.start_time)) ?? Begin;
				var end = (this.end_time is null ? default(TimeSpan?) : Format.Timeval(this.end_time)) ?? End;
				var now = dt.TimeOfDay;
				if (now < start) return start - now;
				if (now < end) return end - now;
				return TimeSpan.Zero;
			}
		}
	}

	public partial interface IBackend4 {
		public record ApiV3EdgeDevAttributeScheduleDate {
			public IEnumerable<ApiV3EdgeDevAttributeScheduleTime>? schedule { get; init; }
			public uint? default_brightness { get; init; }

			/// <summary>
			/// Returns the first window in list order that contains the time of day, or null. It
			/// skips windows whose start is after their end, windows under 1 second long, and
			/// windows ending within 2 seconds. For a window from 10:00 to 10:30, 10:29:59 is
			/// rejected because only 1 second is left.
			/// </summary>
			public ApiV3EdgeDevAttributeScheduleTime? Time(DateTimeOffset dt)
			{
				return this.schedule?.FirstOrDefault(sche =>
				{
					var start = (sche.start_time is null ? default(TimeSpan?) : Format.Timeval(sche.start_time)) ?? ApiV3EdgeDevAttributeScheduleTime.Begin;
					var end = (sche.end_time is null ? default(TimeSpan?) : Format.Timeval(sche.end_time)) ?? ApiV3EdgeDevAttributeScheduleTime.End;
					if (start > end) return false;
					if ((end - start).TotalSeconds < 1d) return false;
					var now = dt.TimeOfDay;
					if (now < start) return false;
					if (now > end) return false;
					if ((end - now).TotalSeconds < 2d) return false;
					return true;
				});
			}

			/// <summary>
			/// Windows are ordered by their start_time text as given, with a null start sorting
			/// first. The first valid window that has not yet ended is returned, and this may be
			/// the one already running.
			/// </summary>
			public ApiV3EdgeDevAttributeScheduleTime? Next(DateTimeOffset dt)
			{
				return this.schedule?.OrderBy(sche => sche.start_time).FirstOrDefault(sche =>
				{
					var start = (sche.start_time is null ? default(TimeSpan?) : Format.Timeval(sche.start_time)) ?? ApiV3EdgeDevAttributeScheduleTime.Begin;
					var end = (sche.end_time is null ? default(TimeSpan?) : Format.Timeval(sche.end_time)) ?? ApiV3EdgeDevAttributeScheduleTime.End;
					if (start > end) return false;
					if ((end - start).TotalSeconds < 1d) return false;
					var now = dt.TimeOfDay;
					if (now > end) return false; // Ignore begin time
					return true;
				});
			}
		}
	}

	public partial interface IBackend4 {
		public partial record ApiV3EdgeDevAttributeScheduleCron {
			public IBackend4.ApiV3EdgeDevAttributeScheduleDate? all { get; init; }
			public IBackend4.ApiV3EdgeDevAttributeScheduleDate? sun { get; init; }
			public IBackend4.ApiV3EdgeDevAttributeScheduleDate? mon { get; init; }
			public IBackend4.ApiV3EdgeDevAttributeScheduleDate? tue { get; init; }
			public IBackend4.ApiV3EdgeDevAttributeScheduleDate? wed { get; init; }
			public IBackend4.ApiV3EdgeDevAttributeScheduleDate? thu { get; init; }
			public IBackend4.ApiV3EdgeDevAttributeScheduleDate? fri { get; init; }
			public IBackend4.ApiV3EdgeDevAttributeScheduleDate? sat { get; init; }
		}
	}
}
