/*
 * Observable status line. Primary text, detailed text, tone, source and occurrence id are
 * read-only here, and Publish is the only member this contract offers for changing them.
 */
using System.ComponentModel;
using FENDANIA.App.UI.Diagnostics;

namespace FENDANIA.App.UI.Presentation;

public interface IStatusPresenter : INotifyPropertyChanged
{
    string PrimaryText { get; }

    string DetailedText { get; }

    StatusPresentationTone Tone { get; }

    string Source { get; }

    OccurrenceId OccurrenceId { get; }

    void Publish(StatusPresentationEvent presentation);
}
