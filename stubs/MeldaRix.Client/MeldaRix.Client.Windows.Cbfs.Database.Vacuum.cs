// Stand-in for the product's drive engine (MeldaRix.Client.Windows.Cbfs.Database.Vacuum): the vacuum service contract, here so the client libraries can implement it.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.Database.Vacuum
{
    public interface IDbVacuumService
    {
        Progress<float> ProgressInFraction { get; }

        bool IsManualVacuumSupported();

        Task<IEnumerable<string>> GetDbNamesToVacuumAsync(CancellationToken cancellationToken);

        Task<long> VacuumDatabases(IEnumerable<string> dbFileNames, CancellationToken cancellationToken);
    }
}
