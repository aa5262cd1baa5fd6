// Stand-in for the host application's base library (Maps.Common.PerseusBase): named parameters,
// the job directors that run acquisition and processing jobs one at a time, and the dispatcher.
// The host's directors run real acquisitions; here a job's work is done by whoever handles
// CurrentJobChanged, and the host (a test or the example) starts and ends each job.
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Plugins.Interfaces;

namespace Maps.Common.PerseusBase
{
    /// <summary>
    /// A value with the name that a view shows for it.
    /// </summary>
    public class Parameter<T>
    {
        public Parameter(T value, string name)
        {
            Value = value;
            Name = name;
        }

        public T Value { get; }

        public string Name { get; }

        public override string ToString() => Name;
    }

    public enum JobState
    {
        Idle,
        Created,
        InProgress,
        Paused,
        Completed,
        Stopped
    }

    public interface ITileLayerJob
    {
        JobState JobState { get; set; }
        bool CanBeStarted { get; }
        Guid TileLayerGuid { get; }
        bool Contains(Guid layerGuid);
    }

    /// <summary>
    /// A job on one tile set.
    /// </summary>
    public class TileLayerJob : ITileLayerJob
    {
        public TileLayerJob(ITileLayer tileLayer)
        {
            TileLayer = tileLayer;
        }

        public ITileLayer TileLayer { get; }

        public JobState JobState { get; set; } = JobState.Created;

        /// <summary>
        /// The host may hold a waiting job back.
        /// </summary>
        public bool CanBeStarted { get; set; } = true;

        public Guid TileLayerGuid => TileLayer.Guid;

        public bool Contains(Guid layerGuid) => TileLayerGuid == layerGuid;
    }

    public class JobEventArgs : EventArgs
    {
        public JobEventArgs(ITileLayerJob job)
        {
            Job = job;
        }

        public ITileLayerJob Job { get; }
    }

    public class CurrentJobChangedEventArgs : EventArgs
    { }

    public interface IJobDirector
    {
        JobState State { get; }
        ITileLayerJob CurrentJob { get; }
        event EventHandler StateChanged;
        event EventHandler<CurrentJobChangedEventArgs> CurrentJobChanged;
        event EventHandler<JobEventArgs> JobCompleted;
        event EventHandler<JobEventArgs> JobStopped;
        void QueueJob(ITileLayerJob job);
        void DequeueJob(ITileLayerJob job);

        /// <summary>
        /// The first waiting or running job of type T that matches.
        /// </summary>
        T FindJob<T>(Func<T, bool> match) where T : class, ITileLayerJob;

        bool IsLayerInRunningJob<T>(Guid layerGuid) where T : class, ITileLayerJob;
    }

    public interface IAcquisitionJobDirector : IJobDirector
    { }

    public interface IProcessingJobDirector : IJobDirector
    { }

    /// <summary>
    /// Runs queued jobs one at a time: StartNext makes the next job that can be started current,
    /// Finish completes or stops it.
    /// </summary>
    public class JobDirector : IAcquisitionJobDirector, IProcessingJobDirector
    {
        private readonly List<ITileLayerJob> queue = new List<ITileLayerJob>();

        public JobState State { get; private set; } = JobState.Idle;

        public ITileLayerJob CurrentJob { get; private set; }

        public event EventHandler StateChanged;
        public event EventHandler<CurrentJobChangedEventArgs> CurrentJobChanged;
        public event EventHandler<JobEventArgs> JobCompleted;
        public event EventHandler<JobEventArgs> JobStopped;

        public void QueueJob(ITileLayerJob job)
        {
            job.JobState = JobState.Created;
            queue.Add(job);
        }

        public void DequeueJob(ITileLayerJob job) => queue.Remove(job);

        public T FindJob<T>(Func<T, bool> match) where T : class, ITileLayerJob =>
            queue.Prepend(CurrentJob).OfType<T>().FirstOrDefault(match);

        public bool IsLayerInRunningJob<T>(Guid layerGuid) where T : class, ITileLayerJob =>
            CurrentJob is T job && job.Contains(layerGuid);

        public bool StartNext()
        {
            var job = queue.FirstOrDefault(j => j.CanBeStarted);
            if (CurrentJob != null || job == null)
            {
                return false;
            }
            queue.Remove(job);
            job.JobState = JobState.InProgress;
            CurrentJob = job;
            State = JobState.InProgress;
            StateChanged?.Invoke(this, EventArgs.Empty);
            CurrentJobChanged?.Invoke(this, new CurrentJobChangedEventArgs());
            return true;
        }

        public void Finish(bool completed = true)
        {
            var job = CurrentJob;
            job.JobState = completed ? JobState.Completed : JobState.Stopped;
            (completed ? JobCompleted : JobStopped)?.Invoke(this, new JobEventArgs(job));
            CurrentJob = null;
            State = JobState.Idle;
            StateChanged?.Invoke(this, EventArgs.Empty);
            CurrentJobChanged?.Invoke(this, new CurrentJobChangedEventArgs());
        }

        /// <summary>
        /// Runs every waiting job to completion.
        /// </summary>
        public void RunQueue()
        {
            while (StartNext())
            {
                Finish();
            }
        }
    }

    public interface IDispatcherService
    {
        void BeginInvoke(Action action);
        void Invoke(Action action);
    }

    /// <summary>
    /// The host marshals to its UI thread; with no UI thread here, both run the action at once on
    /// the calling thread.
    /// </summary>
    public class DispatcherService : IDispatcherService
    {
        public void BeginInvoke(Action action) => action();

        public void Invoke(Action action) => action();
    }
}
