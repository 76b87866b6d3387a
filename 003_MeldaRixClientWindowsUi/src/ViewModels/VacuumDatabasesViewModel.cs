using GalaSoft.MvvmLight.Messaging;
using Newtonsoft.Json.Linq;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Models.Helpers;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Database.Vacuum;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Core.Extensions;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    /// <summary>
    /// Finds local databases that need compacting, compacts them and reports progress and bytes
    /// freed; ShouldVacuum must run first or VacuumDatabases does nothing.
    /// </summary>
    public class VacuumDatabasesViewModel : SFViewModelBase
    {
        private readonly ILogger logger;
        private readonly IDbVacuumService dbVacuumService;

        private int progressPercentage;
        
        /// <summary>
        /// Progress of operation to displays as ProgressBar
        /// Range is 0 to 100
        /// </summary>
        public int ProgressPercentage
        {
            get => progressPercentage;
            private set
            {
                if (progressPercentage != value)
                {
                    progressPercentage = value;
                    OnPropertyChanged(nameof(ProgressPercentage));
                }
            }
        }


        private long spaceFreed;

        /// <summary>
        /// Bytes of space freed on disk on succesful vacuum execution
        /// </summary>
        public long SpaceFreed 
        {
            get => spaceFreed;
            private set
            {
                if (spaceFreed != value)
                {
                    spaceFreed = value;
                    OnPropertyChanged(nameof(SpaceFreed));
                }
            }
        }


        private bool vacuumDone;

        /// <summary>
        /// IsTrue, if vacuum done, and you can query <see cref="SpaceFreed" /> for disk space freed
        /// </summary>
        public bool VacuumDone
        {
            get => vacuumDone;
            private set
            {
                if (vacuumDone != value)
                {
                    vacuumDone = value;                    
                    OnPropertyChanged(nameof(VacuumDone));
                }
            }
        }

        /// <summary>
        /// count:
        /// 0 : no databases to vacuum found
        /// > 0 : databases to be vacuumed
        /// </summary>
        private IEnumerable<string> dbFilesNamesToVacuum;

        /// <summary>
        /// Constructor
        /// </summary>
        public VacuumDatabasesViewModel(IAppService appService,
            IMessenger messenger, IUIDispatcherService dispatcherService,
            IDbVacuumService dbVacuumService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.dbVacuumService = dbVacuumService;
            logger = appService.LoggingService;
        }

        /// <summary>
        /// Queries all useful database files in app data folder and checks if any actually need shrinking
        /// </summary>
        /// <returns>True if any database needs vacuuming</returns>
        public async Task<bool> ShouldVacuum(CancellationToken cancellationToken)
        {
            try
            {
                dbFilesNamesToVacuum = await dbVacuumService.GetDbNamesToVacuumAsync(cancellationToken);
            }
            catch
            {
                // A failed lookup counts as nothing to vacuum, so the prompt is skipped rather
                // than shown with an error.
                dbFilesNamesToVacuum = new string[0];
            }

            return dbFilesNamesToVacuum.Any();
        }

        /// <summary>
        /// Vacuums found list of database files
        /// In process updates <see cref="ProgressPercentage" /> for progress bar to use.
        /// Use <see cref="VacuumDone" /> and query <see cref="SpaceFreed" /> on success
        /// </summary>
        /// <returns>disk space freed</returns>
        public async Task<long> VacuumDatabases(CancellationToken cancellationToken)
        {
            VacuumDone = false;
            ProgressPercentage = 0;
            SpaceFreed = 0;
            long diskSpaceFreed = 0L;
            // Subscribed before the work starts and removed after it, so repeated runs do not
            // stack handlers.
            dbVacuumService.ProgressInFraction.ProgressChanged += ProgressInFraction_ProgressChanged;

            //try vacuuming only if there are useful database files
            try
            {
                if (!(dbFilesNamesToVacuum).IsNullOrEmpty())
                {
                    // Vacuum errors are logged and swallowed; the run still ends as done with 0
                    // bytes freed.
                    diskSpaceFreed = await dbVacuumService.VacuumDatabases(dbFilesNamesToVacuum, cancellationToken);
                }
            }
            catch(Exception ex)
            {
                logger.Error(ex, "Error in vacumming databases");
            }

            //on completion on vacuuming databases
            dbVacuumService.ProgressInFraction.ProgressChanged -= ProgressInFraction_ProgressChanged;
            // Forced to 100 after completion, because the last reported fraction may fall short or
            // never arrive.
            ProgressPercentage = 100;
            logger.Info($"FreeDiskSpace: disk space freed by vacuuming databases: {FileSizeHelper.GetFileSizeStringFromBytes(diskSpaceFreed)}");            
           
            VacuumDone = true;
            SpaceFreed = diskSpaceFreed;

            return diskSpaceFreed;
        }

        private void ProgressInFraction_ProgressChanged(object sender, float fractionProgress)
        {
            DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                // Progress may arrive off the UI thread, so it is marshalled; a fraction of 0.456
                // shows as 45 because the cast truncates.
                ProgressPercentage = (int)(fractionProgress * 100);
            });
        }
    }
}
