/*
 * Builds parameterised DbCommand objects for a playlog store of records and events, and offers
 * transaction and row-reading helpers for running them. Most builders load an SQL script embedded
 * in the executing assembly through ScriptCommand, then attach named parameters taken from a
 * record, a reason or a time range, and return the command without executing it. Timestamps are
 * bound as RFC3339 text from Format.RFC3339, and GetDateTimeOffset reads them back as strings and
 * parses them the same way. Transaction helpers nest: the semaphore overload gates entry, the
 * connection overload opens the transaction, and the transaction overload commits or rolls back
 * around the callback.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Dynamic;
using System.Data;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.InteropServices;
using System.Collections;
using System.Net.WebSockets;
using System.Data.Common;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Threading.Tasks;

using RallaVia.Program;
using System.Threading;

namespace RallaVia.Generic
{
    /// <summary>
    /// Extension methods on DbConnection, DbTransaction and DbDataReader, so call sites read as
    /// db.RecordCreate(...) or reader.GetJsonOr(...).
    /// </summary>
    static class Global
    {

        /// <summary>
        /// The type argument V is never read in the body; it makes this overload distinct from the
        /// non-generic RecordRecycle(DateTimeOffset), so callers choose the event script with
        /// RecordRecycle&lt;V&gt; and the record script without it.
        /// </summary>
        public static DbCommand RecordRecycle<V>(this DbConnection db, DateTimeOffset before)
        {
            var cmd = db.ScriptCommand("Component.Playlog.Event.Recycle.sql");
            var beforeParam = cmd.CreateParameter();
            beforeParam.ParameterName = "@before";
            beforeParam.DbType = DbType.DateTimeOffset;
            // The value is RFC3339 text rather than a DateTimeOffset object, matching how
            // GetDateTimeOffset reads timestamps back with GetString.
            beforeParam.Value = Format.RFC3339(before);
            cmd.Parameters.Add(beforeParam);
            return cmd;
        }

        /// <summary>
        /// Count-based counterpart to the date overload: binds a row count as UInt64 for the event
        /// cleanup script instead of a cutoff time.
        /// </summary>
        public static DbCommand RecordRecycle<V>(this DbConnection db, ulong count)
        {
            var cmd = db.ScriptCommand("Component.Playlog.Event.Cleanup.sql");
            var countParam = cmd.CreateParameter();
            countParam.ParameterName = "@count";
            countParam.DbType = DbType.UInt64;
            countParam.Value = count;
            cmd.Parameters.Add(countParam);
            return cmd; 
        }

        public static DbCommand RecordRecycle(this DbConnection db, DateTimeOffset before)
        {
            var cmd = db.ScriptCommand("Component.Playlog.Record.Recycle.sql");
            var beforeParam = cmd.CreateParameter();
            beforeParam.ParameterName = "@before";
            beforeParam.DbType = DbType.DateTimeOffset;
            beforeParam.Value = Format.RFC3339(before);
            cmd.Parameters.Add(beforeParam);
            return cmd;
        }

        /// <summary>
        /// Binds a fixed end_by of Playlog.Reason.ByException together with the given time; the
        /// embedded script decides which rows receive them.
        /// </summary>
        public static DbCommand RecordEnding(this DbConnection db, DateTimeOffset at)
        {
            var cmd = db.ScriptCommand("Component.Playlog.Record.Ending.sql");
            var endByParam = cmd.CreateParameter();
            endByParam.ParameterName = "@end_by";
            endByParam.DbType = DbType.String;
            endByParam.Value = Playlog.Reason.ByException;
            cmd.Parameters.Add(endByParam);
            var endAtParam = cmd.CreateParameter();
            endAtParam.ParameterName = "@end_at";
            endAtParam.DbType = DbType.DateTimeOffset;
            endAtParam.Value = Format.RFC3339(at);
            cmd.Parameters.Add(endAtParam);
            return cmd;
        }

        /// <summary>
        /// Pairs a record's log_id with the id of the event that ended it; reason.evt is
        /// dereferenced without a check, so the reason must carry an event.
        /// </summary>
        public static DbCommand RecordUpdate(this DbConnection db, Playlog.Record record, Playlog.Reason reason)
        {
            var cmd = db.ScriptCommand("Component.Playlog.Event.End.sql");
            var logIdParam = cmd.CreateParameter();
            logIdParam.ParameterName = "@log_id";
            logIdParam.DbType = DbType.String;
            logIdParam.Value = record.log_id;
            cmd.Parameters.Add(logIdParam);
            var evtIdParam = cmd.CreateParameter();
            evtIdParam.ParameterName = "@evt_id";
            evtIdParam.DbType = DbType.String;
            evtIdParam.Value = reason.evt.id;
            cmd.Parameters.Add(evtIdParam);
            return cmd;
        }

        /// <summary>
        /// Writes the end of a record; record.end_reason must be non-null because both trigger_at
        /// and trigger_by are read from it.
        /// </summary>
        public static DbCommand RecordUpdate(this DbConnection db, Playlog.Record record)
        {
            var cmd = db.ScriptCommand("Component.Playlog.Record.Update.sql");
            var logIdParam = cmd.CreateParameter();
            logIdParam.ParameterName = "@log_id";
            logIdParam.DbType = DbType.String;
            logIdParam.Value = record.log_id;
            cmd.Parameters.Add(logIdParam);
            var endAtParam = cmd.CreateParameter();
            endAtParam.ParameterName = "@end_at";
            endAtParam.DbType = DbType.DateTimeOffset;
            endAtParam.Value = Format.RFC3339(record.end_reason.trigger_at);
            cmd.Parameters.Add(endAtParam);
            var endByParam = cmd.CreateParameter();
            endByParam.ParameterName = "@end_by";
            endByParam.DbType = DbType.String;
            // An end caused by an event is stored as ByEventEnd so it can be told apart from
            // ByEvent; every other trigger value passes through unchanged.
            endByParam.Value = record.end_reason.trigger_by == Playlog.Reason.ByEvent ?
                Playlog.Reason.ByEventEnd : record.end_reason.trigger_by;
            cmd.Parameters.Add(endByParam);
            return cmd;
        }

        /// <summary>
        /// Collects the event ids that started and ended each record and delegates to the
        /// string-list overload. start_reason must be non-null; end_reason and either evt may be
        /// null. Null or empty ids are dropped. Example: records (start "a", end "b") and (start
        /// "a", no end) give "a","b","a", which the next overload reduces to 'a','b'.
        /// </summary>
        public static DbCommand RecordSelect<V>(this DbConnection db, DateTimeOffset from, DateTimeOffset to, IEnumerable<Playlog.Record> list)
        {
            return db.RecordSelect<V>(from, to,
                list.SelectMany(rec => new string [] {
                    rec.start_reason.evt?.id,
                    rec.end_reason?.evt?.id,
                }.Where(id => !string.IsNullOrEmpty(id)).Cast<string>()));
        }

        /// <summary>
        /// Event ids cannot be bound as one parameter here, so they are spliced as quoted literals
        /// into the script text in place of the %list% marker, while the time range is still bound
        /// as parameters.
        /// </summary>
        public static DbCommand RecordSelect<V>(this DbConnection db, DateTimeOffset from, DateTimeOffset to, IEnumerable<string> list)
        {
            var cmd = db.ScriptCommand("Component.Playlog.Event.Select.ByID.sql");
            var beginParam = cmd.CreateParameter();
            beginParam.ParameterName = "@query_begin";
            beginParam.DbType = DbType.DateTimeOffset;
            beginParam.Value = Format.RFC3339(from);
            cmd.Parameters.Add(beginParam);
            var endParam = cmd.CreateParameter();
            endParam.ParameterName = "@query_end";
            endParam.DbType = DbType.DateTimeOffset;
            endParam.Value = Format.RFC3339(to);
            cmd.Parameters.Add(endParam);
            // Duplicates are removed, each id's single quotes are doubled and the id is wrapped in
            // quotes, then all are joined by commas; a'b becomes 'a''b'. An empty list replaces
            // %list% with an empty string.
            cmd.CommandText = cmd.CommandText.Replace("%list%", string.Join(',',
                list.Distinct().Select(id => $"'{id?.Replace("'", "''")}'")));
            return cmd;
        }

        /// <summary>
        /// Selects events inside the time range whose type and name equal those of the given event.
        /// </summary>
        public static DbCommand RecordSelect<V>(this DbConnection db, DateTimeOffset from, DateTimeOffset to, Playlog.Event by)
        {
            var cmd = db.ScriptCommand("Component.Playlog.Event.Select.sql");
            var beginParam = cmd.CreateParameter();
            beginParam.ParameterName = "@query_begin";
            beginParam.DbType = DbType.DateTimeOffset;
            beginParam.Value = Format.RFC3339(from);
            cmd.Parameters.Add(beginParam);
            var endParam = cmd.CreateParameter();
            endParam.ParameterName = "@query_end";
            endParam.DbType = DbType.DateTimeOffset;
            endParam.Value = Format.RFC3339(to);
            cmd.Parameters.Add(endParam);
            var typeParam = cmd.CreateParameter();
            typeParam.ParameterName = "@type";
            typeParam.DbType = DbType.String;
            typeParam.Value = by.Type;
            cmd.Parameters.Add(typeParam);
            var nameParam = cmd.CreateParameter();
            nameParam.ParameterName = "@name";
            nameParam.DbType = DbType.String;
            nameParam.Value = by.Name;
            cmd.Parameters.Add(nameParam);
            return cmd; 
        }

        /// <summary>
        /// Same time-range parameters as the filtered overloads but with no event filter.
        /// </summary>
        public static DbCommand RecordSelect<V>(this DbConnection db, DateTimeOffset from, DateTimeOffset to)
        {
            var cmd = db.ScriptCommand("Component.Playlog.Event.Select.All.sql");
            var beginParam = cmd.CreateParameter();
            beginParam.ParameterName = "@query_begin";
            beginParam.DbType = DbType.DateTimeOffset;
            beginParam.Value = Format.RFC3339(from);
            cmd.Parameters.Add(beginParam);
            var endParam = cmd.CreateParameter();
            endParam.ParameterName = "@query_end";
            endParam.DbType = DbType.DateTimeOffset;
            endParam.Value = Format.RFC3339(to);
            cmd.Parameters.Add(endParam);
            return cmd;
        }

        /// <summary>
        /// Non-generic form that queries the record script rather than the event scripts for the
        /// same range parameters.
        /// </summary>
        public static DbCommand RecordSelect(this DbConnection db, DateTimeOffset from, DateTimeOffset to)
        {
            var cmd = db.ScriptCommand("Component.Playlog.Record.Select.sql");
            var beginParam = cmd.CreateParameter();
            beginParam.ParameterName = "@query_begin";
            beginParam.DbType = DbType.DateTimeOffset;
            beginParam.Value = Format.RFC3339(from);
            cmd.Parameters.Add(beginParam);
            var endParam = cmd.CreateParameter();
            endParam.ParameterName = "@query_end";
            endParam.DbType = DbType.DateTimeOffset;
            endParam.Value = Format.RFC3339(to);
            cmd.Parameters.Add(endParam);
            return cmd;
        }

        /// <summary>
        /// The play argument is not read; its static type IElement picks this program script over
        /// the IContent media overload.
        /// </summary>
        public static DbCommand RecordCreate(this DbConnection db, Playlog.Record record, IElement play)
        {
            var cmd = db.ScriptCommand("Component.Playlog.Record.Create.Program.sql");
            var logIdParam = cmd.CreateParameter();
            logIdParam.ParameterName = "@log_id";
            logIdParam.DbType = DbType.String;
            logIdParam.Value = record.log_id;
            cmd.Parameters.Add(logIdParam);
            var progIdParam = cmd.CreateParameter();
            progIdParam.ParameterName = "@prog_id";
            progIdParam.DbType = DbType.UInt64;
            // The cast to object? lets ?? fall back to DBNull.Value, so a null prog_id is bound as
            // SQL NULL rather than leaving the parameter without a value.
            progIdParam.Value = (object?)record.prog_id ?? DBNull.Value;
            cmd.Parameters.Add(progIdParam);
            var progNameParam = cmd.CreateParameter();
            progNameParam.ParameterName = "@prog_name";
            progNameParam.DbType = DbType.String;
            progNameParam.Value = (object?)record.prog_name ?? DBNull.Value;
            cmd.Parameters.Add(progNameParam);
            var projIdParam = cmd.CreateParameter();
            projIdParam.ParameterName = "@proj_id";
            projIdParam.DbType = DbType.UInt64;
            projIdParam.Value = (object?)record.proj_id ?? DBNull.Value;
            cmd.Parameters.Add(projIdParam);
            var projNameParam = cmd.CreateParameter();
            projNameParam.ParameterName = "@proj_name";
            projNameParam.DbType = DbType.String;
            projNameParam.Value = (object?)record.proj_name ?? DBNull.Value;
            cmd.Parameters.Add(projNameParam);
            var projTypeParam = cmd.CreateParameter();
            projTypeParam.ParameterName = "@proj_type";
            projTypeParam.DbType = DbType.Int32;
            projTypeParam.Value = (object?)record.proj_type ?? DBNull.Value;
            cmd.Parameters.Add(projTypeParam);
            var scheExidParam = cmd.CreateParameter();
            scheExidParam.ParameterName = "@sche_exid";
            scheExidParam.DbType = DbType.String;
            scheExidParam.Value = (object?)record.sche_exid ?? DBNull.Value;
            cmd.Parameters.Add(scheExidParam);
            return cmd;
        }

        /// <summary>
        /// Media form of RecordCreate: each nullable media field goes through the same
        /// null-to-DBNull mapping, and parent_id is bound alongside the media fields.
        /// </summary>
        public static DbCommand RecordCreate(this DbConnection db, Playlog.Record record, IContent play)
        {
            var cmd = db.ScriptCommand("Component.Playlog.Record.Create.Media.sql");
            var logIdParam = cmd.CreateParameter();
            logIdParam.ParameterName = "@log_id";
            logIdParam.DbType = DbType.String;
            logIdParam.Value = record.log_id;
            cmd.Parameters.Add(logIdParam);
            var parentIdParam = cmd.CreateParameter();
            parentIdParam.ParameterName = "@parent_id";
            parentIdParam.DbType = DbType.String;
            parentIdParam.Value = (object?)record.parent_id ?? DBNull.Value;
            cmd.Parameters.Add(parentIdParam);
            var mediaIdParam = cmd.CreateParameter();
            mediaIdParam.ParameterName = "@media_id";
            mediaIdParam.DbType = DbType.UInt64;
            mediaIdParam.Value = (object?)record.media_id ?? DBNull.Value;
            cmd.Parameters.Add(mediaIdParam);
            var mediaNameParam = cmd.CreateParameter();
            mediaNameParam.ParameterName = "@media_name";
            mediaNameParam.DbType = DbType.String;
            mediaNameParam.Value = (object?)record.media_name ?? DBNull.Value;
            cmd.Parameters.Add(mediaNameParam);
            var mediaTypeParam = cmd.CreateParameter();
            mediaTypeParam.ParameterName = "@media_type";
            mediaTypeParam.DbType = DbType.Int32;
            mediaTypeParam.Value = (object?)record.media_type ?? DBNull.Value;
            cmd.Parameters.Add(mediaTypeParam);
            var mediaInfoParam = cmd.CreateParameter();
            mediaInfoParam.ParameterName = "@media_info";
            mediaInfoParam.DbType = DbType.String;
            // media_info is serialised to JSON text with JSON.Into(..., JSON.TEXT); the (object)
            // cast gives both ternary branches one type so null can become DBNull.Value.
            mediaInfoParam.Value = record.media_info == null ? (object)DBNull.Value : JSON.Into(record.media_info, JSON.TEXT);
            cmd.Parameters.Add(mediaInfoParam);
            return cmd;
        }

        /// <summary>
        /// Links a record's log_id to the event that started it, the start-side counterpart of the
        /// event-end RecordUpdate overload.
        /// </summary>
        public static DbCommand RecordCreate(this DbConnection db, Playlog.Record record, Playlog.Reason reason)
        {
            var cmd = db.ScriptCommand("Component.Playlog.Event.Start.sql");
            var logIdParam = cmd.CreateParameter();
            logIdParam.ParameterName = "@log_id";
            logIdParam.DbType = DbType.String;
            logIdParam.Value = record.log_id;
            cmd.Parameters.Add(logIdParam);
            var evtIdParam = cmd.CreateParameter();
            evtIdParam.ParameterName = "@evt_id";
            evtIdParam.DbType = DbType.String;
            evtIdParam.Value = reason.evt.id;
            cmd.Parameters.Add(evtIdParam);
            return cmd; 
        }

        /// <summary>
        /// Inserts one event row; the optional data payload is stored as JSON text, or NULL when
        /// absent, and can be read back with GetJsonOr.
        /// </summary>
        public static DbCommand RecordCreate<V>(this DbConnection db, Playlog.Record<V> record)
        {
            var cmd = db.ScriptCommand("Component.Playlog.Event.Create.sql");
            var idParam = cmd.CreateParameter();
            idParam.ParameterName = "@id";
            idParam.DbType = DbType.String;
            idParam.Value = record.id;
            cmd.Parameters.Add(idParam);
            var atParam = cmd.CreateParameter();
            atParam.ParameterName = "@at";
            atParam.DbType = DbType.DateTimeOffset;
            atParam.Value = Format.RFC3339(record.at);
            cmd.Parameters.Add(atParam);
            var typeParam = cmd.CreateParameter();
            typeParam.ParameterName = "@type";
            typeParam.DbType = DbType.String;
            typeParam.Value = record.type;
            cmd.Parameters.Add(typeParam);
            var nameParam = cmd.CreateParameter();
            nameParam.ParameterName = "@name";
            nameParam.DbType = DbType.String;
            nameParam.Value = record.name;
            cmd.Parameters.Add(nameParam);
            var dataParam = cmd.CreateParameter();
            dataParam.ParameterName = "@data";
            dataParam.DbType = DbType.String;
            dataParam.Value = record.data == null ? (object)DBNull.Value : JSON.Into(record.data, JSON.TEXT);
            cmd.Parameters.Add(dataParam);
            return cmd;
        }

        public static DbCommand RecordCreate(this DbConnection db, Playlog.Reason reason)
        {
            // When reason.evt is not a Playlog.Record<object>, the as-cast yields null and
            // RecordCreate<V> then throws on record.id.
            return db.RecordCreate<object>(reason.evt! as Playlog.Record<object>);
        }

        /// <summary>
        /// Creates the record row from its start reason; start_reason must be non-null, while a
        /// missing correlation_id is stored as NULL.
        /// </summary>
        public static DbCommand RecordCreate(this DbConnection db, Playlog.Record record)
        {
            var cmd = db.ScriptCommand("Component.Playlog.Record.Create.sql");
            var logIdParam = cmd.CreateParameter();
            logIdParam.ParameterName = "@log_id";
            logIdParam.DbType = DbType.String;
            logIdParam.Value = record.log_id;
            cmd.Parameters.Add(logIdParam);
            var correlationIdParam = cmd.CreateParameter();
            correlationIdParam.ParameterName = "@correlation_id";
            correlationIdParam.DbType = DbType.String;
            correlationIdParam.Value = (object?)record.correlation_id ?? DBNull.Value;
            cmd.Parameters.Add(correlationIdParam);
            var startAtParam = cmd.CreateParameter();
            startAtParam.ParameterName = "@start_at";
            startAtParam.DbType = DbType.DateTimeOffset;
            startAtParam.Value = Format.RFC3339(record.start_reason.trigger_at);
            cmd.Parameters.Add(startAtParam);
            var startByParam = cmd.CreateParameter();
            startByParam.ParameterName = "@start_by";
            startByParam.DbType = DbType.String;
            startByParam.Value = record.start_reason.trigger_by;
            cmd.Parameters.Add(startByParam);
            return cmd;
        }

        /// <summary>
        /// The table scripts bind no parameters, so the embedded script text is run as it is.
        /// </summary>
        public static DbCommand TableCreate(this DbConnection db)
        {
            return db.ScriptCommand("Component.Playlog.Table.Create.sql");
        }

        public static DbCommand TableRemove(this DbConnection db)
        {
            return db.ScriptCommand("Component.Playlog.Table.Remove.sql");
        }

        public static DbCommand TableUsage(this DbConnection db)
        {
            return db.ScriptCommand("Component.Playlog.Table.Usage.sql");
        }

        /// <summary>
        /// Wraps caller-supplied SQL text with no parameters or script lookup; the caller owns the
        /// whole statement.
        /// </summary>
        public static DbCommand QueryExecute(this DbConnection db, string stmt)
        {
            var cmd = db.CreateCommand();
            cmd.CommandText = stmt;
            return cmd;
        }

        /// <summary>
        /// The resource name is resolved against the assembly that contains this class. If
        /// Format.Stream yields null, the ?. leaves CommandText null instead of throwing at this
        /// point.
        /// </summary>
        public static DbCommand ScriptCommand(this DbConnection db, string name)
        {
            var stmt = Format.Stream(Assembly.GetExecutingAssembly(), name)?.String();
            var cmd = db.CreateCommand();
            cmd.CommandText = stmt;
            return cmd;
        }

        /// <summary>
        /// Only as many callers as the semaphore has free slots run a transaction at a time; the
        /// slot is released in finally even when the transaction throws.
        /// </summary>
        public static async Task Transaction(this DbConnection db, SemaphoreSlim sync, Func<DbTransaction, Task> cb)
        {
            try {
                await sync.WaitAsync();
                await db.Transaction(cb);
            } finally { sync.Release(); }
        }

        /// <summary>
        /// The transaction is started synchronously and disposed by using after the inner overload
        /// has committed or rolled it back.
        /// </summary>
        public static async Task Transaction(this DbConnection db, Func<DbTransaction, Task> cb)
        {
            using (var tx = db.BeginTransaction()) {
                await tx.Transaction(async () => await cb(tx));                
            }
        }

        /// <summary>
        /// Commit runs only after the callback completes. Any exception rolls back and is rethrown
        /// with throw; so its stack is kept; an exception from Rollback itself would replace it.
        /// </summary>
        public static async Task Transaction(this DbTransaction tx, Func<Task> cb)
        {
            try {
                await cb();
                tx.Commit();
            } catch {
                tx.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Advances until ReadAsync returns false; the callback gets the same reader positioned on
        /// the current row, so it must copy values before returning.
        /// </summary>
        public static async Task Foreach(this DbDataReader reader, Action<DbDataReader> cb)
        { 
            while (await reader.ReadAsync())
                cb(reader);
        }

        /// <summary>
        /// The factory takes no arguments, so it must read from a reader it has captured; every row
        /// is buffered into a list before the task completes, and no rows give an empty list.
        /// </summary>
        public static async Task<IEnumerable<V>> Select<V>(this DbDataReader reader, Func<V> cb)
        {
            var list = new List<V>();
            await reader.Foreach(_ => list.Add(cb()));
            return list;
        }

        /// <summary>
        /// Returns null for SQL NULL; otherwise the column is parsed as RFC3339 text by
        /// GetDateTimeOffset below.
        /// </summary>
        public static DateTimeOffset? GetDateTimeOffsetOr(this DbDataReader cursor, string name)
        {
            return cursor.IsDBNull(name) == true ? null :
                cursor.GetDateTimeOffset(name);
        }

        /// <summary>
        /// Timestamps are read as strings and parsed with Format.RFC3339; a string that does not
        /// parse becomes an InvalidDataException rather than a default value.
        /// </summary>
        public static DateTimeOffset GetDateTimeOffset(this DbDataReader cursor, string name)
        {
            return Format.RFC3339(cursor.GetString(name)) ??
                throw new InvalidDataException("fail to parse TIMESTAMPZ field to RFC3339");
        }

        public static string? GetStringOr(this DbDataReader cursor, string name)
        {
            return cursor.IsDBNull(name) == true ? null : cursor.GetString(name);
        }

        /// <summary>
        /// Delegates to the GetUInt64 extension below for the conversion, so negative stored values
        /// throw here too.
        /// </summary>
        public static ulong? GetUInt64Or(this DbDataReader cursor, string name)
        {
            return cursor.IsDBNull(name) == true ? null : cursor.GetUInt64(name);
        }

        /// <summary>
        /// The column is read as a signed Int64 and converted; Convert.ToUInt64 throws
        /// OverflowException for negatives, so 42 becomes 42UL but -1 throws.
        /// </summary>
        public static ulong GetUInt64(this DbDataReader cursor, string name)
        {
            return Convert.ToUInt64(cursor.GetInt64(name));
        }

        public static long? GetInt64Or(this DbDataReader cursor, string name)
        {
            return cursor.IsDBNull(name) == true ? null : cursor.GetInt64(name);
        }

        public static int? GetInt32Or(this DbDataReader cursor, string name) 
        {
            return cursor.IsDBNull(name) == true ? null : cursor.GetInt32(name);
        }

        /// <summary>
        /// Both SQL NULL and an empty string count as no document. Invalid JSON makes
        /// JsonNode.Parse throw, and the literal text null parses to a null node.
        /// </summary>
        public static JsonNode? GetJsonOr(this DbDataReader cursor, string name)
        {
            var doc = cursor.GetStringOr(name);
            return string.IsNullOrEmpty(doc) ? null : JsonNode.Parse(doc);
        }

        /// <summary>
        /// Throws on NULL, on an empty string and on the JSON literal null, since all three reach
        /// ?? as a null node.
        /// </summary>
        public static JsonNode GetJson(this DbDataReader cursor, string name)
        {
            return cursor.GetJsonOr(name) ?? 
                throw new InvalidDataException("fail to parse TEXT field to JSON format");
        }
    }
}
