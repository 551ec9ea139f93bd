/*
 * Code-behind that focuses the Consent control once a CashShortageViewModel becomes the data
 * context, and makes Enter run that view model's cancel command.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using EldeVex.DesignSystem;

namespace EldeVex.Features.Supplies
{
    public partial class CashShortageDialog : UserControl
    {
        public CashShortageDialog()
        {
            InitializeComponent();
        }

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            if (DataContext is CashShortageViewModel)
            {
                // Posting defers the focus call until the dispatcher runs queued work, after this
                // data-context change has returned.
                Dispatcher.UIThread.Post(() => Consent.Focus());
            }
        }

        private void OnKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && DataContext is CashShortageViewModel vm)
            {
                if (vm.CancelCommand.CanExecute(null))
                {
                    vm.CancelCommand.Execute(null);
                }
                // Enter is marked handled even when cancel cannot execute, so other handlers do
                // not also act on it.
                e.Handled = true;
            }
        }
    }
}
