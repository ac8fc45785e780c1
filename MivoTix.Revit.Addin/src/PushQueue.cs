using System;
using System.Threading;
using Autodesk.Revit.UI;
using MivoTix.Revit.Link;

namespace MivoTix.Revit.Addin;

/// <summary>
/// Hands one push at a time to Revit's API thread.
///
/// Requests arrive on pipe threads; <see cref="TryQueue"/> admits one job and
/// refuses another while it is queued or running, so two jobs never interleave
/// on the API while a transaction is open.
/// </summary>
internal sealed class PushQueue(AddinLog log) : IExternalEventHandler
{
    /// <summary>
    /// How long a queued job may wait for Revit to start it before it is abandoned.
    /// </summary>
    public static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(60);

    private ExternalEvent? _event;
    private IntPtr _mainWindow;
    private PushJob? _job;

    /// <summary>True while a job is queued or running.</summary>
    public bool Busy => Volatile.Read(ref _job) is not null;

    public void Attach(ExternalEvent externalEvent, IntPtr mainWindow)
    {
        _event = externalEvent;
        _mainWindow = mainWindow;
    }

    /// <summary>
    /// Admits a job only while the slot is empty; a second request gets false rather than waiting.
    /// </summary>
    public bool TryQueue(PushJob job) => Interlocked.CompareExchange(ref _job, job, comparand: null) is null;

    /// <summary>
    /// Block until Revit has begun the write or the job is abandoned.
    ///
    /// Revit delivers an external event only when its message loop is idle.
    /// While waiting, a message is posted to the registered main window on every
    /// poll to wake the loop so Revit notices the raised event. If after
    /// <see cref="StartTimeout"/> the job has still not started and this thread
    /// wins the compare-and-swap, the push is cancelled rather than the write.
    /// </summary>
    public bool WaitForStart(PushJob job)
    {
        var raised = _event?.Raise();
        if (raised is not (ExternalEventRequest.Accepted or ExternalEventRequest.Pending))
        {
            log.Warn($"External event request: {raised}");
        }
        var giveUp = DateTime.UtcNow + StartTimeout;
        // Polls every 250 ms so the wake-up message and the timeout check keep running.
        while (!job.Started.Wait(250))
        {
            if (_mainWindow != IntPtr.Zero)
            {
                // Message 0 does nothing by itself; it only rouses an idle message loop.
                NativeMethods.PostMessage(_mainWindow, 0, IntPtr.Zero, IntPtr.Zero);
            }
            // Before the deadline, or when the write has already begun, it keeps waiting.
            if (DateTime.UtcNow <= giveUp || !job.TryAbandon())
            {
                continue;
            }

            // Clears the slot only if it still holds this job, so it never removes a job queued
            // later.
            Interlocked.CompareExchange(ref _job, null, job);
            return false;
        }
        return true;
    }

    public void Execute(UIApplication app)
    {
        var job = Volatile.Read(ref _job);
        // The CAS makes sure an abandoned job is never written.
        if (job is null || !job.TryStart())
        {
            return; // abandoned while it was queued; the request thread has already left
        }
        try
        {
            // Write starts the transaction itself, so TryStart above runs before any transaction
            // opens.
            job.Done.TrySetResult(new ModelWriter(app, job.Send, log).Write(job.Push));
        }
        catch (Exception ex)
        {
            // LinkExceptions are expected user-facing failures and go back to the caller without
            // being logged as errors.
            if (ex is not LinkException)
            {
                log.Error("Push failed", ex);
            }
            job.Done.TrySetException(ex);
        }
        finally
        {
            // Frees the slot even after a failure, so the next push can queue.
            Interlocked.CompareExchange(ref _job, null, job);
        }
    }

    public string GetName() => "MivoTix push";
}
