using System.Data;
using LinqToDB;
using LinqToDB.Data;

namespace Pellefen.PELNOTOR.Server.Data.Access;

/// <summary>
/// Disposing releases the underlying connection. A transaction is begun first and then either
/// committed or rolled back.
/// </summary>
public interface IDataBaseAccess : IDisposable
{
    /// <summary>
    /// Exposes the underlying linq2db connection for work that GetTable queries do not cover.
    /// </summary>
    public DataConnection GetConnection();
    /// <summary>
    /// Returns the table representation of data base. Can be used in LINQ expression tree creation.
    /// </summary>
    /// <typeparam name="T">Type of the records of the table</typeparam>
    /// <returns>Table representation</returns>
    public ITable<T> GetTable<T>() where T : class;
    
    /// <summary>
    /// Starts a new database transaction with the default isolation level.
    /// </summary>
    /// <returns>A task representing the asynchronous operation.</returns>
    public Task BeginTransactionAsync();

    /// <summary>
    /// Starts a new database transaction with the specified isolation level.
    /// </summary>
    /// <param name="isolationLevel">The isolation level for the transaction.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    public Task BeginTransactionAsync(IsolationLevel isolationLevel);

    /// <summary>
    /// Commits the currently active database transaction.
    /// </summary>
    /// <returns>A task representing the asynchronous operation.</returns>
    public Task CommitTransactionAsync();

    /// <summary>
    /// Rolls back the currently active database transaction.
    /// </summary>
    /// <returns>A task representing the asynchronous operation.</returns>
    public Task RollbackTransactionAsync();
}
