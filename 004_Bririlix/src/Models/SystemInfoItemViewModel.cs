/*
 * One labelled row of system information with optional warning and error text. Its plain
 * auto-properties raise no change notification, despite the ObservableObject base.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Bririlix.Models
{
    public partial class SystemInfoItemViewModel : ObservableObject
    {
        public string ID { get; set; } = null!;
        public string InfoText { get; set; } = null!;
        public string InfoValue { get; set; } = null!;
        public bool WarningVisible { get; set; } = false;
        public string WarningMessage { get; set; } = string.Empty;
        public bool Error { get; set; } = false;
        public string ErrorMessage { get; set; } = null!;
    }
}
