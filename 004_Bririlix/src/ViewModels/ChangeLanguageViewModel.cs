/*
 * Backs a language-picker dialog. The constructor binds the select and cancel commands.
 * LoadContent fills the title, option and cancel labels from the language service. Choosing a
 * language switches the service, closes the dialog and reloads the model passed to SetDialog so
 * its text picks up the new language.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Input;
using Bririlix.Configuration;
using Bririlix.Database;
using Bririlix.Extensions;
using Bririlix.Services;

namespace Bririlix.ViewModels
{
    public partial class ChangeLanguageViewModel : ObservableObject, iViewModel
    {
        private iLanguageService languageService;
        private BririlixConfiguration ventureConfig;

        [ObservableProperty]
        private string title;
        [ObservableProperty]
        private string englishText;
        [ObservableProperty]
        private string frenchText;
        [ObservableProperty]
        private string spanishText;
        [ObservableProperty]
        private string cancelText;

        /// <summary>
        /// Set by SetDialog; while null, a language change refreshes no other screen.
        /// </summary>
        [ObservableProperty]
        private iViewModel callingModel;
        public ICommand SelectLanguageCommand { get; private set; }

        public ICommand CancelCommand { get; private set; }

        public ChangeLanguageViewModel(iLanguageService langSvc, BririlixConfiguration config)
        {
            ventureConfig = config;
            languageService = langSvc;
            SelectLanguageCommand = new RelayCommand<string>(ChangeLanguage);
            CancelCommand = new RelayCommand(Cancel);
        }

        public void SetDialog(iViewModel model)
        {
           CallingModel = model;
        }

        /// <summary>
        /// Labels stay null until this runs, so the view needs it called after construction.
        /// </summary>
        public void LoadContent()
        {
                    Title = languageService.GetValue(LanguageEntry.SELECTLANGUAGE, true);
                    EnglishText = languageService.GetValue(LanguageEntry.ENGLISH, false);
                    FrenchText = languageService.GetValue(LanguageEntry.FRENCH, false);
                    SpanishText = languageService.GetValue(LanguageEntry.SPANISH, false);
                    CancelText = languageService.GetValue(LanguageEntry.CANCEL, false);
        }

        public void UnloadContent()
        {
        }

        private void ChangeLanguage(string language)
        {
            // The command parameter is matched exactly and is case-sensitive, so "english", null
            // or any unknown value falls through to English.
            switch (language)
            {
                case "ENGLISH":
                    languageService.ChangeLanguage(ISOLanguage.ENGLISH);
                    break;
                case "FRENCH":
                    languageService.ChangeLanguage(ISOLanguage.FRENCH);
                    break;
                case "SPANISH":
                    languageService.ChangeLanguage(ISOLanguage.SPANISH);
                    break;
                default:
                    languageService.ChangeLanguage(ISOLanguage.ENGLISH);
                    break;
            }

            // The new language is already applied here, so the calling model's LoadContent reads
            // its strings in that language; with no calling model only the dialog closes.
            this.CloseDialog();
            CallingModel?.LoadContent();

        }

        private void Cancel()
        {
           this.CloseDialog();
        }
    }
}
