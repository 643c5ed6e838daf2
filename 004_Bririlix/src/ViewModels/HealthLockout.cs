/*
 * Holds one lockout choice: a selection string and an exemption flag. Both are exposed as
 * change-notifying properties that the toolkit generates from the private fields.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Input;

namespace Bririlix.ViewModels
{
    public partial class HealthLockout : ObservableObject
    {
        public ICommand SelectLockoutCommand { get; private set; }

        [ObservableProperty]
        private bool exemptionEnabled;

        [ObservableProperty]
        private string selection;

        public HealthLockout(string sel, bool enabled)
        {
            ExemptionEnabled = enabled;
            Selection = sel;
        }

        /// <summary>
        /// Sets the generated property rather than the field, so any bound view receives a change
        /// notification.
        /// </summary>
        public void SetExemptionEnable(bool state)
        {
            ExemptionEnabled = state;
        }
    }
}
