/*
 * Supplies the database folder as a "db" subfolder of the metadata cache root, computed once on
 * first access; for a metadata root R the result is R\db.
 */
using System;
using System.IO;
using MeldaRix.Client.Windows.Cbfs.Configuration;
using MeldaRix.Client.Windows.Cbfs.Database;

namespace MeldaRix.Client.Windows.Ui.Services.Config
{
    public class DbPathProvider : IDbPathProvider
    {
        private const string DbFolderName = "db";

        private readonly Lazy<string> dbFolderPathLazy;
        private readonly ICacheRootPathProvider cacheRootPathProvider;

        public DbPathProvider(ICacheRootPathProvider cacheRootPathProvider)
        {
            this.cacheRootPathProvider = cacheRootPathProvider;

            // Deferring the lookup means the cache root provider is not queried until DbFolderPath
            // is first read.
            this.dbFolderPathLazy = new Lazy<string>(this.GetDbFolderPath);
        }

        public string DbFolderPath => this.dbFolderPathLazy.Value;

        private string GetDbFolderPath()
        {
            return Path.Combine(this.cacheRootPathProvider.MetadataCacheRootPath, DbFolderName);
        }
    }
}
