/*
 * Defines plain message classes with settable properties and no behaviour. ActivityMessage and
 * ParRefillMessage carry no data, so only their type can signal anything. The others carry an
 * observable object, a control Type, an import/export operation, alert text or a dialog timeout.
 */
using Avalonia.Controls.Primitives;
using CommunityToolkit.Mvvm.ComponentModel;
using Bririlix.Database;

namespace Bririlix.Models
{
    public class ActivityAlertMessage
    {
        public string Subject { get; set; }

        public string Body { get; set; }
    }

    public class ActivityMessage
    {
    }

    public class ChangeViewMessage
    {
        public ObservableObject ViewModel { get; set; }
    }

    public class DialogWindowMessage
    {
        public ObservableObject UserControl { get; set; }
        public DialogTimeout DialogTimeout { get; set; }
    }

    public class ImportExportMessage
    {
        public ImportExportOperation Operation { get; set; }
    }

    public class OperatorMenuMessage
    {
        public Type UserControlType { get; set; }
    }

    public class ParRefillMessage
    {
    }

    public class ProductInfoMessage
    {
        public Type UserControlType { get; set; }
        public object args { get; set; }
    }
}
