using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace RallaVia.Generic;

/// <summary>
/// The databases of the app (service IDatabase.SQLite): a SQLite file per name in the VAR folder,
/// each with one shared connection until it is closed.
/// </summary>
internal record SQLite : IDatabase.SQLite
{
    /// <summary>
    /// One File per name, created on first use and kept for the app's lifetime. Close does not
    /// remove it.
    /// </summary>
    private readonly Dictionary<string, IDatabase> Dict = new();

    public override IDatabase Db(string name)
    {
        lock (Dict)
        {
            if (!Dict.TryGetValue(name, out var db))
                Dict[name] = db = new File(name);
            return db;
        }
    }

    private record File(string Name) : IDatabase
    {
        private readonly List<IDatabase.Closed> Hooks = new();
        private Task<DbConnection>? Conn;

        public Task<DbConnection> Connect(IContext o)
        {
            lock (this)
                return Conn = Conn is null || Conn.IsFaulted ? Open(o) : Conn;
        }

        private async Task<DbConnection> Open(IContext o)
        {
            var path = Path.Combine(o.Home(IExpress.VAR).FullName, $"{Name}.db");
            var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path }.ToString());
            await db.OpenAsync(o.Cancellation());
            return db;
        }

        public async Task Close(IContext o)
        {
            Task<DbConnection>? conn;
            IDatabase.Closed[] hooks;
            lock (this)
            {
                (conn, Conn) = (Conn, null);
                hooks = Hooks.ToArray();
            }
            if (conn is null)
                return;
            // Rethrows if the open failed. Hooks and dispose are then skipped.
            var db = await conn;
            foreach (var cb in hooks)
                await cb(o, db);
            await db.DisposeAsync();
        }

        public void Close(IDatabase.Closed cb)
        {
            // Hooks stay registered for every later Close, not only the next one.
            lock (this)
                Hooks.Add(cb);
        }
    }
}
