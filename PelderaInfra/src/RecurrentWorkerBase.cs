/*
 * Base for workers that receive a fixed work interval at construction and supply their own
 * WorkAsync.
 */
using System;
using System.Threading.Tasks;

namespace Peldera.Infra;

public abstract class RecurrentWorkerBase : IRecurrentWorker
{
    public TimeSpan WorkInterval { get; }

    protected RecurrentWorkerBase(TimeSpan workInterval)
    {
        WorkInterval = workInterval;
    }

    public abstract Task WorkAsync();
}
