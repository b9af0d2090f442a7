using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Bpm.EntityFrameworkCore
{
    /// <summary>
    /// Sets the command timeout of a DbContext for a block and restores the previous one; a null
    /// timeout leaves it unchanged.
    /// </summary>
    public sealed class DbCommandTimeoutScope : IDisposable
    {
        private readonly DatabaseFacade _database;
        private readonly int? _previousTimeout;
        private readonly bool _changed;

        public DbCommandTimeoutScope(DatabaseFacade database, int? timeoutSeconds)
        {
            _database = database;
            if (timeoutSeconds.HasValue)
            {
                _previousTimeout = database.GetCommandTimeout();
                database.SetCommandTimeout(timeoutSeconds.Value);
                _changed = true;
            }
        }

        public void Dispose()
        {
            if (_changed)
            {
                _database.SetCommandTimeout(_previousTimeout);
            }
        }
    }
}
