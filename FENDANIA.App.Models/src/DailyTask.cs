/*
 * Holds a daily job's schedule settings for WPF binding and tracks unsaved edits. Any setting
 * change, job replacement or PropertyChanged event raised by the job itself sets HasChanged. The
 * PropertyChanged subscription moves to each new job, so only the current job marks the task as
 * changed.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using ZalnoRia.Core.WPF.ViewModels;

namespace FENDANIA.App.Models;

public class DailyTask<T> : ObservableObject, IDailyTask where T : class, new()
{
    private bool _isEnabled;
    private bool _onlyWhenIdle;
    private short _intervalDays;
    private DateTime _time;
    private T _job;

    /// <summary>
    /// Defaults: idle-only on, once a day, at noon of the current local day.
    /// </summary>
    public DailyTask()
    {
        _onlyWhenIdle = true;
        _intervalDays = 1;
        _time = DateTime.Now.Date.AddHours(12);
        _job = new T();
        SubscribeToJobChanges(_job);
    }

    public T Job
    {
        get => _job;
        set
        {
            T? oldJob = _job;
            // Assigning the same job returns early, so subscriptions are not doubled. Otherwise
            // the old job is detached before the new one is attached.
            if (!SetProperty(ref _job, value, nameof(Job)))
            {
                return;
            }

            UnsubscribeFromJobChanges(oldJob);
            SubscribeToJobChanges(value);
            HasChanged = true;
        }
    }

    /// <summary>
    /// Excluded from JSON, so the dirty flag is not persisted.
    /// </summary>
    [JsonIgnore]
    public bool HasChanged { get; set; }

    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            if (SetProperty(ref _isEnabled, value, nameof(IsEnabled)))
            {
                HasChanged = true;
            }
        }
    }

    public bool OnlyWhenIdle
    {
        get => _onlyWhenIdle;
        set
        {
            if (SetProperty(ref _onlyWhenIdle, value, nameof(OnlyWhenIdle)))

            {
                HasChanged = true;
            }
        }
    }

    public short IntervalDays
    {
        get => _intervalDays;
        set
        {
            if (SetProperty(ref _intervalDays, value, nameof(IntervalDays)))
            {
                HasChanged = true;
            }
        }
    }

    public DateTime Time
    {
        get => _time;
        set
        {
            // DateTime.Equals compares ticks only, so a value that differs just in Kind counts as
            // unchanged.
            if (_time.Equals(value))
            {
                return;
            }

            SetProperty(ref _time, value, nameof(Time));

            HasChanged = true;
        }
    }

    private void SubscribeToJobChanges(T job)
    {
        // A null job, or one without change notification, is skipped.
        if (job is INotifyPropertyChanged observable)
        {
            observable.PropertyChanged += JobOnPropertyChanged;
        }
    }

    private void UnsubscribeFromJobChanges(T job)
    {
        if (job is INotifyPropertyChanged observable)
        {
            observable.PropertyChanged -= JobOnPropertyChanged;
        }
    }

    private void JobOnPropertyChanged(object? sender, PropertyChangedEventArgs e) => HasChanged = true;
}
