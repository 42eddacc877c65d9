/*
 * Contract for connecting and closing databases, with close callbacks and an SQLite factory keyed
 * by name.
 */
using System.Data.Common;

namespace RallaVia;
public interface IDatabase
{
    public delegate Task Closed(IContext o, DbConnection db);
    public Task<DbConnection> Connect(IContext o);
    public Task Close(IContext o);
    public void Close(Closed cb);
    public abstract record SQLite
    {
        public abstract IDatabase Db(string name);
    }
}
