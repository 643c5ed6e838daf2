/*
 * Extension methods on iViewModel that post messages through WeakReferenceMessenger.Default. This
 * lets view models ask for view changes, dialogs, activity notices, alerts and import/export
 * operations without holding a reference to whoever receives them. The vm argument is never read.
 * Dialog timeout, icon and view model are kept in static fields that each ShowDialog call
 * overwrites.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using NLog;
using Bririlix.Models;
using Bririlix.ViewModels;

namespace Bririlix.Extensions {
    public static class ViewModelExtension
    {
        private static WeakReferenceMessenger messenger = WeakReferenceMessenger.Default;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private static GeneralDialogViewModel generalVM;
        private static DialogTimeout dt;
        private static MessageIcon icon;

        public static void ChangeView(this iViewModel vm, ObservableObject viewModel)
        {
            messenger.Send(new ChangeViewMessage() { ViewModel = viewModel });
        }

        /// <summary>
        /// An explicit icon wins; otherwise Error is used when ex is given and Info when it is not.
        /// The dialog view model comes from the IoC container on each call. The exception is logged
        /// after the message is sent.
        /// </summary>
        public static void ShowDialog(this iViewModel vm, string msg, int timeout = 3000, MessageIcon displayIcon = null, List<DialogButton> btns = null, Exception ex = null)
        {
            dt = new DialogTimeout() { Timeout = timeout };

            if (displayIcon != null)
            {
                icon = displayIcon;
            }
            else
            {
                icon = ex == null ? MessageIcon.Info : MessageIcon.Error;
            }

            generalVM = App.Current.IoC.GetService<GeneralDialogViewModel>();
            generalVM.SetDialog(msg, icon, btns);

            messenger.Send(new DialogWindowMessage() { UserControl = generalVM, DialogTimeout = dt });

            if (ex != null)
            {
                logger.Error(ex, msg);
            }
        }

        /// <summary>
        /// Shows any ObservableObject as the dialog's content, with no icon handling or logging.
        /// </summary>
        public static void ShowDialog(this iViewModel vm, ObservableObject viewModel, int timeout = 3000)
        {
            dt = new DialogTimeout() { Timeout = timeout };
            messenger.Send(new DialogWindowMessage() { UserControl = viewModel, DialogTimeout = dt });
        }

        public static void ActivityDetected(this iViewModel vm)
        {
            messenger.Send(new ActivityMessage());
        }


        public static void SendActivityAlert(this iViewModel vm, string subject, string body)
        {
            messenger.Send(new ActivityAlertMessage() { Subject = subject, Body = body });
        }

        public static void SendImportExportMessage(this iViewModel vm, ImportExportOperation operation)
        {
            messenger.Send(new ImportExportMessage() { Operation = operation });
        }

        public static void CloseDialog(this iViewModel vm)
        {
            // Sends a DialogWindowMessage with UserControl and DialogTimeout left unset.
            messenger.Send(new DialogWindowMessage());
        }
    }
}
