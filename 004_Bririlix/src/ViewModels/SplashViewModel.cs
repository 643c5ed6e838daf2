/*
 * Holds bindable progress state: callers pass status text, stored upper-cased, and optionally a
 * numeric progress value, through the UpdateProgress overloads.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Bririlix.ViewModels
{
    public partial class SplashViewModel: ObservableObject, iViewModel
    {
        /// <summary>
        /// The toolkit generator turns these fields into ProgressValue and DisplayText properties
        /// that raise change notifications.
        /// </summary>
        [ObservableProperty]
        double progressValue;
        [ObservableProperty]
        string displayText;

        public void LoadContent()
        {
        }

        public void UnloadContent()
        {
        }

        /// <summary>
        /// Changes only the text and leaves ProgressValue as it was.
        /// </summary>
        public void UpdateProgress(string text)
        {
            // ToUpper follows the current culture, and null text throws before DisplayText
            // changes.
            DisplayText = text.ToUpper();
        }
        public void UpdateProgress(string text, double value)
        {
            DisplayText = text.ToUpper();
            ProgressValue = value;
        }
    }
}
