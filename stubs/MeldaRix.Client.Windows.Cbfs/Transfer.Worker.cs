// Stand-in for the product's transfer worker pool: MeldaRix.Client.Windows.Cbfs.Transfer.Worker.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Cbfs.Transfer.Models;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;

namespace MeldaRix.Client.Windows.Cbfs.Transfer.Worker
{
    public interface IWorker<TTask, TResult>
    {
        Task<TResult> Work(TTask task);
    }

    public interface IWorkerPool<TTask, TResult>
    {
        Task<TResult> Run(TTask task);
    }

    /// <summary>
    /// Runs each task on the first free worker; a task waits while every worker is busy.
    /// </summary>
    public class WorkerPool<TTask, TResult> : IWorkerPool<TTask, TResult>
    {
        private readonly ILogger logger;
        private readonly string logTag;
        private readonly Queue<IWorker<TTask, TResult>> freeWorkers;
        private readonly SemaphoreSlim available;
        private readonly TaskScheduler scheduler;

        public WorkerPool(ILogger logger, string logTag, IEnumerable<IWorker<TTask, TResult>> workers, TaskScheduler scheduler)
        {
            this.logger = logger;
            this.logTag = logTag;
            this.freeWorkers = new Queue<IWorker<TTask, TResult>>(workers);
            this.available = new SemaphoreSlim(freeWorkers.Count);
            this.scheduler = scheduler ?? TaskScheduler.Default;
        }

        public async Task<TResult> Run(TTask task)
        {
            await available.WaitAsync();
            IWorker<TTask, TResult> worker;
            lock (freeWorkers)
            {
                worker = freeWorkers.Dequeue();
            }

            try
            {
                return await Task.Factory.StartNew(() => worker.Work(task), CancellationToken.None, TaskCreationOptions.None, scheduler).Unwrap();
            }
            catch (Exception e)
            {
                logger?.Error(e, $"{logTag} Task failed");
                throw;
            }
            finally
            {
                lock (freeWorkers)
                {
                    freeWorkers.Enqueue(worker);
                }

                available.Release();
            }
        }
    }

    public class TransferWorker : IWorker<TransferQueueItemTask, TransferStatus>
    {
        private readonly ITransferer transferer;

        public TransferWorker(ITransferer transferer)
        {
            this.transferer = transferer;
        }

        public Task<TransferStatus> Work(TransferQueueItemTask task)
        {
            return transferer.Transfer(task);
        }
    }

    public interface IWorkerFactory
    {
        TransferWorker GetTransferWorker();
    }

    public class WorkerFactory : IWorkerFactory
    {
        private readonly ITransferer transferer;

        public WorkerFactory(ITransferer transferer)
        {
            this.transferer = transferer;
        }

        public TransferWorker GetTransferWorker()
        {
            return new TransferWorker(transferer);
        }
    }
}
