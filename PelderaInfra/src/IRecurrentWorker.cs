/*
 * Pairs one asynchronous unit of work with a TimeSpan interval.
 */
using System;
using System.Threading.Tasks;

namespace Peldera.Infra;

public interface IRecurrentWorker
{
    TimeSpan WorkInterval { get; }

    Task WorkAsync();
}
