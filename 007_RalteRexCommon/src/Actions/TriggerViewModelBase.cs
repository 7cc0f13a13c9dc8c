/*
 * Abstract base view model for a trigger, carrying a Description property generated by the
 * toolkit's ObservableProperty attribute and an abstract Model supplied by derived classes.
 * Derived classes raise SizeEditRequested through RequestSizeEdit. SubscribeToEvents hooks the
 * model's ModelChanged event and UnsubscribeFromEvents removes it, so while subscribed, every
 * model change reruns OnInitialize.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Diagnostics.CodeAnalysis;

namespace RalteRex.Common.Actions
{
    public abstract partial class TriggerViewModelBase : Mvvm.ViewModelBase
    {
        // ...........................................................................
        public event EventHandler<SizeEditRequestEventArgs>? SizeEditRequested;

        // ...........................................................................
        [ObservableProperty]
        private string description = "";

        // ...........................................................................
        public abstract TriggerBaseModel Model { get; }


        // ###########################################################################
        #region Helpers

        // ...........................................................................
        protected void RequestSizeEdit(SizeEditRequestEventArgs args)
        {
            // With no subscribers the null-conditional call does nothing, so the request is
            // silently dropped.
            this.SizeEditRequested?.Invoke(this, args);
        }


        // ...........................................................................
        protected override void SubscribeToEvents()
        {
            // Model must return the same instance here and at unsubscribe, or the handler stays
            // attached to the old model.
            this.Model.ModelChanged += this.OnModelChanged;
        }


        // ...........................................................................
        protected override void UnsubscribeFromEvents()
        {
            this.Model.ModelChanged -= this.OnModelChanged;
        }


        // ---------------------------------------------------------------------------
        private void OnModelChanged(object? sender, EventArgs e)
        {
            // The view model reloads its whole state from the model instead of patching single
            // fields.
            this.OnInitialize();
        }

        #endregion
    }
}
