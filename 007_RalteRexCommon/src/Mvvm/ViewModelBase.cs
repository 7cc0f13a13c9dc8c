using CommunityToolkit.Mvvm.ComponentModel;

namespace RalteRex.Common.Mvvm;

/// <summary>
/// Base of the view models: Initialize fills the state (OnInitialize) and then attaches the
/// event handlers; Dispose detaches them and runs OnDispose.
/// </summary>
public abstract class ViewModelBase : ObservableObject, IDisposable
{
    protected bool _isInitialized;

    public void Initialize()
    {
        OnInitialize();
        SubscribeToEvents();
        _isInitialized = true;
    }

    protected virtual void OnInitialize()
    {
    }

    protected virtual void SubscribeToEvents()
    {
    }

    protected virtual void UnsubscribeFromEvents()
    {
    }

    public virtual void OnDispose()
    {
    }

    public void Dispose()
    {
        UnsubscribeFromEvents();
        OnDispose();
    }
}
