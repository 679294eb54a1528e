/*
 * Wraps one lazily created LinqToDB DataConnection that repositories share for table queries and
 * for one transaction at a time. The connection is built from the options on first use. Beginning
 * a transaction stores it in a field; commit or rollback throw if none was begun, otherwise they
 * finish it and dispose it. Dispose releases the stored transaction and the connection, if one was
 * created.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using LinqToDB;
using LinqToDB.Data;
using Pellefen.PELNOTOR.Server.Data.Access.Infrastructure;

namespace Pellefen.PELNOTOR.Server.Data.Access.Implementations;

public sealed class DataBaseAccess : IDataBaseAccess, IDisposable
{
    public DataBaseAccess(DataOptions options) => this._lazyContext = new( () => new(options) );


    private readonly Lazy<DataConnection> _lazyContext;

    private DataConnection Context => this._lazyContext.Value;

    public DataConnection GetConnection() => this.Context;

    public ITable<T> GetTable<T>() where T : class => this.Context.GetTable<T>();

    public async Task BeginTransactionAsync() => this._transaction = await this.Context.BeginTransactionAsync();

    public async Task BeginTransactionAsync( IsolationLevel isolationLevel ) =>
        this._transaction = await this.Context.BeginTransactionAsync( isolationLevel );

    public async Task CommitTransactionAsync()
    {
        if( this._transaction == null ) throw new Exception( "Транзакция не создана" );

        await this._transaction.CommitAsync();

        await this._transaction.DisposeAsync();
    }

    public async Task RollbackTransactionAsync()
    {
        if( this._transaction == null ) throw new Exception( "Транзакция не создана" );

        await this._transaction.RollbackAsync();

        await this._transaction.DisposeAsync();
    }


    private DataConnectionTransaction _transaction;


    public void Dispose()
    {
        this._transaction?.Dispose();

        // Checking IsValueCreated keeps Dispose from opening a connection only to close it again.
        if( this._lazyContext.IsValueCreated ) this.Context.Dispose();
    }
}
