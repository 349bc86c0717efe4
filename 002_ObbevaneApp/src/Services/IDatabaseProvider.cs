/*
 * Database contract with two async steps: Initialize takes a connection string, and Flush takes
 * none.
 */
using System.Threading.Tasks;

namespace Obbevan.eApp.Services
{
    public interface IDatabaseProvider
    {
        Task Initialize(string connectionString);

        Task Flush();
    }
}
