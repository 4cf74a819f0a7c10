/*
 * Starts per candidate, returning an error text and optional proxy; stoppable.
 */
using System.Net;

namespace ElteLin.Core;

public interface ITuneEngine
{
    Task<(string Error, IWebProxy? Proxy)> StartAsync(Candidate candidate, CancellationToken cancel);

    int SettleMs { get; }

    string Failure();

    void Stop();
}
