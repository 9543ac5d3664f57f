namespace ZalnoRia.Core.WPF.ViewModels;

/// <summary>Base of the models that notify bindings of property changes (SetProperty, OnPropertyChanged).</summary>
public abstract class ObservableObject : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
}
